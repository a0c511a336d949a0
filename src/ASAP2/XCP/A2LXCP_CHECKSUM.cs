/*
 * Reads checksum settings from a token list of keywords that are recognised by their first three
 * characters. The checksum type is carried inside its own keyword token. The block size, external
 * function name and MTA alignment keywords each take their value from the token that follows.
 * Settings that are not mentioned keep their defaults, such as a block size of 0xFFFFFFFF.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;
using bravelia.ASAP2.Helpers;

namespace bravelia.ASAP2.XCP;

public sealed class A2LXCP_CHECKSUM
    : A2LXCP_NODE
{
    internal A2LXCP_CHECKSUM(int startLine)
        : base(startLine)
    {
    }

    [XmlAttribute, Category("Data"),
        Description("The checksum computation method defined to compute checksums.")]
    public ChecksumType CheckSum { get; set; }
    [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType)),
        DefaultValue(typeof(uint), "0xFFFFFFFF"),
        Description("Maximum block size for checksum calculation (optional).")]
    public uint MaxBlockSize { get; set; } = uint.MaxValue;
    [XmlAttribute, Category("Data"),
        Description("Name of the Checksum function including file extension without path (optional).")]
    public string ExternalFunction { get; set; } = null!;
    [XmlAttribute, Category("Data.XCPpLus"), DefaultValue(typeof(ushort), "0"),
        Description("Required alignment of MTA and block size.")]
    public ushort MTABlockSizeAlign { get; set; }

    internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList,
        int startIndex)
    {
        int idx = startIndex;
        while (idx < parameterList.Count)
        {
            // A token shorter than three characters makes the range slice throw. Tokens that match
            // no case are passed over. Keywords that carry a value also consume the next token.
            switch (parameterList[idx++][0..3])
            {
                case A2LC_XCP:
                    // idx has already moved on, so idx - 1 is the matched token. Its first four
                    // characters are dropped and the rest is parsed as the checksum type.
                    CheckSum = parameterList[idx - 1][4..].parseEnum<ChecksumType>(parser, this);
                    break;
                case "MAX":
                    MaxBlockSize = Math.Min((uint)parameterList[idx++].parse2IntVal(), uint.MaxValue);
                    break;
                case "DLL":
                // Both prefixes set the same property, so whichever appears later in the list
                // wins.
                case "EXT":
                    ExternalFunction = parameterList[idx++];
                    break;
                case "MTA":
                    MTABlockSizeAlign = Math.Min((ushort)parameterList[idx++].parse2IntVal(), ushort.MaxValue);
                    break;
            }
        }

        return true;
    }
}
