/*
 * Fills a caller-supplied buffer from the given offset and must be disposed.
 */
namespace bravelia.MDF
{
    using System;

    public interface IDataContainer : IDisposable
    {
        void readData(long offset, byte[] buffer);
    }

}
