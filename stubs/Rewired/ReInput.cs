// Stand-in for Rewired (input library): the static entry point with its players, controllers and events.
using System;
using System.Collections.Generic;
using Rewired.Data;

namespace Rewired
{
    public static class ReInput
    {
        // The player manager; the multiplayer plugin patches its initializer (found by name, or by
        // this field's shape: a Player lookup by int and a parameterless public void method).
        private static lNiLuHSggoLjokYLQforkkbXwySd playerManager;

        public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;

        public static event Action<ControllerStatusChangedEventArgs> ControllerDisconnectedEvent;

        public static bool isReady { get; private set; }

        public static PlayerHelper players { get; private set; }

        public static ControllerHelper controllers { get; private set; }

        // The editor data the player manager builds the runtime players from (the System profile and
        // one profile per runtime player); the multiplayer plugin finds it by its type.
        internal static UserData userData { get; } = new UserData(4);

        // Stand-in only: starts Rewired as its InputManager does when the scene loads: the controllers
        // (keyboard, mouse, no joysticks) and the player manager, whose initializer creates one runtime
        // player per UserData profile. Calling it again keeps the players and joysticks already there
        // and adds players for profiles added since.
        public static void Initialize()
        {
            if (controllers == null)
            {
                controllers = new ControllerHelper();
            }
            if (playerManager == null)
            {
                playerManager = new lNiLuHSggoLjokYLQforkkbXwySd();
            }
            players = new PlayerHelper(playerManager);
            playerManager.nCqQXpERRSjcZexCfinOHERlXKhM();
            isReady = true;
        }

        public sealed class PlayerHelper
        {
            private readonly lNiLuHSggoLjokYLQforkkbXwySd manager;

            internal PlayerHelper(lNiLuHSggoLjokYLQforkkbXwySd manager)
            {
                this.manager = manager;
            }

            public int playerCount => manager.Players.Count;

            public IList<Player> Players => manager.Players.AsReadOnly();

            public Player GetPlayer(int playerId)
            {
                return manager.GetPlayer(playerId);
            }
        }

        public sealed class ControllerHelper
        {
            private readonly List<Joystick> joysticks = new List<Joystick>();
            private int nextJoystickId;

            internal ControllerHelper()
            {
                Keyboard = new Keyboard();
                Mouse = new Mouse();
            }

            public Keyboard Keyboard { get; }

            public Mouse Mouse { get; }

            public IList<Joystick> Joysticks => joysticks.AsReadOnly();

            // Stand-in only: plugs in a joystick with that name (for example "vJoy Device"), assigned to
            // no player, and raises ControllerConnectedEvent.
            public Joystick ConnectJoystick(string name)
            {
                Joystick joystick = new Joystick(nextJoystickId++, name);
                joysticks.Add(joystick);
                ControllerConnectedEvent?.Invoke(new ControllerStatusChangedEventArgs(joystick.id));
                return joystick;
            }

            // Stand-in only: unplugs the joystick: it leaves every player and ControllerDisconnectedEvent
            // is raised.
            public void DisconnectJoystick(Joystick joystick)
            {
                if (joystick == null || !joysticks.Remove(joystick))
                {
                    return;
                }
                if (players != null)
                {
                    foreach (Player player in players.Players)
                    {
                        player.controllers.RemoveController(joystick);
                    }
                }
                ControllerDisconnectedEvent?.Invoke(new ControllerStatusChangedEventArgs(joystick.id));
            }

            internal Controller Find(ControllerType type, int id)
            {
                switch (type)
                {
                    case ControllerType.Keyboard:
                        return Keyboard;
                    case ControllerType.Mouse:
                        return Mouse;
                    default:
                        return joysticks.Find(joystick => joystick.id == id);
                }
            }
        }
    }
}
