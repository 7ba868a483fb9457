// Stand-in for the Unity engine: the UI input modules.
namespace UnityEngine.EventSystems
{
    /// <summary>Turns input into UI events for the selected object of its event system.</summary>
    public abstract class BaseInputModule : UIBehaviour
    {
        public abstract void Process();
    }

    /// <summary>
    /// Reads <see cref="Input"/>: a push of the axes moves the selection (one move per push),
    /// the submit button submits the selected object.
    /// </summary>
    public class StandaloneInputModule : BaseInputModule
    {
        public string horizontalAxis = "Horizontal";
        public string verticalAxis = "Vertical";
        public string submitButton = "Submit";

        MoveDirection lastDirection = MoveDirection.None;

        public override void Process()
        {
            EventSystem system = GetComponent<EventSystem>();
            GameObject selected = system.currentSelectedGameObject;
            if (selected == null || !system.sendNavigationEvents) return;
            var move = new Vector2(Input.GetAxisRaw(horizontalAxis), Input.GetAxisRaw(verticalAxis));
            MoveDirection direction = MoveDirection.None;
            if (move.sqrMagnitude > 0.25f)
                direction = Mathf.Abs(move.x) > Mathf.Abs(move.y) ? (move.x > 0f ? MoveDirection.Right : MoveDirection.Left)
                                                                  : (move.y > 0f ? MoveDirection.Up : MoveDirection.Down);
            if (direction != lastDirection && direction != MoveDirection.None)
            {
                var data = new AxisEventData(system) { moveVector = move, moveDir = direction };
                EventSystem.Execute<IMoveHandler>(selected, h => h.OnMove(data));
            }
            lastDirection = direction;
            if (Input.GetButtonDown(submitButton))
            {
                var data = new BaseEventData(system);
                EventSystem.Execute<ISubmitHandler>(system.currentSelectedGameObject, h => h.OnSubmit(data));
            }
        }
    }
}
