/*
 * Reads one address mapping entry from three positional parameters and exposes the addresses and
 * length as properties shown in hex.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// Maps Length bytes at SrcAddress (A2L addresses) to DstAddress (ECU addresses).
    /// </summary>
    public sealed class A2LXCP_ADDRESS_MAPPING : A2LXCP_NODE
    {
        internal A2LXCP_ADDRESS_MAPPING(int startLine) : base(startLine) { }

        [XmlAttribute, Category(CATEGORY_DATA), TypeConverter(typeof(TCHexType))]
        public uint SrcAddress { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA), TypeConverter(typeof(TCHexType))]
        public uint DstAddress { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA), TypeConverter(typeof(TCHexType))]
        public uint Length { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            // Takes exactly three values from startIndex on, in the order source, destination,
            // length. Fewer entries than that make the list indexer throw, and any further entries
            // are ignored.
            int i = startIndex;
            SrcAddress = (uint)parameterList[i++].parse2IntVal();
            DstAddress = (uint)parameterList[i++].parse2IntVal();
            Length = (uint)parameterList[i++].parse2IntVal();
            return true;
        }
    }
}
