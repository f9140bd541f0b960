// Stand-in for Rewired (input library): a player's binding map for one controller and its bindings.
using System.Collections.Generic;

namespace Rewired
{
    public sealed class ControllerMap
    {
        private readonly List<ActionElementMap> elementMaps = new List<ActionElementMap>();

        internal ControllerMap(ControllerType controllerType, int controllerId, int categoryId, int layoutId)
        {
            this.controllerType = controllerType;
            this.controllerId = controllerId;
            this.categoryId = categoryId;
            this.layoutId = layoutId;
            enabled = true;
        }

        public int categoryId { get; }

        public int layoutId { get; }

        public bool enabled { get; set; }

        public IList<ActionElementMap> AllMaps => elementMaps.AsReadOnly();

        public int elementMapCount => elementMaps.Count;

        internal ControllerType controllerType { get; }

        internal int controllerId { get; }

        // Binds action `actionId` to the controller's element `elementIdentifierId`; false when the
        // controller is not connected or has no such element of that type.
        public bool CreateElementMap(int actionId, Pole axisContribution, int elementIdentifierId, ControllerElementType elementType, AxisRange axisRange, bool invert)
        {
            Controller controller = ReInput.controllers?.Find(controllerType, controllerId);
            int elementIndex = controller == null ? -1 : controller.GetElementIndex(elementIdentifierId, elementType);
            if (elementIndex < 0)
            {
                return false;
            }
            elementMaps.Add(new ActionElementMap(actionId, axisContribution, elementIndex, elementType, axisRange, invert));
            return true;
        }
    }

    public sealed class ActionElementMap
    {
        internal ActionElementMap(int actionId, Pole axisContribution, int elementIndex, ControllerElementType elementType, AxisRange axisRange, bool invert)
        {
            this.actionId = actionId;
            this.axisContribution = axisContribution;
            this.elementIndex = elementIndex;
            this.elementType = elementType;
            this.axisRange = axisRange;
            this.invert = invert;
        }

        public int actionId { get; }

        public Pole axisContribution { get; }

        public int elementIndex { get; }

        public ControllerElementType elementType { get; }

        public AxisRange axisRange { get; }

        public bool invert { get; }
    }
}
