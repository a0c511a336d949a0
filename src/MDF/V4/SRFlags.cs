/*
 * Single bit with value 1; zero means the bit is clear.
 */
namespace bravelia.MDF.V4
{
    using System;

    [Flags]
    public enum SRFlags
    {
        InvalidationBytes = 1
    }

}
