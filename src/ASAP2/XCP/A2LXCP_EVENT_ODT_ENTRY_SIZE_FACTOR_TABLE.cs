/*
 * Holds one row of an ODT entry size factor table, pairing an entry size (unsigned integer) with
 * its float factor, read in that order.
 */
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;

namespace bravelia.ASAP2.XCP
{
    public sealed class A2LXCP_EVENT_ODT_ENTRY_SIZE_FACTOR_TABLE : A2LXCP_NODE
    {
        internal A2LXCP_EVENT_ODT_ENTRY_SIZE_FACTOR_TABLE(int startLine) : base(startLine) { }

        [Category(CATEGORY_DATA)]
        public uint SIZE { get; set; }

        [Category(CATEGORY_DATA)]
        public float SIZE_FACTOR { get; set; }

        /// <summary>
        /// Reads two tokens from startIndex. The size is cast to uint without clamping.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int j = startIndex;
            SIZE = (uint)parameterList[j++].parse2IntVal();
            SIZE_FACTOR = parameterList[j++].parse2SingleVal();
            return true;
        }
    }
}
