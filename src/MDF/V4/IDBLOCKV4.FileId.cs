/*
 * Fixed 8 character, space padded file id and format id texts for version 4.10 identification
 * blocks.
 */
namespace bravelia.MDF.V4
{
    public sealed partial class IDBLOCKV4
    {
        internal const string STR_MDF400_FILEID = "MDF     ";
        internal const string STR_MDF400_VERSION = "4.10    ";
    }
}
