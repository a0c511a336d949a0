namespace bravelia.MDF
{
    using System.ComponentModel;
    using System.IO;
    /// <summary>
    /// Base interface for an MDF block
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public interface IMDFBlock
    {
        IMDFBlock Parent { get; }
        string Name { get; }
        /// <summary>
        /// Size of block in bytes
        /// </summary>
        long BlockSize { get; }
        /// <summary>
        /// User tag
        /// </summary>
        object Tag { get; set; }
        /// <summary>
        /// Write the complete block to binary stream
        /// </summary>
        /// <param name="bw"></param>
        /// <param name="isLast">Expand to minimum size of 24 bytes</param>
        /// <returns>Block size in bytes</returns>
        long writeBlock(BinaryWriter bw, bool isLast = true);
    }

}
