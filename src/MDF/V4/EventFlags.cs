/*
 * Single bit 1; a value of zero means PostProcessing is clear.
 */
namespace bravelia.MDF.V4
{
    using System;

    [Flags]
    public enum EventFlags
    {
        PostProcessing = 1
    }

}
