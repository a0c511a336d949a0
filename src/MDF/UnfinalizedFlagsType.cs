/*
 * Bits combine freely. Bits 8 and 16 have no member, so ToString shows a number for them.
 */
namespace bravelia.MDF
{
    using System;

    [Flags]
    public enum UnfinalizedFlagsType
    {
        None = 0,
        UpdateCGBlockRequired = 1,
        UpdateSRBlockRequired = 2,
        InvalLengthLastDT = 4,
        InvalVLSDCGBlockSDLength = 32,
    }
}
