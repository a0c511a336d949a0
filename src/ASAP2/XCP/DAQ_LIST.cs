/*
 * Holds one XCP DAQ list. It is built from a DAQ number followed by optional keywords in any
 * order: list type, ODT limits, fixed event, first PID and packed mode support. After parsing,
 * IsDynamic records whether the list is bound to a fixed event. Active is a runtime flag excluded
 * from XML.
 */
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2.XCP
{

    public sealed class A2LXCP_DAQ_LIST : A2LXCP_NODE
    {
        /// <summary>
        /// Upper bound on ODTs per DAQ list, given to the dynamic DAQ lists.
        /// </summary>
        internal const byte MAX_ODT_COUNT = 0xfc; // 252

        /// <summary>
        /// Used when the list is created without a parse position, for example by XML
        /// deserialisation. It sets Type explicitly.
        /// </summary>
        public A2LXCP_DAQ_LIST() => Type = A2LType.DAQ_LIST;

        internal A2LXCP_DAQ_LIST(int startLine) : base(startLine) { }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public ushort DAQNo { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public XCP_DAQ_LIST_TYPE DAQListType { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public byte MaxODT { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public byte MaxODTEntries { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        [TypeConverter(typeof(TCHexType))]
        [Description("Always fixed to this A2LXCP_EVENT")]
        [DefaultValue(typeof(ushort), "0xFFFF")]
        public ushort EventFixed { get; set; } = 0xFFFF;

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        [DefaultValue(typeof(byte), "0")]
        public byte FirstPID { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        [DefaultValue(false)]
        public bool PackedModeSupported { get; set; }

        [Category(CATEGORY_DATA)]
        [XmlIgnore]
        [DefaultValue(true)]
        [Description("Used from the XCPMaster to mark as available for online measuring.")]
        public bool Active { get; set; } = true;

        [Browsable(false)]
        [XmlIgnore]
        internal bool IsDynamic { get; set; }

        /// <summary>
        /// Keyword arguments are read from the token right after the keyword. An unrecognised token
        /// is consumed and skipped.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int j = startIndex;
            DAQNo = (ushort)parameterList[j++].parse2IntVal();
            while (j < parameterList.Count)
            {
                switch (parameterList[j++])
                {
                    case A2LC_DAQ_LIST_TYPE:
                        DAQListType = parameterList[j++].parseEnum<XCP_DAQ_LIST_TYPE>(parser, this);
                        break;
                    case A2LC_MAX_ODT:
                        // ODT counts are clamped to 255 before the byte cast, so a value of 300
                        // stores 255.
                        MaxODT = (byte)System.Math.Min(parameterList[j++].parse2IntVal(), byte.MaxValue);
                        break;
                    case A2LC_MAX_ODT_ENTRIES:
                        MaxODTEntries = (byte)System.Math.Min(parameterList[j++].parse2IntVal(), byte.MaxValue);
                        break;
                    case A2LC_EVENT_FIXED:
                        // The fixed event number is cast to ushort without clamping, unlike the
                        // byte fields.
                        EventFixed = (ushort)parameterList[j++].parse2IntVal();
                        break;
                    case A2LC_FIRST_PID:
                        FirstPID = (byte)System.Math.Min(parameterList[j++].parse2IntVal(), byte.MaxValue);
                        break;
                    case A2LC_PACKED_MODE_SUPPORTED:
                        PackedModeSupported = true;
                        break;
                }
            }
            // A list counts as dynamic when EVENT_FIXED was absent or explicitly given as 0xFFFF.
            IsDynamic = EventFixed == 0xFFFF;
            return true;
        }
    }
}
