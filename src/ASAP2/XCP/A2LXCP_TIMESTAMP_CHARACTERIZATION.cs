/*
 * Reads a clock's timestamp characterization from three positional tokens: tick count, resolution
 * and size.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// Timestamp ticks, resolution and size of a clock.
    /// </summary>
    public sealed class A2LXCP_TIMESTAMP_CHARACTERIZATION : A2LXCP_NODE
    {
        internal A2LXCP_TIMESTAMP_CHARACTERIZATION(int startLine) : base(startLine) { }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public uint Ticks { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public XCP_TIMESTAMP_RESOLUTION Resolution { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public XCP_TIMESTAMP_SIZE Size { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int i = startIndex;
            // The resolution and size tokens are read by stripping a fixed-length prefix, four
            // characters for the unit and five for the size, so the rest matches the enum names.
            // Unit names keep a leading underscore because C# names cannot start with a digit;
            // _1US then parses to code 3.
            Ticks = (uint)parameterList[i++].parse2IntVal();
            // UNIT_1NS gives _1NS, SIZE_DWORD gives DWORD
            Resolution = parameterList[i++][4..].parseEnum<XCP_TIMESTAMP_RESOLUTION>(parser, this);
            Size = parameterList[i++][5..].parseEnum<XCP_TIMESTAMP_SIZE>(parser, this);
            return true;
        }
    }
}
