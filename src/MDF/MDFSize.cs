namespace bravelia.MDF
{
    /// <summary>
    /// Size limits of the file formats.
    /// </summary>
    public static class MDFSize
    {
        /// <summary>
        /// Record sizes are stored as 16 bit in version 3.
        /// </summary>
        public const uint MaxRecordSizeV3 = 65535;
    }
}
