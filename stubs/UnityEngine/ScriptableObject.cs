// Stand-in for the Unity engine: ScriptableObject (data assets).
using System;

namespace UnityEngine
{
    /// <summary>A data asset not attached to a GameObject; Instantiate copies its fields.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

        internal static ScriptableObject CreateInstance(Type type)
        {
            var asset = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Call(asset, "Awake", null);
            Engine.Call(asset, "OnEnable", null);
            return asset;
        }
    }
}
