/*
 * Holds the DAQ settings of an XCP interface description and pairs DAQ lists with the events they
 * serve. onInitFromParameter fills the settings from a token list: ten positional values first,
 * then optional keywords in any order. After loading, the IBuildAfterLoad hook runs
 * buildDAQAndEvtDict. That method walks the direct A2LXCP_DAQ_LIST and A2LXCP_EVENT children and
 * fills DAQAndEvtMap keyed by DAQ list number, so it depends on those children already being
 * attached. The copy constructor builds a new node under the source's parent and shares the
 * source's map.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using bravelia.Helpers;
using bravelia.ASAP2.Helpers;

namespace bravelia.ASAP2.XCP;

public sealed class A2LXCP_DAQ
    : A2LXCP_NODE, IBuildAfterLoad
{
    internal A2LXCP_DAQ(int startLine)
        : base(startLine)
    {
    }

    internal A2LXCP_DAQ(A2LXCP_DAQ common, A2LXCP_DAQ src)
        : base(src, src.Parent)
    {
        Mode = src.Mode;
        MaxDAQ = src.MaxDAQ;
        MaxEvtChn = src.MaxEvtChn;
        MinDAQ = src.MinDAQ;
        OptType = src.OptType;
        AdrExt = src.AdrExt;
        IDField = src.IDField;
        ODTEntrySize = src.ODTEntrySize;
        MaxODTEntrySize = src.MaxODTEntrySize;
        OverloadInd = src.OverloadInd;
        DAQAlternatingSupported = src.DAQAlternatingSupported;
        PrescalerSupported = src.PrescalerSupported;
        ResumeSupported = src.ResumeSupported;
        StoreDAQSupported = src.StoreDAQSupported;
        DtoCtrFieldSupported = src.DtoCtrFieldSupported;
        PIDOffSupported = src.PIDOffSupported;

        MaxDAQTotal = src.MaxDAQTotal;
        MaxODTTotal = src.MaxODTTotal;
        MaxODTDAQTotal = src.MaxODTDAQTotal;
        MaxODTSTIMTotal = src.MaxODTSTIMTotal;
        MaxODTEntriesDAQTotal = src.MaxODTEntriesDAQTotal;
        MaxODTEntriesSTIMTotal = src.MaxODTEntriesSTIMTotal;
        CpuLoadMaxTotal = src.CpuLoadMaxTotal;
        CoreLoadMaxTotal = src.CoreLoadMaxTotal;

        Childs = src.Childs;
        // The map is assigned by reference, so this copy and src use one dictionary, and a rebuild
        // through either is visible through both.
        DAQAndEvtMap = src.DAQAndEvtMap;
    }

    [XmlAttribute, Category("Data"),
        Description("Indicates whether the DAQ lists that are not PREDEFINED shall be configured statically or dynamically.")]
    public XCP_DAQ_MODE Mode { get; set; }
    [XmlAttribute, Category("Data"),
        Description("The maximum number of DAQ Lists (static and configurable ones.")]
    public ushort MaxDAQ { get; set; }
    [XmlAttribute, Category("Data"),
        Description("The maximum number of available event channels.")]
    public ushort MaxEvtChn { get; set; }
    [XmlAttribute, Category("Data"),
        Description("The first configurable DAQ List number.")]
    public byte MinDAQ { get; set; }
    [XmlAttribute, Category("Data"), TypeConverter(typeof(EnumConverter))]
    public XCP_OPTIMISATION_TYPE OptType { get; set; }
    [XmlAttribute, Category("Data"), TypeConverter(typeof(EnumConverter))]
    public XCP_ADDRESS_EXT AdrExt { get; set; }
    [XmlAttribute, Category("Data"), TypeConverter(typeof(EnumConverter))]
    public XCP_ID_FIELD_TYPE IDField { get; set; }
    [XmlAttribute, Category("Data"), TypeConverter(typeof(EnumConverter)),
        DefaultValue(XCP_ODT_ENTRY_SIZE.BYTE)]
    public XCP_ODT_ENTRY_SIZE ODTEntrySize { get; set; } = XCP_ODT_ENTRY_SIZE.BYTE;
    [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType)),
        Description("The maxmimum size in bytes of a single ODT entry.")]
    public byte MaxODTEntrySize { get; set; }
    [XmlAttribute, Category("Data"), TypeConverter(typeof(EnumConverter)),
        DefaultValue(XCP_OVERLOAD_IND.NotSet)]
    public XCP_OVERLOAD_IND OverloadInd { get; set; }
    [XmlAttribute, Category("Data"), DefaultValue(typeof(ushort), "65535"),
        Description("Display Event Channel Number.")]
    public ushort DAQAlternatingSupported { get; set; } = ushort.MaxValue;
    [XmlAttribute, Category("Data"), DefaultValue(false)]
    public bool PrescalerSupported { get; set; }
    [XmlAttribute, Category("Data"), DefaultValue(false)]
    public bool ResumeSupported { get; set; }
    [XmlAttribute, Category("Data"), DefaultValue(false)]
    public bool StoreDAQSupported { get; set; }
    [XmlAttribute, Category("Data"), DefaultValue(false)]
    public bool DtoCtrFieldSupported { get; set; }
    [XmlAttribute, Category("Data"), DefaultValue(false)]
    public bool PIDOffSupported { get; set; }

    [XmlAttribute, Category("Data.XCPpLus"), Description("Requires IF_DATA defined as XCPplus"),
        DefaultValue(typeof(ushort), "65535")]
    public ushort MaxDAQTotal { get; set; } = ushort.MaxValue;
    [XmlAttribute, Category("Data.XCPpLus"), Description("Requires IF_DATA defined as XCPplus"),
        DefaultValue(typeof(ushort), "65535")]
    public ushort MaxODTTotal { get; set; } = ushort.MaxValue;
    [XmlAttribute, Category("Data.XCPpLus"), Description("Requires IF_DATA defined as XCPplus"),
        DefaultValue(typeof(ushort), "65535")]
    public ushort MaxODTDAQTotal { get; set; } = ushort.MaxValue;
    [XmlAttribute, Category("Data.XCPpLus"), Description("Requires IF_DATA defined as XCPplus"),
        DefaultValue(typeof(ushort), "65535")]
    public ushort MaxODTSTIMTotal { get; set; } = ushort.MaxValue;
    [XmlAttribute, Category("Data.XCPpLus"), Description("Requires IF_DATA defined as XCPplus"),
        DefaultValue(typeof(ushort), "65535")]
    public ushort MaxODTEntriesTotal { get; set; } = ushort.MaxValue;
    [XmlAttribute, Category("Data.XCPpLus"), Description("Requires IF_DATA defined as XCPplus"),
        DefaultValue(typeof(ushort), "65535")]
    public ushort MaxODTEntriesDAQTotal { get; set; } = ushort.MaxValue;
    [XmlAttribute, Category("Data.XCPpLus"), Description("Requires IF_DATA defined as XCPplus"),
        DefaultValue(typeof(ushort), "65535")]
    public ushort MaxODTEntriesSTIMTotal { get; set; } = ushort.MaxValue;
    [XmlAttribute, Category("Data.XCPpLus"), Description("Requires IF_DATA defined as XCPplus"),
        DefaultValue(0.0f)]
    public float CpuLoadMaxTotal { get; set; }
    [XmlAttribute, Category("Data.XCPpLus"), Description("Requires IF_DATA defined as XCPplus"),
        DefaultValue(0.0f)]
    public float CoreLoadMaxTotal { get; set; }

    /// <summary>
    /// Filled only by buildDAQAndEvtDict and kept out of XML and the property grid.
    /// SortedDictionary keeps keys ascending, so enumeration runs in DAQ number order.
    /// </summary>
    [XmlIgnore, Browsable(false)]
    public SortedDictionary<ushort, DAQAndEvt> DAQAndEvtMap { get; private set; } = [];

    internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList,
        int startIndex)
    {
        int idx = startIndex;
        // The first ten values are positional and must appear in this order; a shorter list
        // throws rather than returning false.
        Mode = parameterList[idx++].parseEnum<XCP_DAQ_MODE>(parser, this);
        // Values are capped at the target type's maximum before the narrowing cast, so 70000
        // becomes 65535 for MaxDAQ and 300 becomes 255 for MinDAQ.
        MaxDAQ = (ushort)Math.Min(parameterList[idx++].parse2IntVal(), ushort.MaxValue);
        MaxEvtChn = (ushort)Math.Min(parameterList[idx++].parse2IntVal(), ushort.MaxValue);
        MinDAQ = (byte)Math.Min(parameterList[idx++].parse2IntVal(), byte.MaxValue);
        // count ends just past the second underscore. For OPTIMISATION_TYPE_DEFAULT the first '_'
        // is at 12, so count is 13. The remainder TYPE_DEFAULT has '_' at 4, so count becomes 18
        // and DEFAULT is parsed. With no underscore, both IndexOf calls give -1, count stays 0 and
        // the whole token is used.
        int count = parameterList[idx].IndexOf('_') + 1;
        count += parameterList[idx].Substring(count).IndexOf('_') + 1;
        OptType = parameterList[idx++][count..].parseEnum<XCP_OPTIMISATION_TYPE>(parser, this);
        // These tokens keep only the text after their last underscore, so ADDRESS_EXTENSION_BYTE
        // gives BYTE. Without any '_', LastIndexOf returns -1, the slice starts at 0 and the whole
        // token is parsed.
        count = parameterList[idx].LastIndexOf('_');
        AdrExt = parameterList[idx++][(count + 1)..].parseEnum<XCP_ADDRESS_EXT>(parser, this);
        count = parameterList[idx].LastIndexOf('_');
        IDField = parameterList[idx++][(count + 1)..].parseEnum<XCP_ID_FIELD_TYPE>(parser, this);
        count = parameterList[idx].LastIndexOf('_');
        ODTEntrySize = parameterList[idx++][(count + 1)..].parseEnum<XCP_ODT_ENTRY_SIZE>(parser, this);
        MaxODTEntrySize = (byte)Math.Min(parameterList[idx++].parse2IntVal(), byte.MaxValue);
        count = parameterList[idx].LastIndexOf('_');
        OverloadInd = parameterList[idx++][(count + 1)..].parseEnum<XCP_OVERLOAD_IND>(parser, this);
        // Flag keywords set their property to true, and valued keywords also consume the following
        // token. Unrecognised tokens are passed over one at a time. A repeated keyword overwrites
        // the earlier value.
        while (idx < parameterList.Count)
        {
            switch (parameterList[idx++])
            {
                case A2LC_DAQ_ALTERNATING_SUPPORTED:
                    DAQAlternatingSupported = (ushort)parameterList[idx++].parse2IntVal();
                    break;
                case A2LC_PRESCALER_SUPPORTED:
                    PrescalerSupported = true;
                    break;
                case A2LC_RESUME_SUPPORTED:
                    ResumeSupported = true;
                    break;
                case A2LC_STORE_DAQ_SUPPORTED:
                    StoreDAQSupported = true;
                    break;
                case A2LC_DTO_CTR_FIELD_SUPPORTED:
                    DtoCtrFieldSupported = true;
                    break;
                case A2LC_PID_OFF_SUPPORTED:
                    PIDOffSupported = true;
                    break;
                case A2LC_MAX_DAQ_TOTAL:
                    MaxDAQTotal = (ushort)Math.Min(parameterList[idx++].parse2IntVal(), ushort.MaxValue);
                    break;
                case A2LC_MAX_ODT_TOTAL:
                    MaxODTTotal = (ushort)Math.Min(parameterList[idx++].parse2IntVal(), ushort.MaxValue);
                    break;
                case A2LC_MAX_ODT_DAQ_TOTAL:
                    MaxODTDAQTotal = (ushort)Math.Min(parameterList[idx++].parse2IntVal(), ushort.MaxValue);
                    break;
                case A2LC_MAX_ODT_STIM_TOTAL:
                    MaxODTSTIMTotal = (ushort)Math.Min(parameterList[idx++].parse2IntVal(), ushort.MaxValue);
                    break;
                case A2LC_MAX_ODT_ENTRIES_TOTAL:
                    MaxODTEntriesTotal = (ushort)Math.Min(parameterList[idx++].parse2IntVal(), ushort.MaxValue);
                    break;
                case A2LC_MAX_ODT_ENTRIES_DAQ_TOTAL:
                    MaxODTEntriesDAQTotal = (ushort)Math.Min(parameterList[idx++].parse2IntVal(), ushort.MaxValue);
                    break;
                case A2LC_MAX_ODT_ENTRIES_STIM_TOTAL:
                    MaxODTEntriesSTIMTotal = (ushort)Math.Min(parameterList[idx++].parse2IntVal(), ushort.MaxValue);
                    break;
                case A2LC_CPU_LOAD_MAX_TOTAL:
                    CpuLoadMaxTotal = parameterList[idx++].parse2SingleVal();
                    break;
                case A2LC_CORE_LOAD_MAX_TOTAL:
                    CoreLoadMaxTotal = parameterList[idx++].parse2SingleVal();
                    break;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the byte size of the identification field: 1 for ABSOLUTE, 2 for BYTE, 3 for WORD,
    /// 4 for ALIGNED, and 0 for any other value.
    /// </summary>
    public byte getIDFieldSize()
    {
        byte size = 0;

        switch (IDField)
        {
            case XCP_ID_FIELD_TYPE.ABSOLUTE:
                size = 1;
                break;
            case XCP_ID_FIELD_TYPE.BYTE:
                size = 2;
                break;
            case XCP_ID_FIELD_TYPE.WORD:
                size = 3;
                break;
            case XCP_ID_FIELD_TYPE.ALIGNED:
                size = 4;
                break;
        }
        return size;
    }

    /// <summary>
    /// Tests bit 0 of Mode's underlying value, so any mode whose numeric value is odd counts as
    /// dynamic.
    /// </summary>
    public bool isDAQDynamic() { return (((int)Mode & 1) > 0); }

    private void buildDAQAndEvtDict()
    {
        // The upper bound for new list numbers is 65535 in dynamic mode and MaxDAQ otherwise. The
        // creation step below also stops whenever Mode is not DYNAMIC.
        ushort maxDAQ = isDAQDynamic() ? ushort.MaxValue : MaxDAQ;

        var daqList = this.getNodeList<A2LXCP_DAQ_LIST>(recursive: false);
        // Lists whose EventFixed is 65535 are tied to no event. They form a pool that events draw
        // from when their tied lists fall short. A taken list is removed, so it serves at most one
        // event.
        var daqListFixed = daqList.Where(x => x.EventFixed == ushort.MaxValue).ToList();
        // New dynamic lists are numbered after the highest existing DAQNo: existing numbers 0, 1
        // and 3 give 4, and with no lists numbering starts at 0.
        ushort daqNo = (ushort)(daqList.Count > 0 ? daqList.Max(x => x.DAQNo) + 1 : 0); // daq list starts at 0

        // Only direct-child events of type DAQ or DAQ_STIM receive lists. Events are handled in
        // the order returned, so earlier events take pool lists and lower dynamic numbers first.
        foreach (var evt in this.getNodeList<A2LXCP_EVENT>(recursive: false).Where(x
            => x.DAQListType == XCP_DAQ_LIST_TYPE.DAQ || x.DAQListType == XCP_DAQ_LIST_TYPE.DAQ_STIM))
        {
            var selectedFixed = daqList.Where(x => x.EventFixed == evt.Id).ToList();
            int count = 0;
            // fixed first if they exist else dynamic
            foreach (var x in selectedFixed)
            {
                DAQAndEvtMap[x.DAQNo] = new DAQAndEvt(x, evt);
                // The limit is checked after the mapping, so one tied list is mapped even when
                // MaxDAQList is 0. Tied lists beyond MaxDAQList stay out of the map.
                if (++count >= evt.MaxDAQList)
                    break;
            }

            // Tops the event up to MaxDAQList, first from the pool by taking its last element each
            // time, then by creating dynamic lists.
            while (count < evt.MaxDAQList)
            {
                if (daqListFixed.Count > 0)
                {
                    var x = daqListFixed[^1];
                    daqListFixed.RemoveAt(daqListFixed.Count - 1);
                    DAQAndEvtMap[x.DAQNo] = new DAQAndEvt(x, evt);
                    ++count;
                    continue;
                }

                // Once the next number exceeds maxDAQ, or the mode is not DYNAMIC, the event keeps
                // fewer than MaxDAQList lists. In non-dynamic mode with an empty pool, for
                // example, it ends up with only its tied lists.
                if (daqNo > maxDAQ || Mode != XCP_DAQ_MODE.DYNAMIC)
                    break;
                // create a dynamic daq list
                var dynList = new A2LXCP_DAQ_LIST()
                {
                    Active = true,
                    DAQNo = daqNo++,
                    IsDynamic = true,
                    DAQListType = XCP_DAQ_LIST_TYPE.DAQ,
                    MaxODT = A2LXCP_DAQ_LIST.MAX_ODT_COUNT,
                    MaxODTEntries = 255
                };
                // The created list is not added to this node's children here, so a later build
                // does not count its number when computing daqNo.
                DAQAndEvtMap[dynList.DAQNo] = new DAQAndEvt(dynList, evt);
                ++count;
            }
        }
    }

    /// <summary>
    /// Reachable only through IBuildAfterLoad. The map is filled in place without being cleared
    /// first.
    /// </summary>
    void IBuildAfterLoad.execute(A2LParser parser) { buildDAQAndEvtDict(); }
}
