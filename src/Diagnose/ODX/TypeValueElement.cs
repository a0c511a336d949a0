/*
 * A typed text value: the TYPE attribute names its data type and the element text holds the value
 * as written.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public struct TypeValueElement
    {
        [XmlAttribute]
        public BaseDataType TYPE { get; set; }

        [XmlText]
        public string VALUE { get; set; }
    }
}
