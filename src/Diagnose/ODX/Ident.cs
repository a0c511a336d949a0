/*
 * An expected identification of a session: a name with a typed value read from XML.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class Ident : NamedId
    {
        [XmlElement("IDENT-VALUE")]
        public TypeValueElement IDENT_VALUE { get; set; }
    }
}
