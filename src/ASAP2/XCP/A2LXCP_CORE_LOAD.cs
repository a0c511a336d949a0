/*
 * Holds one core's load entry, read by position from a parsed A2L parameter list. The token at the
 * start index becomes the core number and the next token becomes the load value.
 */
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2.XCP
{
    public sealed class A2LXCP_CORE_LOAD : A2LXCP_NODE
    {
        internal A2LXCP_CORE_LOAD(int startLine) : base(startLine) { }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public uint CORE_NR { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public float CORE_LOAD { get; set; }

        /// <summary>
        /// Reads exactly two tokens from startIndex. If the list holds fewer, the indexer throws
        /// instead of returning false.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int j = startIndex;
            CORE_NR = (uint)parameterList[j++].parse2IntVal();
            CORE_LOAD = parameterList[j++].parse2SingleVal();
            return true;
        }
    }
}
