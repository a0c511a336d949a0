/*
 * The default value 0 is V3; Description holds the version text.
 */
namespace bravelia.MDF
{
    using System.ComponentModel;

    public enum MDFType
    {
        [Description("V3.30")]
        V3 = 0,
        [Description("V4.10")]
        V4 = 1
    }

}
