// Stand-in for Rewired (input library): what ReInput's controller events report.
using System;

namespace Rewired
{
    public sealed class ControllerStatusChangedEventArgs : EventArgs
    {
        internal ControllerStatusChangedEventArgs(int controllerId)
        {
            this.controllerId = controllerId;
        }

        public int controllerId { get; }
    }
}
