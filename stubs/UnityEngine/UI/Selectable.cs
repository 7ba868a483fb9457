// Stand-in for the Unity engine: UI selectables (navigation between them, selection, buttons, sliders).
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A UI element that can be selected and navigated from, explicitly or by position.</summary>
    public class Selectable : UIBehaviour, IMoveHandler, ISelectHandler, IDeselectHandler
    {
        static readonly List<Selectable> enabledSelectables = new List<Selectable>();

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public bool interactable { get; set; } = true;

        protected override void OnEnable() { enabledSelectables.Add(this); }

        protected override void OnDisable() { enabledSelectables.Remove(this); }

        /// <summary>Interactable, and no CanvasGroup above it turns interaction off.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            foreach (CanvasGroup group in gameObject.GetComponentsInParent<CanvasGroup>())
                if (!group.interactable) return false;
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnSelect(BaseEventData eventData) { }

        public virtual void OnDeselect(BaseEventData eventData) { }

        /// <summary>Selects the neighbour in the direction of the move, if there is one.</summary>
        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable next = null;
            switch (eventData.moveDir)
            {
                case MoveDirection.Up: next = FindOn(navigation.selectOnUp, Vector3.up, Navigation.Mode.Vertical); break;
                case MoveDirection.Down: next = FindOn(navigation.selectOnDown, Vector3.down, Navigation.Mode.Vertical); break;
                case MoveDirection.Left: next = FindOn(null, Vector3.left, Navigation.Mode.Horizontal); break;
                case MoveDirection.Right: next = FindOn(null, Vector3.right, Navigation.Mode.Horizontal); break;
            }
            if (next != null && next.isActiveAndEnabled) next.Select();
        }

        /// <summary>The explicit neighbour in Explicit mode (the game sets them only up and down), else the nearest on the axis.</summary>
        Selectable FindOn(Selectable explicitTarget, Vector3 direction, Navigation.Mode axis)
        {
            if (navigation.mode == Navigation.Mode.Explicit) return explicitTarget;
            return (navigation.mode & axis) != 0 ? FindSelectable(transform.rotation * direction) : null;
        }

        /// <summary>The enabled, interactable selectable lying most nearly in that direction, nearer ones first.</summary>
        Selectable FindSelectable(Vector3 direction)
        {
            Selectable best = null;
            float bestScore = 0f;
            foreach (Selectable other in enabledSelectables)
            {
                if (other == this || !other.IsInteractable() || other.navigation.mode == Navigation.Mode.None) continue;
                Vector3 offset = other.transform.position - transform.position;
                float along = Vector3.Dot(direction, offset);
                if (along <= 0f) continue;
                float score = along / offset.sqrMagnitude;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = other;
                }
            }
            return best;
        }
    }

    /// <summary>How a selectable finds its neighbours: none, by position on an axis, or the explicit ones.</summary>
    public struct Navigation
    {
        [System.Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode;
        public Selectable selectOnUp;
        public Selectable selectOnDown;

        internal static Navigation defaultNavigation { get { return new Navigation { mode = Mode.Automatic }; } }
    }

    /// <summary>The tints of a selectable's states.</summary>
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;

        internal static ColorBlock defaultColorBlock
        {
            get { return new ColorBlock { normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f) }; }
        }
    }

    /// <summary>A selectable that raises onClick when submitted.</summary>
    public class Button : Selectable, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }

    /// <summary>A selectable holding a value between its bounds.</summary>
    public class Slider : Selectable
    {
        float current;

        public float minValue = 0f;
        public float maxValue = 1f;

        public float value
        {
            get { return current; }
            set { current = Mathf.Clamp(value, minValue, maxValue); }
        }
    }
}
