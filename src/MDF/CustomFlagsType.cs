namespace bravelia.MDF
{
    using System;

    /// <summary>
    /// Custom flags of the identification block; no bits are defined here.
    /// </summary>
    [Flags]
    public enum CustomFlagsType : ushort
    {
        None = 0
    }
}
