/*
 * Holds an event's DAQ packed mode settings. Four mandatory values are read by position: group
 * mode, STS mode, pack mode and sample count. Any number of ALT_SAMPLE_COUNT keyword/value pairs
 * may follow.
 */
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;

namespace bravelia.ASAP2.XCP
{
    public sealed class A2LXCP_EVENT_DAQ_PACKED_MODE : A2LXCP_NODE
    {
        internal A2LXCP_EVENT_DAQ_PACKED_MODE(int startLine) : base(startLine) { }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public XCP_GROUP_MODE GroupMode { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public XCP_STS_MODE STSMode { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public XCP_PACK_MODE PackMode { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public ushort SampleCount { get; set; }

        [Category(CATEGORY_DATA)]
        public List<ushort> AltSampleCounts { get; set; } = [];

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int j = startIndex;
            GroupMode = parameterList[j++].parseEnum<XCP_GROUP_MODE>(parser, this);
            // The first four characters of this token are cut off before the enum parse. A token
            // shorter than four characters makes the range expression throw.
            STSMode = parameterList[j++][4..].parseEnum<XCP_STS_MODE>(parser, this);
            PackMode = parameterList[j++].parseEnum<XCP_PACK_MODE>(parser, this);
            SampleCount = (ushort)parameterList[j++].parse2IntVal();

            // Tokens other than the ALT_SAMPLE_COUNT keyword are skipped. Each match consumes the
            // next token, and duplicate counts are all kept in order.
            while (j < parameterList.Count)
            {
                if (parameterList[j++] == A2LC_ALT_SAMPLE_COUNT)
                {
                    AltSampleCounts.Add((ushort)parameterList[j++].parse2IntVal());
                }
            }
            return true;
        }
    }
}
