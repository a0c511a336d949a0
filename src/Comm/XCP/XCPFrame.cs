/*
 * Wraps one XCP frame: it splits an incoming transport buffer into a length/counter header and the
 * payload kept in Data, and formats that payload as log text, CSV rows and clipboard rows. The
 * header layout comes from XCP_HEADER_LEN. getHeaderSize gives its byte count, the constructor
 * parses it, getRawFrameLength adds it back for on-wire bit counts, and toByteArray writes it in
 * front of a marshalled structure when building an outgoing frame. Type, the format and the source
 * are fixed at construction, and Len and Ctr are set only there.
 */
using bravelia.ASAP2.XCP;
using bravelia.Helpers;
using System;
using System.Runtime.InteropServices;

namespace bravelia.Comm.XCP
{
    public sealed class XCPFrame : Frame
    {
        /// <summary>
        /// Byte offsets into the payload. Offset 0 holds the command code of a master frame or the
        /// PID of a slave frame, and offset 1 holds the event code after EV or the error code after
        /// ERR.
        /// </summary>
        public const int ResponseIndex = 0,
                    CmdIndex = 0,
                    EventCodeIndex = 1;
        /// <summary>
        /// Seven semicolon-separated CSV columns, with the address, the counter and the three text
        /// columns quoted; toString sets the argument order.
        /// </summary>
        private const string mCSVFormat = "{0};\"{1}\";{2};\"{3}\";\"{4}\";\"{5}\";\"{6}\"";
        private const string mClpFormat = "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}";
        /// <summary>
        /// An empty source makes Address fall back to the bare transport type name.
        /// </summary>
        private string mSource = string.Empty;

        public XCPFrame(XCPType type, string source, byte[] data, bool isMasterFrame, XCP_HEADER_LEN frameFmt) : base(isMasterFrame)
        {
            Type = type;
            mSource = source;
            mFrameFmt = frameFmt;
            // NotInU_XCP_PDU keeps the whole buffer as payload with no header stripped; Data
            // refers to the passed array itself, so later changes to that array show in the frame.
            if (mFrameFmt == XCP_HEADER_LEN.NotInU_XCP_PDU)
            {
                Data = data;
                Len = (ushort)data.Length;
            }
            else
            {
                int index = getHeaderSize(mFrameFmt);

                switch (mFrameFmt)
                {
                    // NotSet behaves like NotInU_XCP_PDU and returns before the header-stripping
                    // copy below.
                    case XCP_HEADER_LEN.NotSet:
                        Data = data;
                        Len = (ushort)data.Length;
                        return;
                    case XCP_HEADER_LEN.BYTE:
                    case XCP_HEADER_LEN.FILL_BYTE:
                        Len = data[0];
                        break;
                    case XCP_HEADER_LEN.CTR_BYTE:
                        Len = data[0];
                        Ctr = data[1];
                        break;
                    case XCP_HEADER_LEN.WORD:
                    case XCP_HEADER_LEN.FILL_WORD:
                        // Header words are little-endian; BitConverter reads in machine order, so
                        // on big-endian machines the value is byte-swapped.
                        Len = BitConverter.ToUInt16(data, 0);
                        if (!BitConverter.IsLittleEndian)
                        {
                            Len = Len.changeEndianess();
                        }
                        break;
                    case XCP_HEADER_LEN.CTR_WORD:
                        Len = BitConverter.ToUInt16(data, 0);
                        Ctr = BitConverter.ToUInt16(data, 2);
                        if (!BitConverter.IsLittleEndian)
                        {
                            Len = Len.changeEndianess();
                            Ctr = Ctr.changeEndianess();
                        }
                        break;
                    // Any other format leaves Len at 0 and the header size at 0, so Data ends up
                    // empty.
                    default:
                        break;
                }

                // Len comes from the header, but the payload is cut to the bytes actually present
                // after it. With CTR_WORD, a 10-byte buffer and Len 8, index is 4 and dataLen is
                // min(8, 6) = 6.
                int dataLen = Math.Min(Len, data.Length - index);
                Data = new byte[dataLen];
                Buffer.BlockCopy(data, index, Data, 0, dataLen);
            }
        }

        public XCPType Type { get; }

        private XCP_HEADER_LEN mFrameFmt { get; }

        /// <summary>Size from Cmd-/PID-byte to last byte</summary>
        public ushort Len { get; private set; }

        /// <summary>Package counter</summary>
        public ushort Ctr { get; private set; }

        /// <summary>
        /// Combines getRWIndicator's result, the transport type and the source; it fills the Source
        /// column of log rows.
        /// </summary>
        public string Address
        {
            get
            {
                if (!string.IsNullOrEmpty(mSource))
                {
                    return $"{getRWIndicator()} {Type} {mSource}";
                }
                return Type.ToString();
            }
        }

