// Stand-in for the Unity engine: Material, which keeps the shader values set on it.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Named shader values (floats, colours, vectors, textures) and the render queue.</summary>
    public class Material : Object
    {
        Dictionary<string, object> values = new Dictionary<string, object>();

        public Vector2 mainTextureOffset;
        public Vector2 mainTextureScale = Vector2.one;
        /// <summary>
        /// Fixed at 3000 here; in Unity the default queue comes from the material's shader.
        /// </summary>
        public int renderQueue = 3000;

        internal Material() { name = "Default Material"; }

        public Material(Material source)
        {
            values = new Dictionary<string, object>(source.values);
            mainTextureOffset = source.mainTextureOffset;
            mainTextureScale = source.mainTextureScale;
            renderQueue = source.renderQueue;
            name = source.name + " (Instance)";
        }

        public Color color
        {
            get { return values.TryGetValue("_Color", out object v) ? (Color)v : Color.white; }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public void SetFloat(string name, float value) { values[name] = value; }

        public float GetFloat(string name) { return values.TryGetValue(name, out object v) ? (float)v : 0f; }

        public void SetColor(string name, Color value) { values[name] = value; }

        public Color GetColor(string name) { return values.TryGetValue(name, out object v) ? (Color)v : default(Color); }

        public void SetVector(string name, Vector4 value) { values[name] = value; }

        public void SetTexture(string name, Texture value) { values[name] = value; }

        Texture GetTexture(string name) { return values.TryGetValue(name, out object v) ? (Texture)v : null; }
    }
}
