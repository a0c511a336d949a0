/*
 * Holds a byte position and a data-object-property reference, and swaps that reference for the
 * resolved object in buildRefs once the whole ODX tree is loaded.
 */
using bravelia.Helpers;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class DetermineNumberOfItems : IBuildReferences
    {
        [XmlElement("BYTE-POSITION")]
        public byte BYTE_POSITION { get; set; }

        [XmlElement("DATA-OBJECT-PROP-REF"), Browsable(false)]
        public IdRef DATA_OBJECT_PROP_REF { get; set; }

        [XmlIgnore]
        public Id DataObjectPropRef { get; set; }

        public void buildRefs(ODXRoot odx)
        {
            // Warns whenever the lookup gives null, with no check that a reference was given.
            DataObjectPropRef = odx.getValue<Id>(DATA_OBJECT_PROP_REF, true);
            if (DataObjectPropRef == null)
                odx.onFailedRefMessage(this, DATA_OBJECT_PROP_REF, MessageType.Warning);
        }
    }
}
