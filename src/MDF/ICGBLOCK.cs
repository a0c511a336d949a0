/*
 * Channel group view: its channels, record count and size, record ID, owning data group and sample
 * reduction blocks.
 */
namespace bravelia.MDF
{
    using System.Collections.Generic;

    public interface ICGBLOCK : IMDFComment
    {
        List<ICNBLOCK> CNBlocks { get; }
        ulong RecordCount { get; set; }
        uint RecordSize { get; set; }
        ulong RecordID { get; }
        IDGBLOCK DGBlock { get; }
        List<ISRBLOCK> SRBlocks { get; }

        long getRecordSize();
    }

}
