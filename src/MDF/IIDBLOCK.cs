/*
 * Identification block view: file ID, version, unfinalized and custom flags, and MDF type.
 */
namespace bravelia.MDF
{
    public interface IIDBLOCK : IMDFBlock
    {
        string FileID { get; }
        ushort Version { get; }
        UnfinalizedFlagsType UnfinalizedFlags { get; }
        CustomFlagsType CustomFlags { get; }
        MDFType Type { get; }
    }

}
