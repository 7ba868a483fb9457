// Stand-in for the Galaxy SDK (Galaxy.Api): the listener classes, their types and the registrar that holds them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galaxy.Api
{
    /// <summary>
    /// Only three listener types are declared here; the Galaxy SDK's ListenerType enum has many
    /// more members, so these numeric values need not match it.
    /// </summary>
    public enum ListenerType { USER_STATS_AND_ACHIEVEMENTS_RETRIEVE, LEADERBOARDS_RETRIEVE, LEADERBOARD_ENTRIES_RETRIEVE }

    public enum FailureReason { FAILURE_REASON_UNDEFINED }

    /// <summary>Listeners by type: a result goes to every listener registered for its type.</summary>
    public class IListenerRegistrar
    {
        readonly Dictionary<ListenerType, List<IGalaxyListener>> listeners = new Dictionary<ListenerType, List<IGalaxyListener>>();

        public void Register(ListenerType listenerType, IGalaxyListener listener)
        {
            if (!listeners.TryGetValue(listenerType, out List<IGalaxyListener> list)) listeners[listenerType] = list = new List<IGalaxyListener>();
            list.Add(listener);
        }

        public void Unregister(ListenerType listenerType, IGalaxyListener listener)
        {
            if (listeners.TryGetValue(listenerType, out List<IGalaxyListener> list)) list.Remove(listener);
        }

        internal void Notify<T>(ListenerType listenerType, Action<T> call) where T : IGalaxyListener
        {
            if (listeners.TryGetValue(listenerType, out List<IGalaxyListener> list))
                foreach (T listener in list.ToList()) call(listener);
        }
    }

    public abstract class IGalaxyListener : IDisposable
    {
        /// <summary>Nothing to free: a listener is garbage once unregistered and dropped.</summary>
        public void Dispose() { }
    }

    public abstract class IUserStatsAndAchievementsRetrieveListener : IGalaxyListener
    {
        public abstract void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID);

        public abstract void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, FailureReason failureReason);
    }

    public abstract class ILeaderboardsRetrieveListener : IGalaxyListener
    {
        public abstract void OnLeaderboardsRetrieveSuccess();

        public abstract void OnLeaderboardsRetrieveFailure(FailureReason failureReason);
    }

    public abstract class ILeaderboardEntriesRetrieveListener : IGalaxyListener
    {
        public abstract void OnLeaderboardEntriesRetrieveSuccess(string name, uint entryCount);

        public abstract void OnLeaderboardEntriesRetrieveFailure(string name, FailureReason failureReason);
    }

    public static class GalaxyTypeAwareListenerUserStatsAndAchievementsRetrieve
    {
        public static ListenerType GetListenerType() { return ListenerType.USER_STATS_AND_ACHIEVEMENTS_RETRIEVE; }
    }

    public static class GalaxyTypeAwareListenerLeaderboardsRetrieve
    {
        public static ListenerType GetListenerType() { return ListenerType.LEADERBOARDS_RETRIEVE; }
    }

    public static class GalaxyTypeAwareListenerLeaderboardEntriesRetrieve
    {
        public static ListenerType GetListenerType() { return ListenerType.LEADERBOARD_ENTRIES_RETRIEVE; }
    }
}