        /// <summary>
        /// A slave frame counts as DAQ when its first byte is a PID below SERV; master frames and
        /// empty payloads never do.
        /// </summary>
        public bool IsDAQ => !IsMasterFrame && Data.Length > 0 && Data[CmdIndex] < (byte)PIDSlaveMaster.SERV;
        public bool IsError => !IsMasterFrame && Data.Length > 0 && Data[CmdIndex] == (byte)PIDSlaveMaster.ERR;

        /// <summary>
        /// Header byte count per format: 1 for BYTE, 2 for CTR_BYTE, FILL_BYTE and WORD, 4 for
        /// CTR_WORD and FILL_WORD, and 0 otherwise; the constructor and toByteArray both take the
        /// payload offset from here.
        /// </summary>
        private static int getHeaderSize(XCP_HEADER_LEN frameFmt)
        {
            switch (frameFmt)
            {
                case XCP_HEADER_LEN.BYTE: return 1;
                case XCP_HEADER_LEN.CTR_BYTE:
                case XCP_HEADER_LEN.FILL_BYTE:
                case XCP_HEADER_LEN.WORD: return 2;
                case XCP_HEADER_LEN.CTR_WORD:
                case XCP_HEADER_LEN.FILL_WORD: return 4;
                default: return 0;
            }
        }

        /// <summary>
        /// Names the frame for the Type column. Master frames are named by command code and DAQ
        /// frames as "DAQ". Other slave frames are named by PID, and EV and ERR add the event or
        /// error code from the second byte when there is one. An empty slave payload gives
        /// "Unknown".
        /// </summary>
        public string getTypeStr()
        {
            string strType = string.Empty;
            if (IsMasterFrame)
            {
                strType = ((CommandCode)Data[ResponseIndex]).ToString();
            }
            else if (IsDAQ)
            {
                strType = "DAQ";
            }
            else if (Data.Length > 0)
            {
                PIDSlaveMaster slaveMaster = (PIDSlaveMaster)Data[ResponseIndex];

                switch (slaveMaster)
                {
                    case PIDSlaveMaster.EV:
                        if (Data.Length > 1)
                        {
                            strType = $"{slaveMaster}({(EventCodes)Data[EventCodeIndex]})";
                            break;
                        }
                        strType = Enum.GetName(typeof(PIDSlaveMaster), slaveMaster);
                        break;
                    case PIDSlaveMaster.ERR:
                        if (Data.Length > 1)
                        {
                            strType = $"{slaveMaster}({(CmdResult)Data[EventCodeIndex]})";
                            break;
                        }
                        strType = Enum.GetName(typeof(PIDSlaveMaster), slaveMaster);
                        break;
                    default:
                        strType = Enum.GetName(typeof(PIDSlaveMaster), slaveMaster);
                        break;
                }
            }
            else
            {
                strType = "Unknown";
            }
            return strType;
        }

        public override string ToString()
        {
            string resType;
            // Expects a non-empty payload, since the first byte is read directly.
            byte pid = Data[ResponseIndex];

            // Unlike getTypeStr, a DAQ PID is printed here as two hex digits after "DAQ".
            if (IsMasterFrame)
                resType = ((CommandCode)pid).ToString();
            else
                resType = pid >= (byte)PIDSlaveMaster.SERV ? ((PIDSlaveMaster)pid).ToString() : $"DAQ {pid:X2}";

            return $"{getTimeStr()} - Len:{Len}, Ctr:{Ctr}, {resType} from {Address}";
        }

        public override string toCSV() => toString(mCSVFormat, '"');

        public override string toClipboard() => toString(mClpFormat, '\t');

        /// <summary>
        /// Fills the columns in the order of the log CSV header: time, address, payload length,
        /// counter ("-" for CAN), type, payload bytes and ASCII. The format's own quote or
        /// separator character is passed to getDataASCIIStr as notAllowedChar.
        /// </summary>
        private string toString(string format, char notAllowedChar)
        {
            return  string.Format(format,
                                    getTimeStr(),
                                    Address,
                                    Data.Length,
                                    (Type == XCPType.CAN) ? "-" : Ctr.ToString(),
                                    getTypeStr(),
                                    getDataStr(),
                                    getDataASCIIStr(notAllowedChar)
                          );
        }

