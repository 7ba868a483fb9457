// Stand-in for the Unity engine: base of the UI components.
namespace UnityEngine.EventSystems
{
    /// <summary>A MonoBehaviour whose loop messages are overridable; the loop finds them by name.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }

        protected virtual void Start() { }

        protected virtual void OnDisable() { }
    }
}
