// Stand-in for Rewired (input library): controllers (joysticks, keyboard, mouse) and their elements.
using System.Collections.Generic;

namespace Rewired
{
    public sealed class ControllerElementIdentifier
    {
        internal ControllerElementIdentifier(int id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public int id { get; }

        public string name { get; }
    }

    public abstract class Controller
    {
        private readonly List<Element> elements = new List<Element>();
        private readonly InputStates buttons = new InputStates();

        internal Controller(int id, string name)
        {
            this.id = id;
            this.name = name;
            // Hardware name and identifier just repeat the given name here; in Rewired they come
            // from the device.
            hardwareName = name;
            hardwareIdentifier = name;
        }

        public int id { get; }

        public string name { get; }

        public string hardwareName { get; }

        public string hardwareIdentifier { get; }

        public IList<Element> Elements => elements.AsReadOnly();

        public int elementCount => elements.Count;

        internal abstract ControllerType type { get; }

        public ControllerElementIdentifier GetElementIdentifierById(int elementIdentifierId)
        {
            foreach (Element element in elements)
            {
                if (element.elementIdentifier.id == elementIdentifierId)
                {
                    return element.elementIdentifier;
                }
            }
            return null;
        }

        public bool GetButtonById(int elementIdentifierId)
        {
            return buttons.Get(elementIdentifierId);
        }

        public bool GetAnyButtonDown()
        {
            return buttons.AnyDown();
        }

        // Stand-in only: holds or releases the button element of that name (for example "D-Pad Right"),
        // seen from the next frame.
        public void SetButton(string elementName, bool held)
        {
            foreach (Element element in elements)
            {
                if (element.type == ControllerElementType.Button && element.elementIdentifier.name == elementName)
                {
                    buttons.Set(element.elementIdentifier.id, held);
                    return;
                }
            }
        }

        internal void AddElement(ControllerElementType type, string elementName)
        {
            elements.Add(new Element(type, new ControllerElementIdentifier(elements.Count, elementName)));
        }

        // Position of an element among the elements of its type, or -1.
        internal int GetElementIndex(int elementIdentifierId, ControllerElementType type)
        {
            int index = 0;
            foreach (Element element in elements)
            {
                if (element.type != type)
                {
                    continue;
                }
                if (element.elementIdentifier.id == elementIdentifierId)
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        public sealed class Element
        {
            internal Element(ControllerElementType type, ControllerElementIdentifier elementIdentifier)
            {
                this.type = type;
                this.elementIdentifier = elementIdentifier;
            }

            public ControllerElementType type { get; }

            public ControllerElementIdentifier elementIdentifier { get; }
        }
    }

    public sealed class Joystick : Controller
    {
        // A gamepad's elements: six axes (the right trigger is axis 5), then fourteen buttons.
        private static readonly string[] AxisNames =
        {
            "Left Stick X", "Left Stick Y", "Right Stick X", "Right Stick Y", "Left Trigger", "Right Trigger"
        };

        private static readonly string[] ButtonNames =
        {
            "A", "B", "X", "Y", "Left Shoulder", "Right Shoulder", "Back", "Start",
            "Left Stick Button", "Right Stick Button", "D-Pad Up", "D-Pad Down", "D-Pad Left", "D-Pad Right"
        };

        private readonly InputStates axes = new InputStates();

        /// <summary>
        /// Every joystick here gets the same twenty elements, whatever its hardware. In Rewired, a
        /// joystick's elements follow its hardware definition.
        /// </summary>
        internal Joystick(int id, string name)
            : base(id, name)
        {
            foreach (string axisName in AxisNames)
            {
                AddElement(ControllerElementType.Axis, axisName);
            }
            foreach (string buttonName in ButtonNames)
            {
                AddElement(ControllerElementType.Button, buttonName);
            }
        }

        internal override ControllerType type => ControllerType.Joystick;

        public float GetAxis(int index)
        {
            return axes.GetValue(index);
        }

        public float GetAxisPrev(int index)
        {
            return axes.GetPreviousValue(index);
        }

        // Stand-in only: sets axis `index` (0-5) to `value`, seen from the next frame (GetAxisPrev gives
        // the old value in that frame).
        public void SetAxis(int index, float value)
        {
            axes.SetValue(index, value);
        }
    }

    public sealed class Keyboard : Controller
    {
        /// <summary>
        /// This keyboard gets no elements, so its button lookups find nothing and SetButton changes
        /// nothing. Rewired's keyboard has an element for each key.
        /// </summary>
        internal Keyboard()
            : base(0, "Keyboard")
        {
        }

        internal override ControllerType type => ControllerType.Keyboard;
    }

    public sealed class Mouse : Controller
    {
        /// <summary>
        /// This mouse also has no elements, while Rewired's mouse has its buttons and axes as
        /// elements.
        /// </summary>
        internal Mouse()
            : base(0, "Mouse")
        {
        }

        internal override ControllerType type => ControllerType.Mouse;
    }
}
