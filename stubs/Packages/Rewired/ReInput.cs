// Stand-in for Rewired (input manager): players and controllers, reading the machine's one input state in UnityEngine.Input.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    public enum ControllerType { Keyboard, Mouse, Joystick }

    /// <summary>Entry point: the players of the game's input configuration and the attached controllers.</summary>
    public static class ReInput
    {
        public static readonly PlayerHelper players = new PlayerHelper();

        public static readonly ControllerHelper controllers = new ControllerHelper();

        /// <summary>
        /// The configured players, "Player" and "PlayerSidekick", and the system player.
        /// "Player" and the system player read the plain action name, "PlayerSidekick" reads "1:" + name.
        /// </summary>
        public sealed class PlayerHelper
        {
            readonly Player systemPlayer = new Player("SystemPlayer", "");
            readonly List<Player> all = new List<Player> { new Player("Player", ""), new Player("PlayerSidekick", "1:") };

            /// <summary>The players, without the system player.</summary>
            public IList<Player> Players { get { return all; } }

            /// <summary>The player of that name, or null.</summary>
            public Player GetPlayer(string name) { return all.FirstOrDefault(p => p.name == name); }

            public Player GetSystemPlayer() { return systemPlayer; }
        }

        /// <summary>Keyboard 0, mouse 0, and a joystick for each name in Input.GetJoystickNames().</summary>
        public sealed class ControllerHelper
        {
            readonly Controller keyboard = new Controller(ControllerType.Keyboard, 0, "Keyboard");
            readonly Controller mouse = new Controller(ControllerType.Mouse, 0, "Mouse");

            /// <summary>The controller, or null when no such device is attached.</summary>
            public Controller GetController(ControllerType controllerType, int controllerId)
            {
                switch (controllerType)
                {
                    case ControllerType.Keyboard: return controllerId == 0 ? keyboard : null;
                    case ControllerType.Mouse: return controllerId == 0 ? mouse : null;
                    default:
                        string[] names = Input.GetJoystickNames();
                        return controllerId >= 0 && controllerId < names.Length ? new Joystick(controllerId, names[controllerId]) : null;
                }
            }
        }
    }

    /// <summary>A player: its action reads, its playing flag and its assigned controllers.</summary>
    public sealed class Player
    {
        readonly string prefix;

        internal Player(string name, string prefix)
        {
            this.name = name;
            this.prefix = prefix;
            controllers = new ControllerHelper(this);
        }

        public string name { get; }

        public bool isPlaying { get; set; }

        public ControllerHelper controllers { get; }

        public bool GetButton(string actionName) { return Input.GetButton(prefix + actionName); }

        public bool GetButtonDown(string actionName) { return Input.GetButtonDown(prefix + actionName); }

        public bool GetButtonUp(string actionName) { return Input.GetButtonUp(prefix + actionName); }

        public float GetAxis(string actionName) { return Input.GetAxis(prefix + actionName); }

        public float GetAxisRaw(string actionName) { return Input.GetAxisRaw(prefix + actionName); }

        /// <summary>The controllers assigned to one player.</summary>
        public sealed class ControllerHelper
        {
            readonly Player owner;
            readonly List<Controller> assigned = new List<Controller>();

            internal ControllerHelper(Player owner) { this.owner = owner; }

            public IEnumerable<Joystick> Joysticks { get { return assigned.OfType<Joystick>(); } }

            /// <summary>Assigns the controller (a missing device, null, assigns nothing).</summary>
            public void AddController(Controller controller, bool removeFromOtherPlayers)
            {
                if (controller == null) return;
                if (removeFromOtherPlayers)
                    foreach (Player other in ReInput.players.Players)
                        if (other != owner) other.controllers.assigned.RemoveAll(c => c.type == controller.type && c.id == controller.id);
                assigned.Add(controller);
            }

            public void ClearAllControllers() { assigned.Clear(); }
        }
    }

    public class Controller
    {
        internal Controller(ControllerType type, int id, string name)
        {
            this.type = type;
            this.id = id;
            this.name = name;
        }

        public ControllerType type { get; }

        public int id { get; }

        public string name { get; }
    }

    public sealed class Joystick : Controller
    {
        internal Joystick(int id, string name) : base(ControllerType.Joystick, id, name) { }
    }
}
