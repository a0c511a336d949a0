/*
 * Data group view: record ID type and channel groups. Through IDataContainer it reads raw data and
 * is disposable, and it raises an event when raw data is written.
 */
namespace bravelia.MDF
{
    using System;
    using System.Collections.Generic;

    public interface IDGBLOCK : IMDFComment, IDataContainer
    {
        RecordIDType RecordIDType { get; }
        List<ICGBLOCK> CGBlocks { get; }

        /// <summary>
        /// Event raise writing raw data
        /// </summary>
        event EventHandler<WriteRawDataEventArgs> OnWriteRawData;
    }

}
