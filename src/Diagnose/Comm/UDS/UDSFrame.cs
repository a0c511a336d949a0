/*
 * Represents one logged UDS message with its CAN identifier and decodes the service, the
 * sub-function and the negative response code from the data bytes. It formats the message as a CSV
 * row or a tab-separated clipboard row.
 */
using System;
using System.Linq;
using System.Text;

using bravelia.Comm;
using bravelia.Comm.CAN;
using bravelia.Helpers;

namespace bravelia.Diagnose.Comm.UDS
{
    public sealed class UDSFrame : Frame
    {
        /// <summary>
        /// Text fields are quoted, and the quote character is the one passed to the ASCII
        /// rendering.
        /// </summary>
        private const string mCSVFormat = "{0};\"{1}\";{2};\"{3}\";{4};\"{5}\";\"{6}\"";
        private const string mClpFormat = "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}";

        public uint Len { get { return (uint)Data.Length; } }
        public string Address { get { return string.Format("{0} {1}",getRWIndicator(),CANProvider.toCANIDString(ID)); } }
        public uint ID { get; private set; }
        /// <summary>
        /// Only non-master frames whose first byte is the negative response value count as errors.
        /// </summary>
        public bool IsError { get { return !IsMasterFrame && Data[0] == UDSClientBase.NEG_RESPONSE_VALUE; } }
        /// <summary>
        /// Requests hold the service in the first byte, negative responses in the second, and
        /// positive responses in the first byte with the response mask bits cleared.
        /// </summary>
        public SID Service { get { byte test = IsMasterFrame ? Data[0] : (Data[0] == UDSClientBase.NEG_RESPONSE_VALUE ? Data[1] : (byte)(Data[0] & ~UDSClientBase.POS_RESPONSE_MASK)); return (SID)test; } }
        public string ServiceStr
        {
            get
            {
                StringBuilder sb = new StringBuilder(Service.ToString());
                // The negative response code is the third byte, shown only when it is present.
                if (IsError && Data.Length > 2) sb.Append(string.Format("({0})", (NegRespCode)Data[2]));
                return sb.ToString();
            }
        }
        /// <summary>
        /// byte.MaxValue means there is no sub-function, also for negative responses; otherwise the
        /// second byte is returned without the suppress-response bit.
        /// </summary>
        public byte Subfunction { get { return !(ServiceProperties.HasSubfunction(Service) && Data[0] != UDSClientBase.NEG_RESPONSE_VALUE) ? byte.MaxValue : (byte)(Data[1] & ~IsoTp.NO_RESPONSE_MASK); } }
        public string SubfunctionStr
        {
            get
            {
                byte val = Subfunction;
                return val != byte.MaxValue ? val.ToString("X2") : string.Empty;
            }
        }
        
        public UDSFrame(uint canId, byte[] data, bool isMasterFrame) : base(isMasterFrame)
        {
            ID = canId;
            Data = data;
        }

        public override String toCSV()
        { return toString(mCSVFormat, '"'); }

        public override String toClipboard()
        { return toString(mClpFormat, '\t'); }

        private String toString(String format, Char notallowedChar)
        { 
            return string.Format(format,
                        getTimeStr(), Address, Data.Length, ServiceStr, SubfunctionStr, getDataStr(), getDataASCIIStr(notallowedChar));
        }
    }
}
