/*
 * Header block view: its data groups and recording time, and it is disposable.
 */
namespace bravelia.MDF
{
    using System;
    using System.Collections.Generic;

    public interface IHDBLOCK : IMDFComment, IDisposable
    {
        List<IDGBLOCK> DGBlocks { get; }
        DateTime RecordingTime { get; }
    }

}
