namespace bravelia.MDF
{
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// Read view of one channel. It covers the description, the data format and bit placement
    /// within a record, raw and physical limits, and links to the channel group, the conversion and
    /// other blocks, and nested channels.
    /// </summary>
    public interface ICNBLOCK : IMDFComment
    {
        string Description { get; }
        double Rate { get; }
        ChannelType ChannelType { get; }
        SignalType SignalType { get; }
        SyncType SyncType { get; }
        /// <summary>
        /// NoOfBits, MinRaw, MaxRaw and BitmaskCache are the only settable members of this
        /// otherwise read-only view.
        /// </summary>
        uint NoOfBits { get; set; }
        uint AddOffset { get; }
        ushort BitOffset { get; }
        string Unit { get; }
        double MinRaw { get; set; }
        double MaxRaw { get; set; }
        double Min { get; }
        double Max { get; }
        double MinEx { get; }
        double MaxEx { get; }
        ulong BitmaskCache { get; set; }
        ICGBLOCK CGBlock { get; }
        ICCBLOCK CCBlock { get; }
        IMDFBlock CDBlock { get; }
        IMDFBlock CEBlock { get; }
        IList<ICNBLOCK> CNBlocks { get; }


        long getReadPosition(long recordIndex);

    }
}
