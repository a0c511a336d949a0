using System.Linq;

namespace bravelia.Comm.XCP.Messages
{
    /// <summary>
    /// A service request packet of the slave: SERV(FC) code [data].
    /// </summary>
    public class RespService
    {
        internal RespService(XCPFrame frame)
        {
            Code = frame.Data.Length > 1 ? (ServiceRequestCode)frame.Data[1] : default;
            Data = frame.Data.Skip(2).ToArray();
        }

        public ServiceRequestCode Code { get; }

        /// <summary>
        /// The bytes after the service request code.
        /// </summary>
        public byte[] Data { get; }
    }
}
