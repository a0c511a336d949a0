/*
 * Holds the XCP-on-CAN transport layer settings of an A2L project and fills them from the
 * parameter tokens parsed for its block. CAN identifiers use 0xFFFFFFFF as the unset value.
 * RequestIDsByBroadcast, the warning after parsing and ToString all test for that value. The copy
 * constructor duplicates the settings, and ToString adds the CAN FD data bit rate when a child
 * A2LXCP_CAN_FD node exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.Comm.CAN;
using bravelia.Helpers;
using static bravelia.ASAP2.A2LC;

namespace bravelia.ASAP2.XCP
{
    #region "I_XCP_ON_CAN"
    public sealed class A2LXCP_ON_CAN : A2LXCP_MEDIA
    {
        /// <summary>
        /// The response identifier. Like the other CAN identifiers, it is serialized as an XML
        /// attribute, shown in hex by TCHexType, and 0xFFFFFFFF means unset.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        [DefaultValue(typeof(uint), "0xFFFFFFFF")]
        public uint CANIDResp { get; set; } = 0xFFFFFFFF;

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        [DefaultValue(typeof(uint), "0xFFFFFFFF")]
        public uint CANIDCmd { get; set; } = 0xFFFFFFFF;

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        [DefaultValue(typeof(uint), "0xFFFFFFFF")]
        public uint CANIDBroadcast { get; set; } = 0xFFFFFFFF;

        /// <summary>
        /// Set by a keyword that takes no value; it stays false unless the keyword appears.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        public bool CANIDMasterIncremental { get; set; }

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        [DefaultValue(typeof(uint), "0xFFFFFFFF")]
        public uint CANIDGetDAQClockMulticast { get; set; } = 0xFFFFFFFF;

        /// <summary>
        /// In bits per second, as ToString prints it. 0 means no value was parsed.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        public uint Baudrate { get; set; }

        /// <summary>
        /// Sample point receiver [% complete bit time].
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [DefaultValue(typeof(byte), "0")]
        [Description("Sample point receiver [% complete bit time].")]
        public byte SamplePoint { get; set; }

        /// <summary>
        /// NotSet is the default value and the value kept when the keyword is absent.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [DefaultValue(XCP_DAQ_LIST_CAN_SAMPLE_RATE.NotSet)]
        public XCP_DAQ_LIST_CAN_SAMPLE_RATE SampleRate { get; set; }

        /// <summary>
        /// Number of slots per bit time.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [DefaultValue(typeof(byte), "0")]
        [Description("BTL_CYCLES [slots per bit time].")]
        public byte BTLCycles { get; set; }

        /// <summary>
        /// Length of the synchronization segment, in BTL_CYCLES.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [DefaultValue(typeof(byte), "0")]
        [Description("length synchr. segment [BTL_CYCLES].")]
        public byte SJW { get; set; }
        /// <summary>
        /// Master to slave frames always to have DLC = MAX_DLC_for CAN - FD.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [DefaultValue(false)]
        [Description("Master to slave frames always to have DLC = MAX_DLC_for CAN - FD.")]
        public bool MaxDLCRequired { get; set; }

        [XmlAttribute]
        [Category("Data")]
        [DefaultValue(XCP_SYNCEDGE.NotSet)]
        public XCP_SYNCEDGE SyncEdge { get; set; }

        [XmlAttribute]
        [Category("Data")]
        [DefaultValue(false)]
        public bool MeasurementSplitAllowed { get; set; }

        /// <summary>
        /// True only when the command or the response identifier is unset and a broadcast
        /// identifier is set. If both dedicated identifiers are set, it is false.
        /// </summary>
        [Browsable(false)]
        public bool RequestIDsByBroadcast => CANIDCmd == 0xFFFFFFFF || CANIDResp == 0xFFFFFFFF ? CANIDBroadcast != 0xFFFFFFFF : false;

        public A2LXCP_ON_CAN() { }
        internal A2LXCP_ON_CAN(int startLine) : base(startLine) { }
        /// <summary>
        /// Also copies Version, TransportLayerInstance and MaxBusLoad, which this class assigns but
        /// does not declare.
        /// </summary>
        public A2LXCP_ON_CAN(A2LXCP_ON_CAN src) : base(src)
        {
            Version = src.Version;
            CANIDCmd = src.CANIDCmd;
            CANIDResp = src.CANIDResp;
            CANIDBroadcast = src.CANIDBroadcast;
            CANIDMasterIncremental = src.CANIDMasterIncremental;
            CANIDGetDAQClockMulticast = src.CANIDGetDAQClockMulticast;
            Baudrate = src.Baudrate;
            SamplePoint = src.SamplePoint;
            SampleRate = src.SampleRate;
            BTLCycles = src.BTLCycles;
            SJW = src.SJW;
            MaxDLCRequired = src.MaxDLCRequired;
            SyncEdge = src.SyncEdge;
            MeasurementSplitAllowed = src.MeasurementSplitAllowed;
            TransportLayerInstance = src.TransportLayerInstance;
            MaxBusLoad = src.MaxBusLoad;
        }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int i = startIndex;
            // The first token is always the version, read before any keyword.
            Version = (ushort)parameterList[i++].parse2IntVal();
            // Each keyword consumes itself and, for valued keywords, the token after it. A token
            // matching no case is skipped as a single token.
            while (i < parameterList.Count)
                switch (parameterList[i++])
                {
                    case A2LC_OPTIONAL_TL_SUBCMD:
                        OptionalTLCmds.Add(parameterList[i++]);
                        break;
                    case A2LC_CAN_ID_MASTER:
                        CANIDCmd = (uint)parameterList[i++].parse2IntVal();
                        break;
                    case A2LC_CAN_ID_SLAVE:
                        CANIDResp = (uint)parameterList[i++].parse2IntVal();
                        break;
                    case A2LC_CAN_ID_BROADCAST:
                        CANIDBroadcast = (uint)parameterList[i++].parse2IntVal();
                        break;
                    case A2LC_CAN_ID_MASTER_INCREMENTAL:
                        CANIDMasterIncremental = true;
                        break;
                    case A2LC_CAN_ID_GET_DAQ_CLOCK_MULTICAST:
                        CANIDGetDAQClockMulticast = (uint)parameterList[i++].parse2IntVal();
                        break;
                    case A2LC_BAUDRATE:
                        Baudrate = (uint)parameterList[i++].parse2IntVal();
                        break;
                    case A2LC_SAMPLE_POINT:
                        // Values above 255 are clamped so that they fit the byte property; 300
                        // becomes 255.
                        SamplePoint = (byte)Math.Min(parameterList[i++].parse2IntVal(), 255);
                        break;
                    case A2LC_SAMPLE_RATE:
                        // parseEnum receives the parser and this node so it can report a value
                        // that does not parse.
                        SampleRate = parameterList[i++].parseEnum<XCP_DAQ_LIST_CAN_SAMPLE_RATE>(parser, this, false);
                        break;
                    case A2LC_BTL_CYCLES:
                        BTLCycles = (byte)Math.Min(parameterList[i++].parse2IntVal(), 255);
                        break;
                    case A2LC_SJW:
                        SJW = (byte)Math.Min(parameterList[i++].parse2IntVal(), 255);
                        break;
                    case A2LC_MAX_DLC_REQUIRED:
                        MaxDLCRequired = true;
                        break;
                    case A2LC_SYNC_EDGE:
                        SyncEdge = parameterList[i++].parseEnum<XCP_SYNCEDGE>(parser, this, false);
                        break;
                    case A2LC_MEASUREMENT_SPLIT_ALLOWED:
                        MeasurementSplitAllowed = true;
                        break;
                    case A2LC_MAX_BUS_LOAD:
                        MaxBusLoad = (uint)parameterList[i++].parse2IntVal();
                        break;
                    case A2LC_TRANSPORT_LAYER_INSTANCE:
                        TransportLayerInstance = parameterList[i++];
                        break;
                }

            // uint.MaxValue is the unset value, so this also warns when both identifiers are still
            // unset and no broadcast identifier was given.
            if (CANIDCmd == CANIDResp && CANIDBroadcast == uint.MaxValue)
                parser.onParserMessage(new ParserEventArgs(this, MessageType.Warning, Properties.Resources.strMissingCmdRspID));

            // Returns true whether or not the warning was raised.
            return true;
        }

        public override string ToString()
        {
            // A child CAN FD node switches the text to the FD form with both bit rates.
            var fd = getNode<A2LXCP_CAN_FD>(false);
            // Example: with 500000 Bit/s and both identifiers set, this gives "XCPonCAN...,
            // IDs[...], 500000 Bit/s".
            string ids = RequestIDsByBroadcast
                ? "Request by broadcast"
                : "IDs[" + CANProvider.toCANIDPairString(CANIDCmd, CANIDResp) + "]";
            string ts = getTsStr();
            return fd == null
                ? $"XCPonCAN{ts}, {ids}, {Baudrate} Bit/s"
                : $"XCPonCANFD{ts}, {ids}, {Baudrate}/{fd.DataTransferBaudrate} Bit/s";
        }
    }
    #endregion
}
