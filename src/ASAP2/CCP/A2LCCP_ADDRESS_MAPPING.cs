/*
 * Holds one address-mapping entry: a base address, a map address and a byte length, read by
 * position from the parameter list. Unlike the other CCP nodes, it is constructed with an explicit
 * parent, start line, end line and subtype.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.CCP
{
    /// <summary>
    /// Maps a window of Length bytes at BaseAddress onto MapAddress.
    /// </summary>
    public sealed class A2LCCP_ADDRESS_MAPPING : A2LCCP_NAMEDNODE
    {
        internal A2LCCP_ADDRESS_MAPPING(A2LNODE parent, int startLine, int endLine, A2LType subType)
            : base(parent, startLine, endLine, subType) { }

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        public uint BaseAddress { get; set; }

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        public uint MapAddress { get; set; }

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        public uint Length { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int p = startIndex;
            // The three values are taken strictly in this order with no keyword checks, so
            // swapping them in the input silently swaps the meaning of the properties.
            BaseAddress = (uint)parameterList[p++].parse2IntVal();
            MapAddress = (uint)parameterList[p++].parse2IntVal();
            Length = (uint)parameterList[p++].parse2IntVal();
            return true;
        }
    }
}
