/*
 * Holds three CPU load factors for an event, parsed in fixed order from three consecutive float
 * tokens: DAQ factor, ODT factor and ODT entry factor.
 */
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2.XCP
{
    public sealed class A2LXCP_EVENT_CPU_LOAD_CONSUMPTION : A2LXCP_NODE
    {
        internal A2LXCP_EVENT_CPU_LOAD_CONSUMPTION(int startLine) : base(startLine) { }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public float DAQ_FACTOR { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public float ODT_FACTOR { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public float ODT_ENTRY_FACTOR { get; set; }

        /// <summary>
        /// Reads exactly three tokens from startIndex with parse2SingleVal. Trailing tokens are
        /// ignored, and a missing token makes the indexer throw.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int j = startIndex;
            DAQ_FACTOR = parameterList[j++].parse2SingleVal();
            ODT_FACTOR = parameterList[j++].parse2SingleVal();
            ODT_ENTRY_FACTOR = parameterList[j++].parse2SingleVal();
            return true;
        }
    }
}
