// Stand-in for the Unity engine: Canvas and CanvasGroup.
namespace UnityEngine
{
    /// <summary>The root of a UI tree.</summary>
    public class Canvas : Behaviour { }

    /// <summary>Fades and locks a UI subtree: its selectables are not interactable while this is off.</summary>
    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
    }
}
