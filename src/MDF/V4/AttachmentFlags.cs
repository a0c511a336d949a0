/*
 * Bits 1, 2 and 4 combine freely; zero has no named member.
 */
namespace bravelia.MDF.V4
{
    using System;

    [Flags]
    public enum AttachmentFlags
    {
        EmbeddedData = 1,
        CompressedEmbbeddedData = 2,
        MD5ChecksumValid = 4
    }

}
