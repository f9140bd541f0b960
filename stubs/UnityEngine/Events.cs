// Stand-in for UnityEngine.Events: UnityAction and UnityEvent holding runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase CloneForInstantiate();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private List<UnityAction> m_Listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_Listeners.Add(call);

        /// <summary>
        /// Removes only the first matching entry, while Unity's UnityEvent removes every runtime
        /// listener equal to the call.
        /// </summary>
        public void RemoveListener(UnityAction call) => m_Listeners.Remove(call);

        public void Invoke()
        {
            foreach (UnityAction listener in m_Listeners.ToArray())
            {
                listener();
            }
        }

        internal override UnityEventBase CloneForInstantiate()
        {
            UnityEvent copy = (UnityEvent)MemberwiseClone();
            copy.m_Listeners = new List<UnityAction>(m_Listeners);
            return copy;
        }
    }
}
