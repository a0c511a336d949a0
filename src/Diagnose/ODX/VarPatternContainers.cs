/*
 * XML containers for ECU variant matching and state charts. A variant pattern lists matching
 * parameters, each with an expected value and a diagnostic service and output parameter named by
 * short name. buildRefs resolves those names through the root's short-name maps. Charts hold
 * states and the transitions between them, whose source and target short names are kept unresolved
 * here.
 */
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class MatchingParameterContainer : IBuildReferences
    {
        [XmlElement("EXPECTED-VALUE"), Browsable(false)]
        public string EXPECTED_VALUE { get; set; }

        [XmlElement("DIAG-COMM-SNREF"), Browsable(false)]
        public SnRef DIAG_COMM_SNREF { get; set; }

        [XmlElement("OUT-PARAM-IF-SNREF"), Browsable(false)]
        public SnRef OUT_PARAM_IF_SNREF { get; set; }

        [XmlIgnore]
        public DiagService DiagCommRef { get; set; }

        [XmlIgnore]
        public ParBase ParBaseRef { get; set; }

        /// <summary>
        /// An unknown or missing service reference and an unknown output parameter short name are
        /// reported as warnings.
        /// </summary>
        public void buildRefs(ODXRoot odx)
        {
            // Parameters are found in the map that ParamContainer.initialize fills, so containers
            // must be initialised before this runs; a name absent from a map leaves the reference
            // null.
            if (DIAG_COMM_SNREF != null && DIAG_COMM_SNREF.SHORT_NAME != null)
                DiagCommRef = odx.mDiagCommSNDict.TryGetValue(DIAG_COMM_SNREF.SHORT_NAME, out DiagService service) ? service : null;
            if (OUT_PARAM_IF_SNREF != null && OUT_PARAM_IF_SNREF.SHORT_NAME != null)
                ParBaseRef = odx.mParamSNDict.TryGetValue(OUT_PARAM_IF_SNREF.SHORT_NAME, out ParBase param) ? param : null;
            // A missing DIAG-COMM-SNREF warns too, while the output parameter warns only when a
            // short name was given and not found.
            if (DiagCommRef == null)
                odx.onFailedRefMessage(this, DIAG_COMM_SNREF, MessageType.Warning);
            if (OUT_PARAM_IF_SNREF != null && OUT_PARAM_IF_SNREF.SHORT_NAME != null && ParBaseRef == null)
                odx.onFailedRefMessage(this, OUT_PARAM_IF_SNREF, MessageType.Warning);
        }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class StateTransitionContainer : NamedId
    {
        [XmlElement("SOURCE-SNREF"), Browsable(false)]
        public SnRef SOURCE_SNREF { get; set; }

        [XmlElement("TARGET-SNREF"), Browsable(false)]
        public SnRef TARGET_SNREF { get; set; }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class ChartContainer : NamedDescId // SESSION_DESC
    {
        public ChartContainer() { }

        [XmlArray("STATE-TRANSITIONS")]
        [XmlArrayItem("STATE-TRANSITION", typeof(StateTransitionContainer))]
        public List<StateTransitionContainer> STATE_TRANSITIONS { get; set; }

        /// <summary>
        /// States use the plain named-and-described base type, with no extra data.
        /// </summary>
        [XmlArrayItem("STATE", typeof(NamedDescId))]
        public List<NamedDescId> STATES { get; set; }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class EcuVariantPatternContainer // MATCHING_PARAMETERS
    {
        [XmlArray("MATCHING-PARAMETERS")]
        [XmlArrayItem("MATCHING-PARAMETER", typeof(MatchingParameterContainer))]
        public List<MatchingParameterContainer> MATCHING_PARAMETERS{ get; set; }
    }
}
