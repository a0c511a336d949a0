/*
 * Reads two positional counts from the token list at startIndex, ODT_DAQ first and ODT_STIM
 * second. Each is capped at 255 before narrowing to a byte, so 300 is stored as 255.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP;

public sealed class A2LXCP_BUFFER_RESERVE
    : A2LXCP_NODE
{
    internal A2LXCP_BUFFER_RESERVE(int startLine)
        : base(startLine)
    {
    }

    [XmlAttribute, Category("Data")]
    public byte ODT_DAQ { get; set; }
    [XmlAttribute, Category("Data")]
    public byte ODT_STIM { get; set; }

    internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList,
        int startIndex)
    {
        int idx = startIndex;
        // A missing second token makes the list indexer throw, so the method never returns false.
        ODT_DAQ = (byte)Math.Min(parameterList[idx++].parse2IntVal(), byte.MaxValue);
        ODT_STIM = (byte)Math.Min(parameterList[idx++].parse2IntVal(), byte.MaxValue);

        return true;
    }
}
