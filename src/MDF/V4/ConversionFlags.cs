/*
 * Bits 1, 2 and 4 combine freely; zero has no named member.
 */
namespace bravelia.MDF.V4
{
    using System;

    [Flags]
    public enum ConversionFlags
    {
        PrecisionValid = 1,
        LimitRangeValid = 2,
        StatusString = 4
    }
}
