/*
 * Holds a KWP DP_BLOB address and length, filled from two parser tokens.
 */
using System.Collections.Generic;
using System.ComponentModel;
using bravelia.Helpers;
using System.Xml.Serialization;

namespace bravelia.ASAP2.KWP
{
    public sealed class A2LKWP_DP_BLOB : A2LKWP_NAMEDNODE
    {
        internal A2LKWP_DP_BLOB(A2LNODE parent, int startLine, int endLine, A2LType subType)
            : base(parent, startLine, endLine, subType) { }

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        public uint Address { get; set; }

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        public uint Length { get; set; }

        /// <summary>
        /// Consumes two tokens from startIndex, address then length, casting each parsed value to
        /// uint. It always returns true, and a list that is too short makes the indexer throw.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int p = startIndex;
            Address = (uint)parameterList[p++].parse2IntVal();
            Length = (uint)parameterList[p++].parse2IntVal();
            return true;
        }
    }
}
