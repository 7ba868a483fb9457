// Stand-in for the Unity engine: the UI event system (the selection and its input module).
using System;

namespace UnityEngine.EventSystems
{
    /// <summary>Holds the selected UI object; each frame lets its input module send the UI events.</summary>
    public class EventSystem : UIBehaviour
    {
        bool selecting;

        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public bool sendNavigationEvents = true;

        public BaseInputModule currentInputModule { get { return GetComponent<BaseInputModule>(); } }

        protected override void OnEnable()
        {
            if (current == null) current = this;
        }

        protected override void OnDisable()
        {
            if (current == this) current = null;
        }

        /// <summary>Deselects the old object and selects the new one, calling their handlers.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selecting || selected == currentSelectedGameObject) return;
            selecting = true;
            var data = new BaseEventData(this);
            Execute<IDeselectHandler>(currentSelectedGameObject, h => h.OnDeselect(data));
            currentSelectedGameObject = selected;
            Execute<ISelectHandler>(selected, h => h.OnSelect(data));
            selecting = false;
        }

        /// <summary>Calls the handlers of that kind among the active components of the object.</summary>
        internal static void Execute<T>(GameObject target, Action<T> call) where T : IEventSystemHandler
        {
            if (target == null) return;
            foreach (T handler in target.GetComponents<T>())
                if (!(handler is Behaviour b) || b.isActiveAndEnabled) call(handler);
        }

        void Update()
        {
            if (current == null) current = this;
            BaseInputModule module = currentInputModule;
            if (current == this && module != null && module.isActiveAndEnabled) module.Process();
        }
    }
}
