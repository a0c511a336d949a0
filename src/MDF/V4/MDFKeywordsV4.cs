namespace bravelia.MDF.V4
{
    /// <summary>
    /// Block ids (written without the "##" prefix).
    /// </summary>
    internal static class MDFKeywordsV4
    {
        internal const string CG = "CG";
        internal const string DL = "DL";
        internal const string SI = "SI";
    }

    /// <summary>
    /// Fixed block sizes in bytes (version 4.1); the DL block grows by one link per data block.
    /// </summary>
    internal enum Length : uint
    {
        CGBlock = 104,
        DLBlock = 48,
        SIBlock = 56
    }

    /// <summary>
    /// Link counts of the CG and SI blocks, bytes per data link of the DL block.
    /// </summary>
    internal enum LinksLength
    {
        CGBlock = 6,
        DLBlock = 8,
        SIBlock = 3
    }
}
