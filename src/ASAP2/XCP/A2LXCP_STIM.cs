/*
 * Reads the STIM settings: an ODT entry size token and a maximum entry size at fixed positions,
 * then optional keywords for bitwise stimulation and minimum separation time. Keywords that are
 * absent leave BitSTIMSupported false and MinSTSTIM zero. The default MaxODTEntrySize of 255 is
 * always replaced by the positional value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;
using bravelia.ASAP2.Helpers;

namespace bravelia.ASAP2.XCP;

public sealed class A2LXCP_STIM
    : A2LXCP_NODE
{
    internal A2LXCP_STIM(int startLine)
        : base(startLine)
    {
    }

    [XmlAttribute, Category("Data")]
    public XCP_ODT_ENTRY_SIZE ODTEntrySize { get; set; }
    [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType)),
        DefaultValue((byte)0xFF)]
    public byte MaxODTEntrySize { get; set; } = 0xFF;
    [XmlAttribute, Category("Data.XCPpLus"), DefaultValue(false),
        Description("bitwise stimulation supported.")]
    public bool BitSTIMSupported { get; set; }
    [XmlAttribute, Category("Data.XCPpLus"), DefaultValue((byte)0),
        Description("Separation time between DTOs time in units of 100 microseconds.")]
    public byte MinSTSTIM { get; set; }

    internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList,
        int startIndex)
    {
        int idx = startIndex;
        // Only the text after the last underscore is parsed, so a token ending in _WORD yields
        // WORD. A token without '_' is parsed whole.
        int count = parameterList[idx].LastIndexOf('_');
        ODTEntrySize = parameterList[idx++][(count + 1)..].parseEnum<XCP_ODT_ENTRY_SIZE>(parser, this);
        MaxODTEntrySize = (byte)Math.Min(parameterList[idx++].parse2IntVal(), byte.MaxValue);

        // Unrecognised tokens are skipped. A2LC_MIN_ST_STIM also consumes the next token, and that
        // value is capped at 255.
        while (idx < parameterList.Count)
        {
            switch (parameterList[idx++])
            {
                case A2LC_BIT_STIM_SUPPORTED:
                    BitSTIMSupported = true;
                    break;
                case A2LC_MIN_ST_STIM:
                    MinSTSTIM = (byte)Math.Min(parameterList[idx++].parse2IntVal(), byte.MaxValue);
                    break;
            }
        }
        return true;
    }
}
