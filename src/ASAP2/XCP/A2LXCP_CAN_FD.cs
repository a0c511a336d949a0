/*
 * Reads the CAN FD block of XCP on CAN from keyword tokens given in any order. Absent keywords
 * leave the defaults in place: MaxDLC is 8, and every other property is zero, false or NotSet.
 * Each keyword found overwrites its property, so a repeated keyword leaves the last value.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// CAN FD settings of XCP on CAN; all values are optional keywords.
    /// </summary>
    public sealed class A2LXCP_CAN_FD : A2LXCP_NODE
    {
        internal A2LXCP_CAN_FD(int startLine) : base(startLine) { }

        /// <summary>
        /// The default of 8 applies when MAX_DLC is absent.
        /// </summary>
        [XmlAttribute, Category(CATEGORY_DATA), DefaultValue(typeof(ushort), "8")]
        public ushort MaxDLC { get; set; } = 8;

        [XmlAttribute, Category(CATEGORY_DATA)]
        public uint DataTransferBaudrate { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA), DefaultValue(typeof(byte), "0"),
            Description("Sample point receiver [% complete bit time].")]
        public byte SamplePoint { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA), DefaultValue(typeof(byte), "0")]
        public byte BTLCycles { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA), DefaultValue(typeof(byte), "0")]
        public byte SJW { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA), DefaultValue(XCP_SYNCEDGE.NotSet)]
        public XCP_SYNCEDGE SyncEdge { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA), DefaultValue(false)]
        public bool MaxDLCRequired { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA), DefaultValue(typeof(byte), "0")]
        public byte SecondarySamplePoint { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA), DefaultValue(false)]
        public bool TransceiverDelayCompensation { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int i = startIndex;
            // Each pass reads one token as a keyword and moves past it. Keywords that carry a
            // value then also take the next token. MAX_DLC_REQUIRED is a bare flag and consumes
            // nothing more. Tokens that match no case are stepped over one at a time.
            while (i < parameterList.Count)
                switch (parameterList[i++])
                {
                    case A2LC_MAX_DLC: MaxDLC = (ushort)parameterList[i++].parse2IntVal(); break;
                    case A2LC_CAN_FD_DATA_TRANSFER_BAUDRATE: DataTransferBaudrate = (uint)parameterList[i++].parse2IntVal(); break;
                    case A2LC_SAMPLE_POINT: SamplePoint = (byte)parameterList[i++].parse2IntVal(); break;
                    case A2LC_BTL_CYCLES: BTLCycles = (byte)parameterList[i++].parse2IntVal(); break;
                    case A2LC_SJW: SJW = (byte)parameterList[i++].parse2IntVal(); break;
                    // The SYNC_EDGE value is looked up by name in XCP_SYNCEDGE, so DUAL gives 2.
                    case A2LC_SYNC_EDGE: SyncEdge = parameterList[i++].parseEnum<XCP_SYNCEDGE>(parser, this); break;
                    case A2LC_MAX_DLC_REQUIRED: MaxDLCRequired = true; break;
                    case A2LC_SECONDARY_SAMPLE_POINT: SecondarySamplePoint = (byte)parameterList[i++].parse2IntVal(); break;
                    // Only the exact token ON gives true; any other value, such as OFF, leaves it
                    // false.
                    case A2LC_TRANSCEIVER_DELAY_COMPENSATION: TransceiverDelayCompensation = parameterList[i++] == "ON"; break;
                }
            return true;
        }
    }
}
