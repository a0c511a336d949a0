/*
 * Deserialization target for a diagnostic layer container: it only holds the lists read from XML
 * (protocols, shared data, base variants, ECU variants and functional groups), all hidden from
 * property browsers. PROTOCOLS has no XmlArray name, so its wrapper element takes the property
 * name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    public sealed class DiagLayerContainer : BaseDocInfoContainer
    {
        [XmlArrayItem("PROTOCOL"), Browsable(false)]
        public List<Protocol> PROTOCOLS { get; set; }

        [XmlArray("ECU-SHARED-DATAS"), XmlArrayItem("ECU-SHARED-DATA"), Browsable(false)]
        public List<EcuSharedData> ECU_SHARED_DATAS { get; set; }

        [XmlArray("BASE-VARIANTS"), XmlArrayItem("BASE-VARIANT"), Browsable(false)]
        public List<BaseVariant> BASE_VARIANTS { get; set; }

        [XmlArray("ECU-VARIANTS"), XmlArrayItem("ECU-VARIANT"), Browsable(false)]
        public List<EcuVariant> ECU_VARIANTS { get; set; }

        [XmlArray("FUNCTIONAL-GROUPS"), XmlArrayItem("FUNCTIONAL-GROUP"), Browsable(false)]
        public List<FunctionalGroup> FUNCTIONAL_GROUPS { get; set; }

    } // end-class
} // end-namespace
