using System.Collections.Generic;
using bravelia.ASAP2.CCP;
using bravelia.ASAP2.KWP;

namespace bravelia.ASAP2
{
    /// <summary>
    /// Interface specific data; the name (first token) tells the protocol (XCP, XCPplus,
    /// ASAP1B_CCP, ASAP1B_KWP2000, ...). Nested blocks are its children; the blobs written without
    /// /begin (KWP KP_BLOB, DP_BLOB, ADDRESS_MAPPING and CCP ADDRESS_MAPPING) are built here from
    /// the own tokens.
    /// </summary>
    public sealed class A2LIF_DATA : A2LNAMEDNODE
    {
        private const string A2LC_KP_BLOB = "KP_BLOB";
        private const string A2LC_DP_BLOB = "DP_BLOB";
        private const string A2LC_ADDRESS_MAPPING = "ADDRESS_MAPPING";

        internal A2LIF_DATA(int startLine) : base(startLine) { }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            Name = parameterList[startIndex];
            bool isKWP = Name == A2LC_ASAP1B_KWP2000;
            if (!isKWP && Name != A2LC_ASAP1B_CCP)
                return true;

            for (int i = startIndex + 1; i < parameterList.Count; i++)
            {
                A2LNODE node = null;
                switch (parameterList[i])
                {
                    case A2LC_KP_BLOB:
                        if (isKWP) node = new A2LKWP_KP_BLOB(this, StartLine, StartLine, A2LType.KP_BLOB);
                        break;
                    case A2LC_DP_BLOB:
                        if (isKWP) node = new A2LKWP_DP_BLOB(this, StartLine, StartLine, A2LType.DP_BLOB);
                        break;
                    case A2LC_ADDRESS_MAPPING:
                        node = isKWP
                            ? new A2LKWP_ADDRESS_MAPPING(this, StartLine, StartLine, A2LType.ADDRESS_MAPPING)
                            : new A2LCCP_ADDRESS_MAPPING(this, StartLine, StartLine, A2LType.ADDRESS_MAPPING);
                        break;
                }
                if (node == null)
                    continue;
                node.onInitFromParameter(parser, ref parameterList, i + 1);
                addChild(node, false);
            }
            return true;
        }
    }
}
