/*
 * Each of the thirteen members after None is one bit from 0x01 to 0x1000, so flags combine by OR
 * and can be tested with a mask. For example, 0x18 sets both ValueRangeValid and LimitRangeValid.
 */
namespace bravelia.MDF.V4
{
    using System;

    [Flags]
    public enum ChannelFlags
    {
        None = 0,
        Invalid = 0x01,
        InvalBytesValid = 0x02,
        PrecisionValid = 0x04,
        ValueRangeValid = 0x08,
        LimitRangeValid = 0x10,
        ExtendedLimitRangeValid = 0x20,
        DiscreteValue = 0x40,
        Calibration = 0x80,
        Calculated = 0x100,
        Virtual = 0x200,
        BusEvent = 0x400,
        Montonous = 0x800,
        DefaultXAxis = 0x1000
    }

}
