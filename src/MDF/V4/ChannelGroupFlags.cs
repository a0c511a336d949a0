/*
 * Bits 1, 2 and 4; with no zero member, an empty set shows as 0.
 */
namespace bravelia.MDF.V4
{
    using System;

    [Flags]
    public enum ChannelGroupFlags
    {
        VLSD = 1,
        BusEvent = 2,
        PlainBusEvent = 4
    }

}
