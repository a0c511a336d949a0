using System;

namespace bravelia.Comm
{
    /// <summary>
    /// One complete sample of a DAQ list.
    /// </summary>
    public sealed class ValuesReceivedEventArgs : EventArgs
    {
        public readonly int DAQListNo;
        /// <summary>
        /// Timestamp in seconds since the measurement start.
        /// </summary>
        public readonly double Seconds;
        /// <summary>
        /// The sample bytes of all ODTs of the list, in ODT order.
        /// </summary>
        public readonly byte[] Data;

        public ValuesReceivedEventArgs(int daqListNo, double seconds, byte[] data)
        {
            DAQListNo = daqListNo;
            Seconds = seconds;
            Data = data;
        }
    }
}
