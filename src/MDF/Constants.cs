namespace bravelia.MDF
{
    using bravelia.MDF.V3;

    /// <summary>
    /// Block ids, sizes and text formats of the version 3 layout and the zlib header of
    /// compressed version 4 data.
    /// </summary>
    internal static class Constants
    {
        internal const BLOCK_ID ID_CG = BLOCK_ID.CG;
        internal const BLOCK_ID ID_CN = BLOCK_ID.CN;
        internal const BLOCK_ID ID_SR = BLOCK_ID.SR;
        internal const BLOCK_ID ID_TR = BLOCK_ID.TR;

        internal const int cg_Size = 30;
        internal const int cn_Size = 228;
        internal const int sr_Size = 24;
        /// <summary>
        /// Without events; each event adds 24 bytes.
        /// </summary>
        internal const int tr_Size = 10;

        internal const int cn_len_name = 32;
        internal const int cn_len_desc = 128;
        internal const int SIZE_DBL_BITS = 64;

        internal const string cgName = "Channel group";
        internal const string TRName = "Trigger";

        internal const string DATEFORMAT = "dd:MM:yyyy";
        internal const string TIMEFORMAT = "HH:mm:ss";
        internal const string DATETIMEFORMAT = DATEFORMAT + " " + TIMEFORMAT;

        internal static readonly byte[] ZLIB_HEADER = { 0x78, 0x9C };
    }
}
