/*
 * Holds a reference to a basic structure and resolves it to a Structure object in buildRefs,
 * warning whenever the lookup gives null.
 */
using bravelia.Helpers;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    public class EndOfPDUField : NamedId, IBuildReferences // LEADING_LENGTH_INFO_TYPE, MIN_MAX_LENGTH_TYPE
    {
        [XmlElement("BASIC-STRUCTURE-REF"), Browsable(false)]
        public IdRef BASIC_STRUCTURE_REF { get; set; }

        [XmlIgnore]
        public Structure BasicStructureRef { get; set; }

        public void buildRefs(ODXRoot odx)
        {
            BasicStructureRef = odx.getValue<Structure>(BASIC_STRUCTURE_REF, true);
            if (BasicStructureRef == null)
                odx.onFailedRefMessage(this, BASIC_STRUCTURE_REF, MessageType.Warning);
        }
    }
}
