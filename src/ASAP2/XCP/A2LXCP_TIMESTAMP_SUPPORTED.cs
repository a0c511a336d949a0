/*
 * Reads the timestamp settings from three positional tokens, the tick count, the size and the
 * resolution, followed by an optional fixed marker.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;
using bravelia.ASAP2.Helpers;

namespace bravelia.ASAP2.XCP;

public sealed class A2LXCP_TIMESTAMP_SUPPORTED
    : A2LXCP_NODE
{
    internal A2LXCP_TIMESTAMP_SUPPORTED(int startLine)
        : base(startLine)
    {
    }

    [XmlAttribute, Category("Data")]
    public ushort Ticks { get; set; }
    [XmlAttribute, Category("Data")]
    public XCP_TIMESTAMP_SIZE Size { get; set; }
    [XmlAttribute, Category("Data")]
    public XCP_TIMESTAMP_RESOLUTION Resolution { get; set; }
    [XmlAttribute, Category("Data"), DefaultValue(false),
        Description("Indicates if the timestamps are fixed.")]
    public bool IsFixed { get; set; }

    internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList,
        int startIndex)
    {
        int idx = startIndex;
        Ticks = (ushort)parameterList[idx++].parse2IntVal();
        string size = parameterList[idx++];
        // A size token starting with NO_ leaves Size at its default. Any other size token loses
        // its first five characters before parsing, so SIZE_WORD gives WORD.
        if (!size.StartsWith("NO_"))
            Size = size[5..].parseEnum<XCP_TIMESTAMP_SIZE>(parser, this);
        // The resolution token loses its first four characters, so UNIT_1NS gives 1NS.
        Resolution = parameterList[idx++][4..].parseEnum<XCP_TIMESTAMP_RESOLUTION>(parser, this);
        // IsFixed becomes true only when a fourth token equals A2LC_TIMESTAMP_FIXED. Any other
        // fourth token leaves it false, and later tokens are ignored.
        if (parameterList.Count > idx)
        {
            IsFixed = parameterList[idx++] == A2LC_TIMESTAMP_FIXED;
        }
        return true;
    }
}
