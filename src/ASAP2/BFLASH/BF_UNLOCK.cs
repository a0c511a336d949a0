/*
 * Represents an unlock step that carries no values: fillData ignores its tokens and reports
 * success, and writeData writes only a line break before the base output.
 */
#pragma warning disable 1591

using System.Collections.Generic;
using System.IO;

namespace bravelia.ASAP2.BFLASH {
    public sealed class BF_UNLOCK : A2LNODE
    {
        public BF_UNLOCK() {
            Type = A2LType.BF_UNLOCK;
        }

        internal BF_UNLOCK(int value) : base(value) {
        }

        internal override bool fillData(A2LParser a2lParser, ref List<string> currentNodes, int beginPos) {
            return true;
        }

        internal override void writeData(StreamWriter sw, int tabs, int width, HashSet<string> refs) {
            sw.WriteLine();
            base.writeData(sw, tabs, width, refs);
        }
    }
}
