/*
 * Carries one received CAN frame to the handlers registered for its id.
 */
using System;

namespace bravelia.Comm.CAN
{
    public sealed class CANEventArgs : EventArgs
    {
        public CANFrame Frame { get; }

        public CANEventArgs(CANFrame frame)
        {
            Frame = frame;
        }
    }
}
