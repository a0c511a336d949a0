namespace bravelia.MDF
{
    using System;
    using System.IO;

    /// <summary>
    /// Collects the records of one record id of a data group holding several channel groups into
    /// a temporary file, so the channel group can be read as a group of its own.
    /// </summary>
    internal sealed class CGDataProvider : IDisposable
    {
        internal CGDataProvider(ICGBLOCK cgBlock)
        {
            CGBlock = cgBlock;
            Reader = new DataReader();
        }

        internal ICGBLOCK CGBlock { get; }

        internal DataReader Reader { get; }

        /// <summary>
        /// Copies one record (record id included) from the reader's position and counts it.
        /// Returns false if the stream ends before the record does.
        /// </summary>
        internal bool Add(BinaryReader br, long recordSize)
        {
            var record = br.ReadBytes((int)recordSize);
            if (record.Length < recordSize)
                return false;
            Reader.Add(record);
            CGBlock.RecordCount++;
            return true;
        }

        /// <summary>
        /// Ends collecting: true (and the reader ready) if records were found, else the temporary
        /// file is released.
        /// </summary>
        internal bool IsFull()
        {
            if (CGBlock.RecordCount == 0)
            {
                Reader.Dispose();
                return false;
            }
            Reader.createReader();
            return true;
        }

        public void Dispose()
        {
            Reader.Dispose();
        }
    }
}
