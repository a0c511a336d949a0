/*
 * Holds the queue-related CPU load values for an event: an ODT factor followed by an element load,
 * each read as a float.
 */
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2.XCP
{
    public sealed class A2LXCP_EVENT_CPU_LOAD_CONSUMPTION_QUEUE : A2LXCP_NODE
    {
        internal A2LXCP_EVENT_CPU_LOAD_CONSUMPTION_QUEUE(int startLine) : base(startLine) { }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public float ODT_FACTOR { get; set; }

        [XmlAttribute]
        [Category(CATEGORY_DATA)]
        public float ODT_ELEMENT_LOAD { get; set; }

        /// <summary>
        /// Consumes two tokens in that fixed order. Anything after them is ignored, and fewer than
        /// two tokens makes the indexer throw.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int j = startIndex;
            ODT_FACTOR = parameterList[j++].parse2SingleVal();
            ODT_ELEMENT_LOAD = parameterList[j++].parse2SingleVal();
            return true;
        }
    }
}
