/*
 * Reads one memory access entry of an ECU state from four positional tokens: segment, page, then
 * read and write permission.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// Memory access of an ECU state: segment, page and whether reading and writing is allowed.
    /// </summary>
    public sealed class A2LXCP_ECU_STATES_MEMORY_ACCESS : A2LXCP_NODE
    {
        internal A2LXCP_ECU_STATES_MEMORY_ACCESS(int startLine) : base(startLine) { }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public byte SegmentNo { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public byte PageNo { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public bool ReadAllowed { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public bool WriteAllowed { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int i = startIndex;
            SegmentNo = (byte)parameterList[i++].parse2IntVal();
            PageNo = (byte)parameterList[i++].parse2IntVal();
            // Both permissions use the shared rule of A2LXCP_ECU_STATES_STATE: a token containing
            // _NOT_ gives false. Every other token counts as allowed, unexpected ones included.
            ReadAllowed = A2LXCP_ECU_STATES_STATE.isAllowed(parameterList[i++]);
            WriteAllowed = A2LXCP_ECU_STATES_STATE.isAllowed(parameterList[i++]);
            return true;
        }
    }
}
