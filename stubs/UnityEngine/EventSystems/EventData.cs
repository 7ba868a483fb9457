// Stand-in for the Unity engine: the data of UI events and the handler interfaces.
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    /// <summary>A navigation move: the axis values and the direction they point to.</summary>
    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 moveVector;

        public MoveDirection moveDir;
    }

    public enum MoveDirection { Left, Up, Right, Down, None }

    public interface IEventSystemHandler { }

    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }

    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }

    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
}
