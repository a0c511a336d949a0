/*
 * Seven single-bit flags from 1 to 64 plus None as 0, so any mix can be ORed together.
 */
namespace bravelia.MDF.V4
{
    using System;

    [Flags]
    public enum CAFlags
    {
        None = 0,
        DynamicSize = 1,
        InputQuantity = 2,
        OutputQuantity = 4,
        ComparisonQuantity = 8,
        Axis = 16,
        FixedAxis = 32,
        InverseLayout = 64
    }

}
