// Stand-in for the Unity engine: GameObject (components, activity, tags, layers, lookups).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A node of the scene: holds a Transform and components; live at once when created.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        /// <summary>Root registered as a prefab/template by Resources.Register: not part of the live scene.</summary>
        internal bool template;
        /// <summary>Root kept through scene loads (DontDestroyOnLoad).</summary>
        internal bool keptOnLoad;
        /// <summary>Set while Instantiate builds a clone, so no callback runs before the tree is complete.</summary>
        internal bool building;
        string tagName = "Untagged";

        /// <summary>
        /// Any value is stored here. Unity rejects layers outside 0 to 31 with an error.
        /// </summary>
        public int layer;
        public bool isStatic;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            AddComponentInternal(typeof(Transform));
            Engine.Register(this);
        }

        public Transform transform { get { return (Transform)components[0]; } }

        public GameObject gameObject { get { return this; } }

        public string tag
        {
            get { return tagName; }
            // Any tag string is accepted here, and an empty or null one becomes Untagged. Unity
            // rejects tags not defined in the project's tag list, and CompareTag and the tag
            // lookups below complain about them too.
            set { tagName = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public bool activeSelf { get { return activeSelfFlag; } }

        /// <summary>True when this and every parent is active and the object is in the live scene.</summary>
        public bool activeInHierarchy { get { return ActiveChain && IsLive; } }

        /// <summary>This and every parent are active (live or not).</summary>
        internal bool ActiveChain
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parentTransform)
                    if (!t.gameObject.activeSelfFlag) return false;
                return true;
            }
        }

        /// <summary>Not destroyed, not under a registered template, not still being cloned.</summary>
        internal bool IsLive
        {
            get
            {
                if (destroyed) return false;
                for (Transform t = transform; t != null; t = t.parentTransform)
                    if (t.gameObject.template || t.gameObject.building) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool wasActive = activeInHierarchy;
            activeSelfFlag = value;
            Engine.ActiveChanged(this, wasActive);
        }

        public bool CompareTag(string tag) { return tagName == tag; }

        // ---- components ----

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(required.type) == null) AddComponent(required.type);
            Component c = AddComponentInternal(type);
            Engine.ComponentAdded(c);
            return c;
        }

        internal Component AddComponentInternal(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (c is Collider2D collider) Physics2D.Track(collider);
            return c;
        }

        /// <summary>Turns the Transform into one of a derived type (a RectTransform), keeping placement and hierarchy.</summary>
        internal Transform ReplaceTransform(Type type)
        {
            Transform old = transform;
            if (old.GetType() == type) return old;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.owner = this;
            t.localPosition = old.localPosition;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            t.parentTransform = old.parentTransform;
            if (old.parentTransform != null) old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = t;
            foreach (Transform child in old.children)
            {
                child.parentTransform = t;
                t.children.Add(child);
            }
            components[0] = t;
            old.destroyed = true;
            return t;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        internal Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        internal T[] GetComponents<T>() { return ComponentsOf(typeof(T)).Cast<T>().ToArray(); }

        public T GetComponentInChildren<T>(bool includeInactive = false) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }

        internal Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            foreach (GameObject go in Tree(includeInactive))
            {
                Component c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return Tree(includeInactive).SelectMany(go => go.ComponentsOf(typeof(T))).Cast<T>().ToArray();
        }

        internal T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }

        internal Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.ActiveChain) continue;
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        internal T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.ActiveChain)
                    found.AddRange(t.gameObject.ComponentsOf(typeof(T)).Cast<T>());
            return found.ToArray();
        }

        internal IEnumerable<Component> ComponentsOf(Type type)
        {
            return components.Where(c => type.IsInstanceOfType(c) && !c.destroyed);
        }

        /// <summary>This object and its descendants, depth first; inactive branches skipped unless asked.</summary>
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !ActiveChain) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject go in child.gameObject.Tree(includeInactive))
                    yield return go;
        }

        // ---- lookups ----

        /// <summary>Finds an active live object by name.</summary>
        public static GameObject Find(string name)
        {
            // Only whole names match here. Unity's Find also takes a hierarchy path separated by
            // slashes.
            return Engine.LiveObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            // An unknown tag gives null here. Unity throws for a tag that is not defined.
            return Engine.LiveObjects().FirstOrDefault(g => g.tagName == tag && g.activeInHierarchy);
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return Engine.LiveObjects().Where(g => g.tagName == tag && g.activeInHierarchy).ToArray();
        }
    }
}
