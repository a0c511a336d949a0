/*
 * Apart from BeforeAndAfter8Bit (0xff), each value equals the record ID size in bytes.
 */
namespace bravelia.MDF
{
    public enum RecordIDType
    {
        None = 0,
        Before8Bit = 1,
        Before16Bit = 2,
        Before32Bit = 4,
        Before64Bit = 8,
        BeforeAndAfter8Bit = 0xff
    }
}
