/*
 * Holds one XCP event channel read from a tokenised A2L parameter list. onInitFromParameter first
 * reads eight mandatory values by position. It then scans the remaining tokens for optional
 * keywords, some of which consume the following token as their value. Properties that are never
 * matched keep their initialisers or type defaults, and the DefaultValue attributes mirror those
 * defaults. Enum tokens go through parseEnum with the parser and this node.
 */
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2.XCP
{
    public sealed class A2LXCP_EVENT : A2LXCP_NODE
    {
        internal A2LXCP_EVENT(int startLine) : base(startLine) { }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public string NameLong { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public string NameShort { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public ushort Id { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public XCP_DAQ_LIST_TYPE DAQListType { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public byte MaxDAQList { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public byte TimeCycle { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public XCP_TIMESTAMP_RESOLUTION TimeUnit { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public byte Priority { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        [DefaultValue(XCP_ADDRESS_MODE.NotSet)]
        public XCP_ADDRESS_MODE Consistency { get; set; }

        /// <summary>
        /// 0xFFFF is both the initialiser and the DefaultValue, so an event without this keyword
        /// keeps 65535.
        /// </summary>
        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        [DefaultValue(typeof(ushort), "65535")]
        public ushort COMPLEMENTARY_BYPASS_EVENT_CHANNEL_NUMBER { get; set; } = 0xFFFF;

        [XmlAttribute]
        [Category(CATEGORY_DATA_XCPpLUS)]
        [DefaultValue(false)]
        public bool EVENT_COUNTER_PRESENT { get; set; }

        /// <summary>
        /// Like the bypass channel, 65535 is kept unless the RELATED_EVENT_CHANNEL_NUMBER keyword
        /// supplies a value.
        /// </summary>
        [XmlAttribute]
        [Category(CATEGORY_DATA_XCPpLUS)]
        [DefaultValue(typeof(ushort), "65535")]
        [Description("Requires IF_DATA defined as XCPplus")]
        public ushort RELATED_EVENT_CHANNEL_NUMBER { get; set; } = 0xFFFF;

        [XmlAttribute]
        [Category(CATEGORY_DATA_XCPpLUS)]
        [DefaultValue(false)]
        [Description("Requires IF_DATA defined as XCPplus")]
        public bool RELATED_EVENT_CHANNEL_NUMBER_FIXED { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA_XCPpLUS)]
        [DefaultValue(false)]
        [Description("Requires IF_DATA defined as XCPplus")]
        public bool DTO_CTR_DAQ_MODE_FIXED { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA_XCPpLUS)]
        [DefaultValue(DTO_CTR_DAQ_MODE.NotSet)]
        [Description("Requires IF_DATA defined as XCPplus")]
        public DTO_CTR_DAQ_MODE DTO_CTR_DAQ_MODE { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA_XCPpLUS)]
        [DefaultValue(false)]
        [Description("Requires IF_DATA defined as XCPplus")]
        public bool DTO_CTR_STIM_MODE_FIXED { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA_XCPpLUS)]
        [DefaultValue(DTO_CTR_STIM_MODE.NotSet)]
        [Description("Requires IF_DATA defined as XCPplus")]
        public DTO_CTR_STIM_MODE DTO_CTR_STIM_MODE { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA_XCPpLUS)]
        [DefaultValue(false)]
        [Description("Requires IF_DATA defined as XCPplus")]
        public bool STIM_DTO_CTR_COPY_PRESENT { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA_XCPpLUS)]
        [DefaultValue(0f)]
        [Description("Requires IF_DATA defined as XCPplus")]
        public float CPU_LOAD_MAX { get; set; }

        /// <summary>
        /// The mandatory block needs eight tokens from startIndex: long name, short name, id, list
        /// type, max DAQ lists, cycle, unit and priority. A shorter list makes the indexer throw.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int j = startIndex;
            // first mandatory parameters
            NameLong = parameterList[j++];
            NameShort = parameterList[j++];
            // The id is cast to ushort directly, with no Math.Min clamp like the byte fields below
            // have.
            Id = (ushort)parameterList[j++].parse2IntVal();

            DAQListType = parameterList[j++].parseEnum<XCP_DAQ_LIST_TYPE>(parser, this);
            // Each byte field is clamped before the cast, so a token of 300 stores 255 rather than
            // a wrapped value.
            MaxDAQList = (byte)System.Math.Min(parameterList[j++].parse2IntVal(), byte.MaxValue);
            TimeCycle = (byte)System.Math.Min(parameterList[j++].parse2IntVal(), byte.MaxValue);
            // The unit is clamped into byte range and then cast to the enum. A number with no
            // matching enum member is still stored as that raw value.
            TimeUnit = (XCP_TIMESTAMP_RESOLUTION)(byte)System.Math.Min(parameterList[j++].parse2IntVal(), byte.MaxValue);
            Priority = (byte)System.Math.Min(parameterList[j++].parse2IntVal(), byte.MaxValue);

            // Optional keywords may appear in any order. Each pass reads one keyword token and,
            // for keywords with an argument, one more token.
            while (j < parameterList.Count)
            {
                // Tokens that match no case are consumed and skipped. A stray value is therefore
                // ignored rather than reported.
                switch (parameterList[j++])
                {
                    case A2LC_COMPLEMENTARY_BYPASS_EVENT_CHANNEL_NUMBER:
                        // Channel numbers are clamped to 65535, so an oversized value collapses
                        // onto the default "not set" value.
                        COMPLEMENTARY_BYPASS_EVENT_CHANNEL_NUMBER = (ushort)System.Math.Min(parameterList[j++].parse2IntVal(), ushort.MaxValue);
                        break;
                    case A2LC_CONSISTENCY:
                        Consistency = parameterList[j++].parseEnum<XCP_ADDRESS_MODE>(parser, this);
                        break;
                    case A2LC_EVENT_COUNTER_PRESENT:
                        // Flag keywords carry no argument and only set their property to true.
                        // Repeating a flag has no further effect.
                        EVENT_COUNTER_PRESENT = true;
                        break;
                    case A2LC_RELATED_EVENT_CHANNEL_NUMBER:
                        RELATED_EVENT_CHANNEL_NUMBER = (ushort)System.Math.Min(parameterList[j++].parse2IntVal(), ushort.MaxValue);
                        break;
                    case A2LC_RELATED_EVENT_CHANNEL_NUMBER_FIXED:
                        RELATED_EVENT_CHANNEL_NUMBER_FIXED = true;
                        break;
                    case A2LC_DTO_CTR_DAQ_MODE:
                        DTO_CTR_DAQ_MODE = parameterList[j++].parseEnum<DTO_CTR_DAQ_MODE>(parser, this);
                        break;
                    case A2LC_DTO_CTR_DAQ_MODE_FIXED:
                        DTO_CTR_DAQ_MODE_FIXED = true;
                        break;
                    case A2LC_DTO_CTR_STIM_MODE:
                        DTO_CTR_STIM_MODE = parameterList[j++].parseEnum<DTO_CTR_STIM_MODE>(parser, this);
                        break;
                    case A2LC_DTO_CTR_STIM_MODE_FIXED:
                        DTO_CTR_STIM_MODE_FIXED = true;
                        break;
                    case A2LC_STIM_DTO_CTR_COPY_PRESENT:
                        STIM_DTO_CTR_COPY_PRESENT = true;
                        break;
                    // The maximum CPU load is read as a float, and a repeated keyword overwrites
                    // the earlier value.
                    case A2LC_CPU_LOAD_MAX:
                        CPU_LOAD_MAX = parameterList[j++].parse2SingleVal();
                        break;
                }
            }

            return true;
        }
    }
}
