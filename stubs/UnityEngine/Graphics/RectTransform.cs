// Stand-in for the Unity engine: RectTransform, the placement of a UI element in its parent's rectangle.
namespace UnityEngine
{
    /// <summary>
    /// A Transform with a rectangle: anchors in the parent's rectangle, a pivot, a size delta. The
    /// anchored position is the pivot's offset from the anchor point, kept in the local position.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        /// <summary>The rectangle in local space, relative to the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + Vector2.Scale(ParentRect().size, anchorMax - anchorMin);
                return new Rect(-Vector2.Scale(pivot, size), size);
            }
        }

        public Vector2 anchoredPosition
        {
            get { return (Vector2)localPosition - AnchorPoint(); }
            set
            {
                Vector2 p = value + AnchorPoint();
                localPosition = new Vector3(p.x, p.y, localPosition.z);
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        Rect ParentRect() { return parent is RectTransform p ? p.rect : Rect.zero; }

        /// <summary>Where the anchors put the pivot in the parent's local space.</summary>
        Vector2 AnchorPoint()
        {
            Rect area = ParentRect();
            Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return area.position + Vector2.Scale(area.size, anchor);
        }
    }
}
