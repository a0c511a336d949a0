/*
 * Reads six DAQ memory-consumption values of an XCPplus description from fixed positions: the
 * memory limit, the DAQ size, the ODT size, the ODT entry size, the DAQ buffer element size and
 * the STIM buffer element size. There are no optional keywords, and tokens after the sixth are
 * ignored. Values that are not parsed keep their default of zero.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP;

public sealed class A2LXCP_DAQ_MEMORY_CONSUMPTION
    : A2LXCP_NODE
{
    internal A2LXCP_DAQ_MEMORY_CONSUMPTION(int startLine)
        : base(startLine)
    {
    }

    [XmlAttribute, Category("Data.XCPpLus"), Description("Requires IF_DATA defined as XCPplus"),
        DefaultValue(typeof(uint), "0")]
    public uint DAQMemoryLimit { get; set; }
    [XmlAttribute, Category("Data.XCPpLus"), Description("Requires IF_DATA defined as XCPplus"),
        DefaultValue(typeof(ushort), "0")]
    public ushort DAQSize { get; set; }
    [XmlAttribute, Category("Data.XCPpLus"), Description("Requires IF_DATA defined as XCPplus"),
        DefaultValue(typeof(ushort), "0")]
    public ushort ODTSize { get; set; }
    [XmlAttribute, Category("Data.XCPpLus"), Description("Requires IF_DATA defined as XCPplus"),
        DefaultValue(typeof(ushort), "0")]
    public ushort ODTEntrySize { get; set; }
    [XmlAttribute, Category("Data.XCPpLus"), Description("Requires IF_DATA defined as XCPplus"),
        DefaultValue(typeof(ushort), "0")]
    public ushort ODTDAQBufferElementSize { get; set; }
    [XmlAttribute, Category("Data.XCPpLus"), Description("Requires IF_DATA defined as XCPplus"),
        DefaultValue(typeof(ushort), "0")]
    public ushort ODTSTIMBufferElementSize { get; set; }

    internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList,
        int startIndex)
    {
        // Fewer than six tokens from startIndex make the list indexer throw, so the method never
        // returns false.
        int idx = startIndex;
        DAQMemoryLimit = (uint)Math.Min(parameterList[idx++].parse2IntVal(), uint.MaxValue);
        // Each size is capped at 65535 before narrowing, so 70000 is stored as 65535 rather than
        // wrapping to 4464.
        DAQSize = (ushort)Math.Min(parameterList[idx++].parse2IntVal(), ushort.MaxValue);
        ODTSize = (ushort)Math.Min(parameterList[idx++].parse2IntVal(), ushort.MaxValue);
        ODTEntrySize = (ushort)Math.Min(parameterList[idx++].parse2IntVal(), ushort.MaxValue);
        ODTDAQBufferElementSize = (ushort)Math.Min(parameterList[idx++].parse2IntVal(), ushort.MaxValue);
        ODTSTIMBufferElementSize = (ushort)Math.Min(parameterList[idx++].parse2IntVal(), ushort.MaxValue);
        return true;
    }
}
