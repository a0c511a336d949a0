namespace bravelia.Comm
{
    /// <summary>
    /// A decoded slave response.
    /// </summary>
    public interface IResponse
    {
        /// <summary>
        /// Swaps the multi-byte fields between slave and host byte order.
        /// </summary>
        void changeEndianness();
    }
}
