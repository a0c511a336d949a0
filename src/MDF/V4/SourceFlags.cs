/*
 * Flags enum where None is 0 and SimulatedSource is bit 1.
 */
namespace bravelia.MDF.V4
{
    using System;

    [Flags]
    public enum SourceFlags
    {
        None = 0,
        SimulatedSource = 1
    }

}
