/*
 * Values run from 0 to 14 in declared order. STRING_UTF8 is set to 7 explicitly, which equals its
 * implicit position after STRING at 6.
 */
namespace bravelia.MDF
{
    /// <summary>
    /// CN block data format
    /// </summary>
    public enum SignalType
    {
        UINT_LE,
        UINT_BE,
        SINT_LE,
        SINT_BE,
        FLOAT_LE,
        FLOAT_BE,
        STRING,
        STRING_UTF8 = 7,
        STRING_UTF16_LE,
        STRING_UTF16_BE,
        BYTE_ARRAY,
        MIME_SAMPLE,
        MIME_STREAM,
        CANOPEN_DATA,
        CANOPEN_TIME
    }


}
