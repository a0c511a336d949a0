/*
 * Shared data plus parent references, which BaseVariant.buildRefs resolves as protocols after
 * merging the group.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    public sealed class FunctionalGroup : EcuSharedData
    {
        #region Properties

        [XmlArray("PARENT-REFS"), XmlArrayItem("PARENT-REF"), ReadOnly(true)]
        public IdRef[] PARENT_REFS { get; set; }

        #endregion Properties

    } // end:class
} // end:namespace
