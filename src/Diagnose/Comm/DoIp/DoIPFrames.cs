/*
 * Defines the DoIP frame types, their wire serialization and typed views over received payloads.
 * BaseFrame writes the generic header; SrcFrame and SrcDstFrame insert one or two 2-byte logical
 * addresses between header and payload and count them in the header's length field. The response
 * classes wrap a frame and read their fields straight from Frame.Data at fixed offsets. Frames are
 * logged through DoIPFrameQueue, which filters them by the log settings and exports them as CSV or
 * clipboard text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using bravelia.Comm;
using bravelia.Helpers;

namespace bravelia.Diagnose.Comm.DoIp 
{
    public class BaseFrame : Frame
    {
        #region PROPERTIES
        public ProtocolVersion Version { get; internal set; }
        public DoIPType Type { get; internal set; }
        public readonly System.Net.EndPoint Sender;
        public SocketType SocketType { get; internal set; }
        /// <summary>
        /// True only for generic DoIP negative acknowledges and diagnostic message negative
        /// acknowledges.
        /// </summary>
        public bool IsError => (Type == DoIPType.Nack || Type == DoIPType.DiagnosticMessageNack);
        /// <summary>
        /// Length in bytes of the VIN at the start of a vehicle identification response.
        /// </summary>
        internal const int VIN_SIZE = 17;
        #endregion PROPERTIES

        #region CTOR
        public BaseFrame(ProtocolVersion version,
                         DoIPType type, 
                         SocketType socketType, 
                         EndPoint sender,
                         byte[] data = null,
                         bool isMasterFrame = false) : base(isMasterFrame)
        {
            Version = version;
            Sender = sender;
            SocketType = socketType;
            Type = type;
            // Data is never null, so ToArray and the text exports need no null check.
            Data = data ?? new byte[] { };

        }
        #endregion CTOR

        #region METHODS
        /// <summary>
        /// Builds the 8-byte header: version byte, its bitwise inverse, 2-byte payload type, 4-byte
        /// payload length. dataLength must include any address bytes a subclass writes before Data;
        /// for example, 9 data bytes plus 2 for SrcFrame give 11.
        /// </summary>
        protected internal IList<Byte> buildHeader(int dataLength)
        {
            List<byte> result = new List<byte>
            {
                (byte)Version,
                (byte)~(byte)Version,
            };
            result.AddRange(((long)(ushort)Type).numToArray(2));
            result.AddRange(((long)dataLength).numToArray(4));
            return result.ToArray();
        }

        public virtual Byte[] ToArray()
        {
            List<byte> res = new List<byte>(buildHeader(Data.Length));
            res.AddRange(Data);
            return res.ToArray();
        }

        public override string ToString()
        {
            return $"{Version} {Type} {BitConverter.ToString(Data)}";
        }
        #endregion METHODS

        #region CSV EXPORT
        private const string mCSVFormat = "{0};\"{1}\";\"{2}\";\"{3}\";\"{4}\";\"{5}\";{6};\"{7}\";\"{8}\"";
        private const string mClpFormat = "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}";

        public override string toCSV() => toString(mCSVFormat, '\"');

        public override string toClipboard() => toString(mClpFormat, '\t');

        /// <summary>
        /// Fills the nine columns of the export format. Source and target addresses are written in
        /// hex, or left empty when the frame type has none. notAllowedChar is passed to the ASCII
        /// rendering of the payload: a double quote for CSV, a tab for the clipboard.
        /// </summary>
        private string toString(string format, char notAllowedChar)
        {
            return string.Format(format,
                                 getTimeStr(),
                                 $"{Sender} ({(SocketType == SocketType.Dgram ? "UDP" : "TCP")})",
                                 Version.ToString(),
                                 Type.ToString(),
                                 (this as SrcFrame)?.SrcAdr.ToString("X") ?? string.Empty,
                                 (this as SrcDstFrame)?.DstAdr.ToString("X") ?? string.Empty,
                                 Data.Length.ToString(),
                                 getDataStr(),
                                 getDataASCIIStr(notAllowedChar));
        }
        #endregion CSV EXPORT
    }

    public class SrcFrame : BaseFrame
    {
        #region PROPERTIES
        public readonly UInt16 SrcAdr;
        #endregion PROPERTIES

        #region CTOR
        public SrcFrame(ProtocolVersion version,
                        DoIPType type,
                        UInt16 srcAdr,
                        SocketType socketType,
                        EndPoint sender,
                        byte[] data = null,
                        bool isMasterFrame = false) : base(version, type, socketType, sender, data, isMasterFrame)
        {
            SrcAdr = srcAdr;
        }
        #endregion CTOR

        #region METHODS
        public override Byte[] ToArray()
        {
            // The length field counts the 2-byte source address plus the payload.
            List<byte> res = new List<byte>(buildHeader(Data.Length + 2));
            res.AddRange(((long)SrcAdr).numToArray(2));
            res.AddRange(Data);
            return res.ToArray();
        }

        public override string ToString()
        {
            return $"{Version} {Type} Src:{SrcAdr:X} {BitConverter.ToString(Data)}";
        }
        #endregion METHODS
    }

    public class SrcDstFrame : SrcFrame
    {
        #region PROPERTIES
        public readonly UInt16 DstAdr;
        #endregion PROPERTIES

        #region CTOR
        public SrcDstFrame(ProtocolVersion version,
                           DoIPType type,
                           UInt16 srcAdr,
                           UInt16 dstAdr,
                           SocketType socketType,
                           EndPoint sender,
                           byte[] data = null,
                           bool isMasterFrame = false) : base(version, type, srcAdr, socketType, sender, data, isMasterFrame)
        {
            DstAdr = dstAdr;
        }

        /// <summary>
        /// Builds a reply to request with the addresses swapped, so the reply's source is the
        /// request's target and vice versa; it is always marked as a master frame.
        /// </summary>
        public SrcDstFrame(SrcDstFrame request,
                           DoIPType type,
                           SocketType socketType,
                           EndPoint sender,
                           byte[] data = null) : base(request.Version, type, request.DstAdr, socketType, sender, data, true)
        {
            DstAdr = request.SrcAdr;
        }
        #endregion CTOR

        #region METHODS
        public override Byte[] ToArray()
        {
            // The length field counts both 2-byte addresses plus the payload, so a 3-byte
            // diagnostic message is sent with length 7.
            List<byte> res = new List<byte>(buildHeader(Data.Length + 4));
            res.AddRange(((long)SrcAdr).numToArray(2));
            res.AddRange(((long)DstAdr).numToArray(2));
            res.AddRange(Data);
            return res.ToArray();
        }

        public override string ToString()
        {
            return $"{Type} Src:{SrcAdr:X} Dst:{DstAdr:X} {BitConverter.ToString(Data)}";
        }
        #endregion METHODS
    }

    #region CLIENT COMMUNICATION
    /// <summary>
    /// The public parameterless constructor satisfies the new() constraint on the out parameter of
    /// sendAndWaitTcp.
    /// </summary>
    public class RespBase
    {
        #region PROPERTIES
        public BaseFrame Frame { get; internal set; }
        #endregion PROPERTIES

        public RespBase() { }
    }

    public sealed class RoutingActivationResponse : RespBase
    {
        #region PROPERTIES
        /// <summary>
        /// Reads the first payload byte, so the payload must not be empty.
        /// </summary>
        public ActivationCode ActivationResult => (ActivationCode)Frame.Data[0];
        #endregion PROPERTIES
    }

    public sealed class EntityStatusResponse : RespBase
    {
        #region PROPERTIES
        /// <summary>
        /// The status fields sit at offsets 0, 1 and 2, with MaxDataSize in bytes 3 to 6; none of
        /// these getters checks the payload length.
        /// </summary>
        public NodeType NodeType => (NodeType)Frame.Data[0];
        public byte MaxSockets => Frame.Data[1];
        public byte OpenSockets => Frame.Data[2];
        public UInt32 MaxDataSize
        {
            get
            {
                int offset = 3;
                return (UInt32)Frame.Data.arrayToNum(ref offset, 4);
            }
        }
        #endregion PROPERTIES
    }

    public sealed class DiagnosticPowerModeResponse : RespBase
    {
        #region PROPERTIES
        public PowerMode PowerMode => (PowerMode)Frame.Data[0];
        #endregion PROPERTIES
    }

    public sealed class VehicleIdResponse : RespBase
    {
        #region PROPERTIES
        /// <summary>
        /// The getters read this layout: VIN in bytes 0-16, logical address 17-18, EID 19-24, GID
        /// 25-30, further action 31, sync status 32. Each getter checks the length and returns an
        /// empty value, 0 or Unknown when its field is missing.
        /// </summary>
        public string VIN => (BaseFrame.VIN_SIZE <= Frame.Data.Length) ? System.Text.Encoding.ASCII.GetString(Frame.Data, 0, BaseFrame.VIN_SIZE) : string.Empty;
        public UInt16 LogicalAdr
        {
            get
            {
                int offset = BaseFrame.VIN_SIZE;
                return (ushort)(offset + sizeof(UInt16) <= Frame.Data.Length ? Frame.Data.arrayToNum(ref offset, sizeof(UInt16)) : 0L);
            }
        }
        public byte[] EID
        {
            get
            {
                int offset = BaseFrame.VIN_SIZE + sizeof(UInt16);
                if (offset + 6 > Frame.Data.Length)
                {
                    return new byte[0];
                }
                byte[] EID = new byte[6];
                System.Buffer.BlockCopy(Frame.Data, offset, EID, 0, EID.Length);
                return EID;
            }
        }
        public byte[] GID
        {
            get
            {
                int offset = BaseFrame.VIN_SIZE + sizeof(UInt16) + 6;
                if (offset + 6 > Frame.Data.Length)
                {
                    return new byte[0];
                }
                byte[] GID = new byte[6];
                System.Buffer.BlockCopy(Frame.Data, offset, GID, 0, GID.Length);
                return GID;
            }
        }
        public ActionType FurtherAction
        {
            get
            {
                int offset = BaseFrame.VIN_SIZE + sizeof(UInt16) + 12;
                if (offset >= Frame.Data.Length)
                {
                    return ActionType.Unknown;
                }
                return (ActionType)Frame.Data[offset];
            }
        }
        public SynchStatus SynchronizationStatus
        {
            get
            {
                int offset = BaseFrame.VIN_SIZE + sizeof(UInt16) + 12 + sizeof(byte);
                if (offset >= Frame.Data.Length)
                {
                    return SynchStatus.Unknown;
                }
                return (SynchStatus)Frame.Data[offset];
            }
        }
        public string Key => Frame.Sender.ToString() + LogicalAdr.ToString();
        #endregion PROPERTIES
    }

    public sealed class DiagnosticMessage : RespBase
    {
    }
    #endregion CLIENT COMMUNICATION

    public sealed class DoIPFrameQueue : FrameQueue<BaseFrame>
    {
        private static DoIPFrameQueue mInstance;
        /// <summary>
        /// Created on first access.
        /// </summary>
        public static DoIPFrameQueue Instance => mInstance ?? (mInstance = new DoIPFrameQueue());

        public override string LogFileName => "DoIPLog.csv";
        public override string LogFileCSVHeader => "Time[s];Source;Version;Type;SrcAdr;DstAdr;Length;Payload;ASCII";

        /// <summary>
        /// Sent (master) frames are dropped unless DoIPLogShowCMD is set, and received frames are
        /// dropped unless DoIPLogShowRES is set.
        /// </summary>
        public void enqueueFrame(BaseFrame frame)
        {
            if (!bravelia.ASAP2.Properties.Settings.Default.DoIPLogShowCMD && frame.IsMasterFrame)
            {
                return;
            }
            if (!bravelia.ASAP2.Properties.Settings.Default.DoIPLogShowRES && !frame.IsMasterFrame)
            {
                return;
            }
            addFrame(frame);
        }
    }

}
