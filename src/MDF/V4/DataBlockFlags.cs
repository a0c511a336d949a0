/*
 * Single flag bit 1; a value of 0 means EqualLength is clear.
 */
namespace bravelia.MDF.V4
{
    using System;

    [Flags]
    public enum DataBlockFlags
    {
        EqualLength = 1
    }

}
