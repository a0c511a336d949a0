using System.Linq;
using System.Text;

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

        /// <summary>
        /// The text of a Text request (zero terminated).
        /// </summary>
        public string Text => Code == ServiceRequestCode.Text ? Encoding.ASCII.GetString(Data).TrimEnd('\0') : string.Empty;
    }
}
