/*
 * Maps the flash-memory part of an ODX document onto objects through XmlSerializer attributes:
 * data blocks with segments, security entries and filters; ECU memory with sessions and physical
 * segments; and connectors that link ECU memory to sessions, services and layers. Fields ending in
 * _REF or _SNREF hold raw references. After deserialization, each buildRefs resolves them through
 * ODXRoot into XmlIgnore properties and reports unresolved ones via onFailedRefMessage, so the
 * ODXRoot lookups must already hold the targets. Browsable(false) hides the raw reference fields
 * from a property grid.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// Start and end of an address filter, kept as raw element text.
    /// </summary>
    [XmlType("ADDRDEF-FILTER")]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public struct Filter
    {
        [XmlElement("FILTER-START")]
        public String FILTER_START { get; set; }
        [XmlElement("FILTER-END")]
        public String FILTER_END { get; set; }
    }

    /// <summary>
    /// Security method, signature, checksum and validity of a data block, each as a type/value
    /// element.
    /// </summary>
    public struct Security
    {
        [XmlElement("SECURITY-METHOD")]
        public TypeValueElement SECURITY_METHOD { get; set; }
        [XmlElement("FW-SIGNATURE")]
        public TypeValueElement FW_SIGNATURE { get; set; }
        [XmlElement("FW-CHECKSUM")]
        public TypeValueElement FW_CHECKSUM { get; set; }
        [XmlElement("VALIDITY-FOR")]
        public TypeValueElement VALIDITY_FOR { get; set; }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class DataBlock : NamedDescId, IBuildReferences
    {
        [XmlAttribute("TYPE")]
        [Browsable(false)]
        public String TYPE_ { get; set; }
        [XmlElement("FLASHDATA-REF")]
        [Browsable(false)]
        public IdRef FLASHDATA_REF { get; set; }
        /// <summary>
        /// Without XmlArray, the wrapper element takes the property name, so SEGMENTS, SECURITYS
        /// and FILTERS must match the element names literally.
        /// </summary>
        [XmlArrayItem("SEGMENT")]
        public Segment[] SEGMENTS { get; set; }
        [XmlArray("OWN-IDENTS")]
        [XmlArrayItem("OWN-IDENT")]
        public Ident[] OWN_IDENTS { get; set; }
        [XmlArrayItem("SECURITY")]
        public Security[] SECURITYS { get; set; }
        [XmlArrayItem("FILTER")]
        public Filter[] FILTERS { get; set; }

        [XmlIgnore]
        public DataBlockType Type { 
            // Missing or unknown TYPE text yields UNKNOWN instead of throwing; this overload of
            // Enum.TryParse matches member names case-sensitively.
            get => Enum.TryParse(TYPE_, out DataBlockType type) ? type : DataBlockType.UNKNOWN;
            // Stores the member name, so the value reads back through the getter.
            set => TYPE_ = value.ToString();
        }

        [XmlIgnore]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public NamedId FlashDataRef { get; private set; }

        public void buildRefs(ODXRoot odx)
        {
            // flashdata
            NamedId flashData = odx.getValue<NamedId>(FLASHDATA_REF, true);
            // A missing FLASHDATA-REF leaves FlashDataRef null silently; only a reference that is
            // present but unresolved is reported.
            if (flashData == null && FLASHDATA_REF != null)
                odx.onFailedRefMessage(this, FLASHDATA_REF);
            FlashDataRef = flashData;
        }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class Mem
    {
        [XmlArrayItem("SESSION")]
        public Session[] SESSIONS { get; set; }
        [XmlArrayItem("DATABLOCK")]
        public DataBlock[] DATABLOCKS { get; set; }
        [XmlArrayItem("FLASHDATA")]
        public NamedId[] FLASHDATAS { get; set; }
    }

    public abstract class PhysSegmentBase : NamedId
    {
        /// <summary>
        /// With no XmlElement, the element name is FILLBYTE; fill byte, block size and addresses
        /// all stay unparsed strings.
        /// </summary>
        public String FILLBYTE { get; set; }
        [XmlElement("BLOCK-SIZE")]
        public string BLOCK_SIZE { get; set; }
        [XmlElement("START-ADDRESS")]
        public string START_ADDRESS { get; set; }
    }

    /// <summary>
    /// Bounds a segment by an end address; the XmlType name tells it apart from the size-based kind
    /// when the abstract-typed PHYS_SEGMENTS is read.
    /// </summary>
    [XmlType("ADDRDEF-PHYS-SEGMENT")]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class PhysSegmentAddr : PhysSegmentBase
    {
        [XmlElement("END-ADDRESS")]
        public string END_ADDRESS { get; set; }
    }

    /// <summary>
    /// Bounds a segment by START_ADDRESS plus SIZE instead of an end address.
    /// </summary>
    [XmlType("SIZEDEF-PHYS-SEGMENT")]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class PhysSegmentSize : PhysSegmentBase
    {
        public String SIZE { get; set; }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class PhysMem : NamedId
    {
        [XmlArray("PHYS-SEGMENTS")]
        [XmlArrayItem("PHYS-SEGMENT")]
        public PhysSegmentBase[] PHYS_SEGMENTS { get; set; }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class EcuMem : NamedId
    {
        public Mem MEM { get; set; }
        [XmlElement("PHYS-MEM")]
        public PhysMem PHYS_MEM { get; set; }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class SessionDesc : IBuildReferences
    {
        [XmlAttribute()]
        public String DIRECTION { get; set; }
        [XmlElement("SHORT-NAME")]
        public string SHORT_NAME { get; set; }
        [XmlElement("LONG-NAME")]
        public string LONG_NAME { get; set; }
        public String PARTNUMBER { get; set; }
        /// <summary>
        /// When the element is absent, this keeps the int default 0.
        /// </summary>
        public int PRIORITY { get; set; }
        [XmlElement("SESSION-SNREF")]
        [Browsable(false)]
        public SnRef SESSION_SNREF { get; set; }
        [XmlElement("DIAG-COMM-SNREF")]
        [Browsable(false)]
        public SnRef DIAG_COMM_SNREF { get; set; }
        [XmlArray("FLASH-CLASS-REFS")]
        [XmlArrayItem("FLASH-CLASS-REF")]
        [Browsable(false)]
        public IdRef[] FLASH_CLASS_REFS { get; set; }
        [XmlIgnore]
        public Session SessionRef { get; set; }
        [XmlIgnore]
        public DiagService DiagServiceRef { get; set; }
        [XmlIgnore]
        public System.Collections.Generic.List<NamedDescId> FlashClassRefs { get; set; }
        public void buildRefs(ODXRoot odx)
        {
            // Looks the short name up in mSessionSNDict; a name not in the dictionary is skipped
            // without a message and leaves SessionRef unchanged.
            if (SESSION_SNREF != null && !string.IsNullOrEmpty(SESSION_SNREF.SHORT_NAME) &&
                odx.mSessionSNDict.ContainsKey(SESSION_SNREF.SHORT_NAME))
            {
                SessionRef = odx.mSessionSNDict[SESSION_SNREF.SHORT_NAME];
                if(SessionRef == null)
                    odx.onFailedRefMessage(this, SESSION_SNREF);
            }

            // Same pattern for the diagnostic service, via mDiagCommSNDict.
            if (DIAG_COMM_SNREF != null && !string.IsNullOrEmpty(DIAG_COMM_SNREF.SHORT_NAME) &&
                odx.mDiagCommSNDict.ContainsKey(DIAG_COMM_SNREF.SHORT_NAME))
            {
                DiagServiceRef = odx.mDiagCommSNDict[DIAG_COMM_SNREF.SHORT_NAME];
                if (DiagServiceRef == null)
                    odx.onFailedRefMessage(this, DIAG_COMM_SNREF);
            }

            // Replaced on every call, so repeated buildRefs calls do not pile up entries;
            // unresolved flash class IDs are reported and left out.
            FlashClassRefs = new System.Collections.Generic.List<NamedDescId>();
            if (FLASH_CLASS_REFS != null)
                foreach (IdRef iRef in FLASH_CLASS_REFS)
                {
                    NamedDescId flashClass = odx.getValue<NamedDescId>(iRef, true);
                    if (flashClass != null)
                        FlashClassRefs.Add(flashClass);
                    else
                        odx.onFailedRefMessage(this, iRef);
                }
        }

        public override string ToString()
        {
            // Uses SHORT_NAME when LONG_NAME is null or empty.
            return string.IsNullOrEmpty(LONG_NAME) ? SHORT_NAME : LONG_NAME;
        }
    }

    /// <summary>
    /// Holds only raw short-name references; nothing in this class resolves them.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class IdentDesc
    {
        [XmlElement("DIAG-COMM-SNREF")]
        public SnRef DIAG_COMM_SNREF { get; set; }
        [XmlElement("IDENT-IF-SNREF")]
        public SnRef IDENT_IF_SNREF { get; set; }
        [XmlElement("OUT-PARAM-IF-SNREF")]
        public SnRef OUT_PARAM_IF_SNREF { get; set; }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class EcuMemConnector : NamedId, IBuildReferences
    {
        [XmlArray("FLASH-CLASSS")]
        [XmlArrayItem("FLASH-CLASS")]
        public NamedDescId[] FLASH_CLASSS { get; set; }
        [XmlArray("SESSION-DESCS")]
        [XmlArrayItem("SESSION-DESC")]
        public SessionDesc[] SESSION_DESCS { get; set; }
        [XmlArray("IDENT-DESCS")]
        [XmlArrayItem("IDENT-DESC")]
        public IdentDesc[] IDENT_DESCS { get; set; }
        [XmlElement("ECU-MEM-REF")]
        [Browsable(false)]
        public IdRef ECU_MEM_REF { get; set; }
        [XmlArray("LAYER-REFS")]
        [XmlArrayItem("LAYER-REF")]
        [Browsable(false)]
        public IdRef[] LAYER_REFS { get; set; }
        [XmlIgnore]
        public EcuMem EcuMemRef { get; set; }
        [XmlIgnore]
        public System.Collections.Generic.List<IId> LayerRefs { get; set; }
        public void buildRefs(ODXRoot odx)
        {
            // ecumem
            EcuMemRef = odx.getValue<EcuMem>(ECU_MEM_REF, true);
            // As in DataBlock, an absent ECU-MEM-REF is silent and an unresolvable one is
            // reported.
            if (EcuMemRef == null && ECU_MEM_REF != null)
                odx.onFailedRefMessage(this, ECU_MEM_REF);

            // Rebuilt on each call; layers resolve as IId, so any referenced object of that type
            // is accepted.
            LayerRefs = new System.Collections.Generic.List<IId>();
            if (LAYER_REFS != null)
                foreach (IdRef iRef in LAYER_REFS)
                {
                    IId layer = odx.getValue<IId>(iRef, true);
                    if (layer != null)
                        LayerRefs.Add(layer);
                    else
                        odx.onFailedRefMessage(this, iRef);
                }
        }
    }

    /// <summary>
    /// Top-level flash container that adds ECU memories and their connectors to the document-info
    /// base.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class Flash : BaseDocInfoContainer
    {
        [XmlArray("ECU-MEMS")]
        [XmlArrayItem("ECU-MEM")]
        public EcuMem[] ECU_MEMS { get; set; }
        [XmlArray("ECU-MEM-CONNECTORS")]
        [XmlArrayItem("ECU-MEM-CONNECTOR")]
        public EcuMemConnector[] ECU_MEM_CONNECTORS { get; set; }
    }

    /// <summary>
    /// Adds no members; it only gives NamedId the XML type name OEM.
    /// </summary>
    [XmlType("OEM")]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class InfoComponentOEM : NamedId
    {
    }
}
