/*
 * Holds the content one diagnostic layer can share with others: functions, communication
 * parameters, services, requests, responses, state charts and a data dictionary. The XML
 * serializer fills the upper-case list properties, and initialize copies them into the read-only
 * lists. Those lists act as the merged view that derived layers extend. Add appends another
 * layer's merged lists, so a layer can collect content from several sources; neither method
 * removes duplicates.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    public class EcuSharedData : NamedDescId
    {
        #region Members

        /// <summary>
        /// The merged lists are readonly fields, so the list instances stay fixed while their
        /// contents grow through initialize, Add and derived classes.
        /// </summary>
        public readonly DiagDataDictSpec DiagDataDictionarySpec = new DiagDataDictSpec();
        [XmlIgnore]
        public readonly List<FunctClass> FunctClasses = new List<FunctClass>();
        [XmlIgnore]
        public readonly List<COMParamRef> ComparamRefs = new List<COMParamRef>();
        [XmlIgnore]
        public readonly List<DiagService> DiagServices = new List<DiagService>();
        [XmlIgnore]
        public readonly List<ParamContainer> Requests = new List<ParamContainer>();
        [XmlIgnore]
        public readonly List<ParamContainer> PosResponses = new List<ParamContainer>();
        [XmlIgnore]
        public readonly List<ParamContainer> NegResponses = new List<ParamContainer>();
        [XmlIgnore]
        public readonly List<ChartContainer> StateCharts = new List<ChartContainer>();

        #endregion Members

        #region Propeties

        [XmlArray("FUNCT-CLASSS"), XmlArrayItem("FUNCT-CLASS"), Browsable(false)]
            public List<FunctClass> FUNCT_CLASSS { get; set; }

        [XmlElement("DIAG-DATA-DICTIONARY-SPEC"), Browsable(false)]
        public DiagDataDictionarySpec DIAG_DATA_DICTIONARY_SPEC { get; set; }

        [XmlArray("DIAG-COMMS"), XmlArrayItem("DIAG-SERVICE"), Browsable(false)]
        public List<DiagService> DIAG_COMMS { get; set; }

        [XmlArray("REQUESTS"), XmlArrayItem("REQUEST"), Browsable(false)]
        public List<ParamContainer> REQUESTS_ { get; set; }

        [XmlArray("POS-RESPONSES"), XmlArrayItem("POS-RESPONSE"), Browsable(false)]
        public List<ParamContainer> POS_RESPONSES { get; set; }

        [XmlArray("NEG-RESPONSES"), XmlArrayItem("NEG-RESPONSE"), Browsable(false)]
        public List<ParamContainer> NEG_RESPONSES { get; set; }

        /// <summary>
        /// Unlike the other lists, this one stays visible in property browsers, and initialize does
        /// not copy it into a merged list.
        /// </summary>
        [XmlArray("GLOBAL-NEG-RESPONSES"), XmlArrayItem("GLOBAL-NEG-RESPONSE")]
        public List<ParamContainer> GLOBAL_NEG_RESPONSES { get; set; }

        /// <summary>
        /// Read from XML but not resolved or merged anywhere in this class.
        /// </summary>
        [XmlArray("IMPORT-REFS"), XmlArrayItem("IMPORT-REF"), Browsable(false)]
        public List<IdRef> IMPORT_REFS { get; set; }

        [XmlArray("STATE-CHARTS"), XmlArrayItem("STATE-CHART"), Browsable(false)]
        public List<ChartContainer> STATE_CHARTS { get; set; }

        [XmlArray("COMPARAM-REFS"), XmlArrayItem("COMPARAM-REF"), Browsable(false)]
        public List<COMParamRef> COMPARAM_REFS { get; set; }

        #endregion Propeties

        #region Methods
        /// <summary>
        /// Appends rather than replaces, so calling it twice puts the same items in twice. A raw
        /// list absent from the XML is skipped.
        /// </summary>
        public override void initialize(ODXRoot odx)
        {
            base.initialize(odx);
            if (FUNCT_CLASSS != null)
            {
                FunctClasses.AddRange(FUNCT_CLASSS);
            }

            if (COMPARAM_REFS != null)
            {
                ComparamRefs.AddRange(COMPARAM_REFS);
            }

            if (REQUESTS_ != null)
            {
                Requests.AddRange(REQUESTS_);
            }

            if (POS_RESPONSES != null)
            {
                PosResponses.AddRange(POS_RESPONSES);
            }

            if (NEG_RESPONSES != null)
            {
                NegResponses.AddRange(NEG_RESPONSES);
            }

            if (DIAG_COMMS != null)
            {
                DiagServices.AddRange(DIAG_COMMS);
            }

            if (STATE_CHARTS != null)
            {
                StateCharts.AddRange(STATE_CHARTS);
            }

            // The dictionary is merged through its own Add, which is called even when the XML had
            // no dictionary element.
            DiagDataDictionarySpec.Add(DIAG_DATA_DICTIONARY_SPEC);
        }

        /// <summary>
        /// Copies another layer's merged content into this one; StateCharts is not among the lists
        /// copied.
        /// </summary>
        internal void Add(EcuSharedData src)
        {
            FunctClasses.AddRange(src.FunctClasses);
            ComparamRefs.AddRange(src.ComparamRefs);
            Requests.AddRange(src.Requests);
            PosResponses.AddRange(src.PosResponses);
            NegResponses.AddRange(src.NegResponses);
            DiagServices.AddRange(src.DiagServices);
            DiagDataDictionarySpec.Add(src.DiagDataDictionarySpec);
        }

        #endregion Methods

    } // end-class
} // end-namespace
