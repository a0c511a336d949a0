/*
 * Describes a session with its data blocks, expected identifications and security entries.
 * initialize registers it by short name in the root's session table, where a duplicate name
 * replaces the earlier entry. buildRefs then resolves the data block references into
 * DataBlockRefs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class Session : NamedDescId, IBuildReferences
    {
        #region Properties

        [XmlArray("DATABLOCK-REFS"), XmlArrayItem("DATABLOCK-REF"), Browsable(false)]
        public IdRef[] DATABLOCK_REFS { get; set; }

        [XmlArray("EXPECTED-IDENTS"), XmlArrayItem("EXPECTED-IDENT")]
        public Ident[] EXPECTED_IDENTS { get; set; }

        [XmlArray("SECURITYS"), XmlArrayItem("SECURITY")]
        public Security[] SECURITYS { get; set; }

        [XmlIgnore]
        public List<DataBlock> DataBlockRefs { get; set; }

        #endregion Properties

        #region Methods

        public override void initialize(ODXRoot odx)
        {
            base.initialize(odx);
            odx.mSessionSNDict[SHORT_NAME] = this;
        }

        /// <summary>
        /// DataBlockRefs gets a new list on each call. References that do not resolve are reported
        /// and left out, and with no DATABLOCK_REFS the list stays empty.
        /// </summary>
        public void buildRefs(ODXRoot odx)
        {
            DataBlockRefs = new List<DataBlock>();
            if (DATABLOCK_REFS != null)
            {
                foreach (var reference in DATABLOCK_REFS)
                {
                    var refValue = odx.getValue<DataBlock>(reference);
                    if (refValue != null)
                    {
                        DataBlockRefs.Add(refValue);
                    }
                    else
                    {
                        odx.onFailedRefMessage(this, reference);
                    }
                }
            }
        }

        #endregion Methods

    } // end-class
} // end-namespace
