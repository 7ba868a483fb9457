// Stand-in for the Unity engine: text layout measurement.
namespace UnityEngine
{
    public enum HorizontalWrapMode { Wrap, Overflow }

    /// <summary>What a text is laid out with.</summary>
    public struct TextGenerationSettings
    {
        public int fontSize;
    }

    /// <summary>Measures text without a font: each character is half the font size wide.</summary>
    public class TextGenerator
    {
        readonly UI.Text owner;

        internal TextGenerator(UI.Text owner) { this.owner = owner; }

        /// <summary>The area the text is laid out in: its rectangle.</summary>
        public Rect rectExtents { get { return owner.rectTransform != null ? owner.rectTransform.rect : Rect.zero; } }

        public float GetPreferredWidth(string text, TextGenerationSettings settings)
        {
            return string.IsNullOrEmpty(text) ? 0f : text.Length * settings.fontSize * 0.5f;
        }
    }
}
