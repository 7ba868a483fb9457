// Stand-in for the Unity engine: Instantiate's copying of objects and their serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Copies an object as Instantiate does. A GameObject tree is copied with all its components; the
    /// fields the engine serializes (public or [SerializeField], not [NonSerialized], of serializable types;
    /// every field of the engine's own components) are copied, lists, arrays and [Serializable] classes deeply;
    /// references to objects inside the tree point at the copies. Other fields keep their initial values.
    /// </summary>
    static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot == null) return CloneAsset(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(sourceRoot, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component source) CopyFields(source, (Component)pair.Value, map);

            copy.name = sourceRoot.name + "(Clone)";
            Transform t = copy.transform;
            if (parent != null) t.SetParent(parent, position.HasValue);
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            copy.building = false;
            Engine.Activated(copy);
            return (Object)map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name)
            {
                tag = source.tag,
                layer = source.layer,
                isStatic = source.isStatic,
                activeSelfFlag = source.activeSelfFlag,
            };
            copy.building = true;
            copy.ReplaceTransform(source.transform.GetType());
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components.Skip(1))
                if (!c.destroyed) map[c] = copy.AddComponentInternal(c.GetType());
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.building = false;
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        /// <summary>ScriptableObjects and other assets: a new object of the type with the fields copied.</summary>
        static Object CloneAsset(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = copy };
            CopyFields(original, copy, map);
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject)
            {
                Engine.Call(copy, "Awake", null);
                Engine.Call(copy, "OnEnable", null);
            }
            return copy;
        }

        static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(source.GetType()))
                f.SetValue(target, CopyValue(f.GetValue(source), f.FieldType, map));
        }

        /// <summary>The fields Instantiate copies for a type, base classes included.</summary>
        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (t == typeof(Component) || t == typeof(Transform) && (f.Name == "parentTransform" || f.Name == "children")) continue;
                    if (engineType || (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Serializable(f.FieldType))
                        list.Add(f);
                }
            }
            return fieldCache[type] = list.ToArray();
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            // Jagged arrays pass here because each level has rank 1; Unity serializes neither
            // jagged arrays nor lists of lists, so it would not copy such fields.
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.IsGenericType) return false;
            return t.Assembly == typeof(Object).Assembly || t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object CopyValue(object value, Type declared, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) return value;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Object) return value;
            if (value is Delegate) return value;
            Type type = value.GetType();
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), type.GetElementType(), map), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) copy.Add(CopyValue(item, type.GetGenericArguments()[0], map));
                return copy;
            }
            if (value is IDictionary dictionary)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry e in dictionary) copy[e.Key] = CopyValue(e.Value, null, map);
                return copy;
            }
            if (!Serializable(type) && type.Assembly != typeof(Object).Assembly) return value;
            object clone = RuntimeHelpers.GetUninitializedObject(type);
            // Shared references and cycles inside a copied value map to one clone here; Unity
            // serializes plain classes inline, so two fields sharing one instance get two separate
            // copies.
            if (!type.IsValueType) map[value] = clone;
            foreach (FieldInfo f in AllFields(type))
                f.SetValue(clone, CopyValue(f.GetValue(value), f.FieldType, map));
            return clone;
        }

        /// <summary>
        /// Private fields of copied [Serializable] classes are copied too, unlike Unity, which
        /// copies only their public or [SerializeField] fields and leaves the rest at their initial
        /// values.
        /// </summary>
        static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) yield return f;
        }
    }
}
