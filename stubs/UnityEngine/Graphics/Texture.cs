// Stand-in for the Unity engine: textures, sprites and fonts, which keep their sizes and draw nothing.
namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1 }

    /// <summary>An image of a size in pixels.</summary>
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    public class Texture2D : Texture
    {
        /// <summary>A blank placeholder of 64 x 64 pixels.</summary>
        internal Texture2D() : this(64, 64) { }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>A texture a camera renders into.</summary>
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public bool Create() { return true; }

        public void Release() { }

        public void DiscardContents() { }
    }

    /// <summary>
    /// A rectangle of a texture shown at some pixels per unit around a pivot (in pixels from the
    /// rectangle's corner): e.g. 128 x 64 pixels at 64 per unit, pivot at the centre, gives bounds
    /// of 2 x 1 units centred on the origin.
    /// </summary>
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>A blank placeholder: 64 x 64 pixels at 64 per unit, pivot at the centre.</summary>
        internal Sprite() : this(new Texture2D(), new Rect(0f, 0f, 64f, 64f), new Vector2(32f, 32f), 64f) { }

        Sprite(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            this.texture = texture;
            this.rect = rect;
            this.pivot = pivot;
            this.pixelsPerUnit = pixelsPerUnit;
        }

        /// <summary>A sprite of that part of the texture; the pivot is given as a fraction of the rectangle.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite(texture, rect, Vector2.Scale(pivot, rect.size), pixelsPerUnit);
        }

        public Rect textureRect { get { return rect; } }

        public Bounds bounds
        {
            get { return new Bounds((rect.size * 0.5f - pivot) / pixelsPerUnit, rect.size / pixelsPerUnit); }
        }
    }

    public class Font : Object { }
}
