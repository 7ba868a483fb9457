// Stand-in for the Unity engine: UI graphics (text and images), which keep what is set on them.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A UI element drawn with a colour and a material.</summary>
    public abstract class Graphic : UIBehaviour
    {
        Material customMaterial;

        public virtual Color color { get; set; } = Color.white;

        public virtual Material material
        {
            get { return customMaterial ?? (customMaterial = new Material()); }
            set { customMaterial = value; }
        }

        public RectTransform rectTransform { get { return GetComponent<RectTransform>(); } }
    }

    public abstract class MaskableGraphic : Graphic { }

    /// <summary>A UI label.</summary>
    public class Text : MaskableGraphic
    {
        [System.NonSerialized] TextGenerator generator;

        public string text { get; set; } = "";
        public Font font;
        public int fontSize = 14;
        public float lineSpacing = 1f;
        public HorizontalWrapMode horizontalOverflow;

        public TextGenerator cachedTextGenerator { get { return generator ?? (generator = new TextGenerator(this)); } }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings { fontSize = fontSize };
        }
    }

    /// <summary>A UI image showing a sprite, possibly partly filled.</summary>
    public class Image : MaskableGraphic
    {
        float fill = 1f;

        public Sprite sprite;

        public float fillAmount
        {
            get { return fill; }
            set { fill = Mathf.Clamp01(value); }
        }
    }

    /// <summary>Scales a canvas to the screen from a reference resolution.</summary>
    public class CanvasScaler : UIBehaviour
    {
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
        public float scaleFactor = 1f;
    }

    /// <summary>Lays its children out in a row (the stand-in keeps their placement as set).</summary>
    public class HorizontalLayoutGroup : UIBehaviour { }
}
