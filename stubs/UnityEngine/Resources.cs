// Stand-in for the Unity engine: Resources (registered prefabs and assets, data files, placeholders for art).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Loads by Resources path (without extension; '\' and '/' alike, case ignored): first what the start
    /// registered, then files under the folder "Resources" beside the running assembly (as TextAsset);
    /// a missing art asset (any Object type other than GameObject, components and TextAsset) gives a blank
    /// placeholder; a missing prefab or text gives null.
    /// </summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        static string Normalize(string path) { return path.Replace('\\', '/').Trim('/'); }

        /// <summary>Registers an asset under a path. A GameObject becomes a prefab: it leaves the live scene
        /// (no more callbacks run on it, so register it before adding its components) and Instantiate clones it.</summary>
        public static void Register(string path, Object asset)
        {
            if (asset is GameObject go) go.template = true;
            if (asset.name == "") asset.name = Path.GetFileName(Normalize(path));
            registered[Normalize(path)] = asset;
        }

        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }

        static Object Load(string path, Type systemTypeInstance)
        {
            path = Normalize(path);
            if (registered.TryGetValue(path, out Object asset))
            {
                Object match = As(asset, systemTypeInstance);
                if (match != null) return match;
            }
            if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
            {
                TextAsset text = ReadText(path);
                if (text != null || systemTypeInstance == typeof(TextAsset)) return text;
            }
            return Placeholder(systemTypeInstance, path);
        }

        /// <summary>Everything registered at the path or below it, of the type; else what Load gives, if anything.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            Type systemTypeInstance = typeof(T);
            path = Normalize(path);
            var found = registered.Where(p => p.Key.Equals(path, StringComparison.OrdinalIgnoreCase) || p.Key.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .Select(p => As(p.Value, systemTypeInstance)).Where(o => o != null).ToList();
            if (found.Count == 0)
            {
                Object single = Load(path, systemTypeInstance);
                if (single != null) found.Add(single);
            }
            return found.Cast<T>().ToArray();
        }

        public static ResourceRequest LoadAsync(string path, Type type) { return new ResourceRequest(Load(path, type)); }

        /// <summary>The asset itself, or the component of that type on a registered GameObject.</summary>
        static Object As(Object asset, Type type)
        {
            if (type.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }

        static TextAsset ReadText(string path)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(folder)) return null;
            string file = Directory.EnumerateFiles(folder)
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase));
            if (file == null) return null;
            return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) };
        }

        static Object Placeholder(Type type, string path)
        {
            if (type == typeof(Object) || type == typeof(GameObject) || type == typeof(TextAsset)
                || typeof(Component).IsAssignableFrom(type) || type.IsAbstract) return null;
            Object blank = typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type)
                : type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? (Object)Activator.CreateInstance(type, true) : (Object)RuntimeHelpers.GetUninitializedObject(type);
            blank.name = Path.GetFileName(path);
            return blank;
        }
    }

    /// <summary>A data file read as text.</summary>
    public class TextAsset : Object
    {
        readonly byte[] data;

        public TextAsset(string text) : this(System.Text.Encoding.UTF8.GetBytes(text)) { }

        internal TextAsset(byte[] bytes) { data = bytes; }

        /// <summary>The file's text (a byte-order mark picks the encoding, else UTF-8).</summary>
        public string text { get { return new StreamReader(new MemoryStream(data), true).ReadToEnd(); } }
    }

    /// <summary>An asynchronous load that a coroutine can yield; the stand-in's loads are done at once.</summary>
    public class ResourceRequest : YieldInstruction
    {
        internal ResourceRequest(Object asset) { this.asset = asset; }

        public Object asset { get; }
    }
}