        /// <summary>
        /// Returns the frame size in bits. Master payloads have no header to add. Slave frames add
        /// the header of the configured format, except on CAN, and any other transport type throws
        /// NotSupportedException. A slave UDP frame in CTR_WORD format with 6 payload bytes gives
        /// (6 + 4) * 8 = 80.
        /// </summary>
        public int getRawFrameLength()
        {
            int frameSize;
            if (IsMasterFrame)
            {
                frameSize = Data.Length; // master is already without headers
            }
            else
            {
                frameSize = Data.Length;
                switch (this.Type)
                {
                    case XCPType.CAN:
                        break;
                    case XCPType.UDP:
                    case XCPType.TCP:
                    case XCPType.USB:
                    case XCPType.SxI:
                        frameSize += getHeaderSize(mFrameFmt);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }

            return frameSize * 8;
        }

        /// <summary>
        /// Builds an outgoing frame: a header for frameFmt, then the marshalled bytes of
        /// objectToSend, then additionalData. The length field covers the structure plus the
        /// additional bytes. With CTR_BYTE, a 2-byte structure and 3 extra bytes, the result is 7
        /// bytes: 5, the counter's low byte, then the 5 payload bytes.
        /// </summary>
        public static byte[] toByteArray<T>(XCP_HEADER_LEN frameFmt, ushort ctr, T objectToSend, byte[] additionalData = null) where T : class
        {

            IntPtr ptrFrame = IntPtr.Zero;

            int structLen = (ushort)Marshal.SizeOf(typeof(T));
            int additionalDataLen = (additionalData == null) ? 0 : additionalData.Length;

            int headerLen = getHeaderSize(frameFmt);
            byte[] frame = new byte[headerLen + structLen + additionalDataLen];

            switch (frameFmt)
            {
                // The byte cast keeps only the low 8 bits, so a length over 255 wraps in
                // single-byte length fields; FILL_BYTE's second byte stays 0 from array creation.
                case XCP_HEADER_LEN.BYTE:
                    frame[0] = (byte)(structLen + additionalDataLen);
                    break;
                case XCP_HEADER_LEN.FILL_BYTE:
                    frame[0] = (byte)(structLen + additionalDataLen);
                    break;
                case XCP_HEADER_LEN.CTR_BYTE:
                    frame[0] = (byte)(structLen + additionalDataLen);
                    frame[1] = (byte)ctr;
                    break;
                case XCP_HEADER_LEN.WORD:
                    // Length and counter words are written little-endian whatever the machine
                    // order, matching how the constructor reads them.
                    byte[] lenBytes = BitConverter.GetBytes((ushort)(structLen + additionalDataLen));
                    if (BitConverter.IsLittleEndian)
                    {
                        frame[0] = lenBytes[0];
                        frame[1] = lenBytes[1];
                    }
                    else
                    {
                        frame[0] = lenBytes[1];
                        frame[1] = lenBytes[0];
                    }
                    break;
                case XCP_HEADER_LEN.FILL_WORD:
                    lenBytes = BitConverter.GetBytes((ushort)(structLen + additionalDataLen));
                    if (BitConverter.IsLittleEndian)
                    {
                        frame[0] = lenBytes[0];
                        frame[1] = lenBytes[1];
                    }
                    else
                    {
                        frame[0] = lenBytes[1];
                        frame[1] = lenBytes[0];
                    }
                    frame[2] = frame[3] = 0x00;
                    break;
                case XCP_HEADER_LEN.CTR_WORD:
                    lenBytes = BitConverter.GetBytes((ushort)(structLen + additionalDataLen));
                    byte[] ctrBytes = BitConverter.GetBytes(ctr);
                    if (BitConverter.IsLittleEndian)
                    {
                        frame[0] = lenBytes[0];
                        frame[1] = lenBytes[1];
                        frame[2] = ctrBytes[0];
                        frame[3] = ctrBytes[1];
                    }
                    else
                    {
                        frame[0] = lenBytes[1];
                        frame[1] = lenBytes[0];
                        frame[2] = ctrBytes[1];
                        frame[3] = ctrBytes[0];
                    }
                    break;
                default:
                    break;
            }

            try
            {
                // The unmanaged buffer holds the marshalled structure only until it is copied out,
                // and the finally block frees it even when marshalling throws.
                ptrFrame = Marshal.AllocHGlobal(structLen);
                Marshal.StructureToPtr(objectToSend, ptrFrame, true);
                // With a header, the structure bytes go right after it at offset headerLen;
                // without one, they start at offset 0.
                if (headerLen > 0)
                {
                    byte[] pduBytes = new byte[structLen];
                    Marshal.Copy(ptrFrame, pduBytes, 0, structLen);
                    Buffer.BlockCopy(pduBytes, 0, frame, headerLen, structLen);
                }
                else
                {
                    Marshal.Copy(ptrFrame, frame, 0, structLen);
                }
                // for additional data
                if (additionalData != null)
                {
                    // Extra bytes follow directly after the structure.
                    Buffer.BlockCopy(additionalData, 0, frame, headerLen + structLen, additionalDataLen);
                }
            }
            finally
            {
                if (ptrFrame != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrFrame);
                }
            }
            return frame;
        }
    }
}
