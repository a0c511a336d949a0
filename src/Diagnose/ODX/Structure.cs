/*
 * A parameter container with a visibility flag and a byte size that XmlSerializer omits when it is
 * 0.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class Structure : ParamContainer // MUX_CASE_STRUCT, STATIC_FIELD_STRUCT, STRUCTURE
    {
        [XmlAttribute("IS-VISIBLE")]
        public bool IS_VISIBLE { get; set; }

        [XmlElement("BYTE-SIZE"), DefaultValue(0L)]
        public long BYTE_SIZE { get; set; }
    }
}
