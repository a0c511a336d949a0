/*
 * Reads an event number and every FIXED identifier that follows it into a list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// Fixed CAN identifiers used by one event.
    /// </summary>
    public sealed class A2LXCP_EVENT_CAN_ID_LIST : A2LXCP_NODE
    {
        internal A2LXCP_EVENT_CAN_ID_LIST(int startLine) : base(startLine) { }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public ushort EventNo { get; set; }

        [Category(CATEGORY_DATA)]
        public List<uint> FixedIds { get; set; } = [];

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int i = startIndex;
            EventNo = (ushort)parameterList[i++].parse2IntVal();
            // The loop stops one before the end so FIXED always has a value token. Identifiers are
            // appended in file order, duplicates are kept, and other tokens are skipped.
            while (i < parameterList.Count - 1)
                if (parameterList[i++] == A2LC_FIXED)
                    FixedIds.Add((uint)parameterList[i++].parse2IntVal());
            return true;
        }
    }
}
