using System;
using System.Linq;

namespace bravelia.Comm.XCP.Messages
{
    /// <summary>
    /// An event packet of the slave: EV(FD) code [data].
    /// </summary>
    public class EventBase
    {
        internal EventBase(XCPFrame frame)
        {
            Code = frame.Data.Length > 1 ? (EventCodes)frame.Data[XCPFrame.EventCodeIndex] : default;
            Data = frame.Data.Skip(XCPFrame.EventCodeIndex + 1).ToArray();
        }

        public EventCodes Code { get; }

        /// <summary>
        /// The bytes after the event code.
        /// </summary>
        public byte[] Data { get; }

        public override string ToString() => Code.ToString();
    }
}
