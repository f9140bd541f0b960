// Stand-in for Rewired (input library): a runtime player, its actions and the controllers it owns.
using System.Collections.Generic;

namespace Rewired
{
    public sealed class Player
    {
        private readonly InputStates actions = new InputStates();

        internal Player(int id)
        {
            this.id = id;
            controllers = new ControllerHelper();
        }

        public int id { get; }

        public ControllerHelper controllers { get; }

        /// <summary>
        /// Button and axis values here come only from SetButton and SetAxis; Rewired instead
        /// derives them each frame from the player's controllers through its enabled maps, and no
        /// controller or map is read here.
        /// </summary>
        public bool GetButtonDown(int actionId)
        {
            return actions.GetDown(actionId);
        }

        public bool GetAnyButtonDown()
        {
            return actions.AnyDown();
        }

        public float GetAxis(int actionId)
        {
            return actions.GetValue(actionId);
        }

        // Stand-in only: holds or releases action `actionId`, seen from the next frame (GetButtonDown
        // is true in that frame only).
        public void SetButton(int actionId, bool held)
        {
            actions.Set(actionId, held);
        }

        // Stand-in only: sets the value of axis action `actionId`, seen from the next frame.
        public void SetAxis(int actionId, float value)
        {
            actions.SetValue(actionId, value);
        }

        public sealed class ControllerHelper
        {
            private readonly List<Controller> owned = new List<Controller>();

            internal ControllerHelper()
            {
                maps = new MapHelper();
            }

            public MapHelper maps { get; }

            public IList<Joystick> Joysticks
            {
                get
                {
                    List<Joystick> joysticks = new List<Joystick>();
                    foreach (Controller controller in owned)
                    {
                        if (controller is Joystick joystick)
                        {
                            joysticks.Add(joystick);
                        }
                    }
                    return joysticks.AsReadOnly();
                }
            }

            public bool hasKeyboard
            {
                get => ContainsController(ReInput.controllers?.Keyboard);
                set => SetOwned(ReInput.controllers?.Keyboard, value);
            }

            public bool hasMouse
            {
                get => ContainsController(ReInput.controllers?.Mouse);
                set => SetOwned(ReInput.controllers?.Mouse, value);
            }

            public bool ContainsController(Controller controller)
            {
                return controller != null && owned.Contains(controller);
            }

            public void AddController(Controller controller, bool removeFromOtherPlayers)
            {
                if (controller == null)
                {
                    return;
                }
                if (removeFromOtherPlayers && ReInput.players != null)
                {
                    foreach (Player other in ReInput.players.Players)
                    {
                        if (other.controllers != this)
                        {
                            other.controllers.RemoveController(controller);
                        }
                    }
                }
                if (!owned.Contains(controller))
                {
                    owned.Add(controller);
                }
            }

            public bool RemoveController(Controller controller)
            {
                return controller != null && owned.Remove(controller);
            }

            private void SetOwned(Controller controller, bool value)
            {
                if (value)
                {
                    AddController(controller, false);
                }
                else
                {
                    RemoveController(controller);
                }
            }

            public sealed class MapHelper
            {
                private readonly List<ControllerMap> maps = new List<ControllerMap>();

                internal MapHelper()
                {
                }

                public IList<ControllerMap> GetMaps(Controller controller)
                {
                    List<ControllerMap> result = new List<ControllerMap>();
                    if (controller == null)
                    {
                        return result;
                    }
                    foreach (ControllerMap map in maps)
                    {
                        if (map.controllerType == controller.type && map.controllerId == controller.id)
                        {
                            result.Add(map);
                        }
                    }
                    return result;
                }

                public ControllerMap GetMap(ControllerType controllerType, int controllerId, int categoryId, int layoutId)
                {
                    foreach (ControllerMap map in maps)
                    {
                        if (map.controllerType == controllerType && map.controllerId == controllerId &&
                            map.categoryId == categoryId && map.layoutId == layoutId)
                        {
                            return map;
                        }
                    }
                    return null;
                }

                // Adds an empty, enabled map, replacing one with the same controller, category and layout.
                public void AddEmptyMap(ControllerType controllerType, int controllerId, int categoryId, int layoutId)
                {
                    ControllerMap existing = GetMap(controllerType, controllerId, categoryId, layoutId);
                    if (existing != null)
                    {
                        maps.Remove(existing);
                    }
                    maps.Add(new ControllerMap(controllerType, controllerId, categoryId, layoutId));
                }

                public void SetAllMapsEnabled(bool state, Controller controller)
                {
                    foreach (ControllerMap map in GetMaps(controller))
                    {
                        map.enabled = state;
                    }
                }
            }
        }
    }
}
