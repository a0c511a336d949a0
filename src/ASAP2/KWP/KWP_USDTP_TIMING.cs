/*
 * Groups three unsigned 16-bit values, each 0 to 65535, into one object.
 */
namespace bravelia.ASAP2.KWP
{
    using System.ComponentModel;

    /// <summary>
    /// Lets property grids expand the object to edit each value.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class KWP_USDTP_TIMING
    {
        public ushort AS { get; set; }
        public ushort BS { get; set; }
        public ushort CD { get; set; }
    }
}
