/*
 * Holds a KWP address mapping: a base address, the address it maps to, and a length, all read from
 * the parser's token list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using bravelia.Helpers;
using System.Xml.Serialization;

namespace bravelia.ASAP2.KWP
{
    public sealed class A2LKWP_ADDRESS_MAPPING : A2LKWP_NAMEDNODE
    {
        internal A2LKWP_ADDRESS_MAPPING(A2LNODE parent, int startLine, int endLine, A2LType subType)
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

        /// <summary>
        /// Reads exactly three tokens from startIndex in the order base, map, length, each parsed
        /// by parse2IntVal and cast to uint. It always returns true, and a list with too few tokens
        /// makes the indexer throw.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int p = startIndex;
            BaseAddress = (uint)parameterList[p++].parse2IntVal();
            MapAddress = (uint)parameterList[p++].parse2IntVal();
            Length = (uint)parameterList[p++].parse2IntVal();
            return true;
        }
    }
}
