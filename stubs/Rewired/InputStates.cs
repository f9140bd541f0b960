// Stand-in for Rewired (input library): the held/axis values that a test sets on a player or a joystick.
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    // As with UnityEngine.Input.SetKey, a value set is seen from the start of the next frame
    // (Time.frameCount); GetDown is true and GetPreviousValue gives the old value in that frame only.
    internal sealed class InputStates
    {
        private readonly Dictionary<int, State> states = new Dictionary<int, State>();

        public void Set(int key, bool held)
        {
            SetValue(key, held ? 1f : 0f);
        }

        public void SetValue(int key, float value)
        {
            if (!states.TryGetValue(key, out State state))
            {
                state = new State();
                states[key] = state;
            }
            Resolve(state);
            state.pending = true;
            state.pendingValue = value;
            state.setFrame = Time.frameCount;
        }

        public bool Get(int key)
        {
            return GetValue(key) != 0f;
        }

        public bool GetDown(int key)
        {
            return states.TryGetValue(key, out State state) && IsDown(state);
        }

        public bool AnyDown()
        {
            bool any = false;
            foreach (State state in states.Values)
            {
                any |= IsDown(state);
            }
            return any;
        }

        public float GetValue(int key)
        {
            if (!states.TryGetValue(key, out State state))
            {
                return 0f;
            }
            Resolve(state);
            return state.value;
        }

        public float GetPreviousValue(int key)
        {
            if (!states.TryGetValue(key, out State state))
            {
                return 0f;
            }
            Resolve(state);
            return state.changeFrame == Time.frameCount ? state.before : state.value;
        }

        private static bool IsDown(State state)
        {
            Resolve(state);
            return state.value != 0f && state.before == 0f && state.changeFrame == Time.frameCount;
        }

        // Applies a value set in an earlier frame, as of the frame after it was set.
        private static void Resolve(State state)
        {
            if (state.pending && Time.frameCount > state.setFrame)
            {
                state.pending = false;
                state.before = state.value;
                state.value = state.pendingValue;
                state.changeFrame = state.setFrame + 1;
            }
        }

        private sealed class State
        {
            public float value;
            public float before;
            public int changeFrame = int.MinValue;
            public bool pending;
            public float pendingValue;
            public int setFrame;
        }
    }
}
