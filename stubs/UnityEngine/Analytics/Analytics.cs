// Stand-in for the Unity engine: Analytics (custom events; kept and logged, sent nowhere).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.Analytics
{
    public static class Analytics
    {
        /// <summary>The events sent this run, in order: name and parameters.</summary>
        public static readonly List<KeyValuePair<string, IDictionary<string, object>>> Sent = new List<KeyValuePair<string, IDictionary<string, object>>>();

        /// <summary>Keeps the event and logs it as "Analytics: NAME key=value, …".</summary>
        public static void CustomEvent(string customEventName, IDictionary<string, object> eventData)
        {
            Sent.Add(new KeyValuePair<string, IDictionary<string, object>>(customEventName, eventData));
            Debug.Log("Analytics: " + customEventName + " " + string.Join(", ", eventData.Select(p => p.Key + "=" + string.Format(CultureInfo.InvariantCulture, "{0}", p.Value))));
        }
    }
}
