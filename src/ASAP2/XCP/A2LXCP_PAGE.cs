/*
 * Reads one page of a segment: page number and ECU, read and write access by position, then an
 * optional INIT_SEGMENT keyword.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// One page of an XCP segment: page number and the three access kinds, then INIT_SEGMENT.
    /// </summary>
    public sealed class A2LXCP_PAGE : A2LXCP_NODE
    {
        private const string A2LC_INIT_SEGMENT = "INIT_SEGMENT";

        internal A2LXCP_PAGE(int startLine) : base(startLine) { }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public byte PageNo { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public XCP_ECU_ACCESS ECUAccess { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public XCP_READ_ACCESS ReadAccess { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public XCP_WRITE_ACCESS WriteAccess { get; set; }

        /// <summary>
        /// The value 255 is kept when INIT_SEGMENT is absent.
        /// </summary>
        [XmlAttribute, Category(CATEGORY_DATA), DefaultValue(typeof(byte), "255")]
        public byte InitSegment { get; set; } = byte.MaxValue;

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int i = startIndex;
            PageNo = (byte)parameterList[i++].parse2IntVal();
            // Access tokens are matched by their full enum names, so ECU_ACCESS_DONT_CARE gives 3.
            // parseEnum receives the parser and this node.
            ECUAccess = parameterList[i++].parseEnum<XCP_ECU_ACCESS>(parser, this);
            ReadAccess = parameterList[i++].parseEnum<XCP_READ_ACCESS>(parser, this);
            WriteAccess = parameterList[i++].parseEnum<XCP_WRITE_ACCESS>(parser, this);
            // The loop stops one before the end so INIT_SEGMENT always has a value token. Other
            // tokens are skipped one at a time, and a repeated INIT_SEGMENT leaves the last value.
            while (i < parameterList.Count - 1)
                if (parameterList[i++] == A2LC_INIT_SEGMENT)
                    InitSegment = (byte)parameterList[i++].parse2IntVal();
            return true;
        }
    }
}
