// Stand-in for the Unity engine: Component and Behaviour.
using System;

namespace UnityEngine
{
    /// <summary>A part attached to a GameObject; forwards the object's lookups.</summary>
    public class Component : Object
    {
        internal GameObject owner;
        /// <summary>Loop bookkeeping: Awake ran, Start ran (or is queued), OnEnable ran without OnDisable since.</summary>
        internal bool awoken, started, enableNotified;

        public GameObject gameObject { get { return owner; } }

        public Transform transform { get { return owner.transform; } }

        public override string name
        {
            get { return owner != null ? owner.name : base.name; }
            set { if (owner != null) owner.name = value; else base.name = value; }
        }

        public string tag
        {
            get { return owner.tag; }
            set { owner.tag = value; }
        }

        public bool CompareTag(string tag) { return owner.CompareTag(tag); }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }

        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }

        public T GetComponentInChildren<T>(bool includeInactive = false) { return owner.GetComponentInChildren<T>(includeInactive); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return owner.GetComponentsInChildren<T>(includeInactive); }

        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
    }

    /// <summary>A component that can be enabled and disabled; OnEnable/OnDisable follow the changes.</summary>
    public class Behaviour : Component
    {
        internal bool enabledFlag = true;

        public bool enabled
        {
            get { return enabledFlag; }
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                Engine.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled { get { return enabledFlag && owner != null && owner.activeInHierarchy; } }
    }
}
