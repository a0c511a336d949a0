/*
 * Defines the XML-serialization shapes for ODX document metadata, communication-parameter specs
 * and subsets, and the typed reference classes. Attribute names on each property tell
 * XmlSerializer which ODX element or attribute fills it, and ExpandableObjectConverter lets
 * property grids expand nested objects. Raw reference properties (IdRef, SnRef) are filled during
 * deserialization. Afterwards, buildRefs, given the ODXRoot, resolves them into the XmlIgnore
 * properties and reports any lookup that yields nothing through onFailedRefMessage. This relies on
 * the root's id and short-name tables already being populated. Browsable(false) hides the raw
 * references and admin data from property grids.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using bravelia.Helpers;


namespace bravelia.Diagnose.ODX {
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public struct RelatedDoc {
    public XDoc XDOC { get; set; }
  }

  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class CompanySpecificInfo {
    [XmlArray("RELATED-DOCS"), XmlArrayItem("RELATED-DOC")]
    public RelatedDoc[] RELATED_DOCS { get; set; }
  }

  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class CompanyData : NamedId {
    [XmlArray("TEAM-MEMBERS"), XmlArrayItem("TEAM-MEMBER")]
    public List<TeamMember> TEAM_MEMBERS { get; set; }

    [XmlElement("COMPANY-SPECIFIC-INFO")]
    public CompanySpecificInfo COMPANY_SPECIFIC_INFO { get; set; }
  }

  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class Audience {
    public Audience() {
      // All five flags start true to match their DefaultValue(true). An attribute missing from the
      // XML therefore leaves its flag true, and XmlSerializer omits true flags when writing.
      IS_MANUFACTURING  = IS_SUPPLIER = IS_DEVELOPMENT = IS_AFTERSALES = IS_AFTERMARKET = true;
    }

    [XmlAttribute("IS-MANUFACTURING"), DefaultValue(true)]
    public bool IS_MANUFACTURING { get; set; }
    [XmlAttribute("IS-DEVELOPMENT"), DefaultValue(true)]
    public bool IS_DEVELOPMENT { get; set; }
    [XmlAttribute("IS-SUPPLIER"), DefaultValue(true)]
    public bool IS_SUPPLIER { get; set; }
    [XmlAttribute("IS-AFTERSALES"), DefaultValue(true)]
    public bool IS_AFTERSALES { get; set; }
    [XmlAttribute("IS-AFTERMARKET"), DefaultValue(true)]
    public bool IS_AFTERMARKET { get; set; }
  }

  [TypeConverter(typeof(ExpandableObjectConverter))]
  public abstract class BaseDocInfoContainer : NamedDescId {
    [XmlElement("ADMIN-DATA"), Browsable(false)]
    public AdminData ADMIN_DATA { get; set; }

    [XmlArray("COMPANY-DATAS"), XmlArrayItem("COMPANY-DATA"), Browsable(false)]
    public List<CompanyData> COMPANY_DATAS { get; set; }

  }

  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class ProtStack : NamedDescId {
    [XmlElement("PDU-PROTOCOL-TYPE")]
    public string PDU_PROTOCOL_TYPE { get; set; }
    [XmlArray("COMPARAM-SUBSET-REFS"), XmlArrayItem("COMPARAM-SUBSET-REF")]
    public IdRef[] COMPARAM_SUBSET_REFS { get; set; }
  }

  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class ComParamSpec : BaseDocInfoContainer {
    [XmlArray("PROT-STACKS"), XmlArrayItem("PROT-STACK")]
    public ProtStack[] PROT_STACKS { get; set; }

    /// <summary>
    /// Only XmlArrayItem is given, so the wrapping element takes the property name COMPARAMS, with
    /// one COMPARAM element per entry.
    /// </summary>
    [XmlArrayItem("COMPARAM")]
    public ComParam[] COMPARAMS { get; set; }

    [XmlArray("DATA-OBJECT-PROPS"), XmlArrayItem("DATA-OBJECT-PROP")]
    public DataObjectProp[] DATA_OBJECT_PROPS { get; set; }

    [XmlElement("UNIT-SPEC")]
    public UnitSpec UNIT_SPEC { get; set; }
  }

  public abstract class ComParamBase : NamedDescId {
    [XmlAttribute]
    public string CPTYPE { get; set; }

    [XmlAttribute]
    public string CPUSAGE { get; set; }

    /// <summary>
    /// DefaultValue(0) keeps a zero display level out of the written XML, and a missing attribute
    /// reads as 0.
    /// </summary>
    [XmlAttribute("DISPLAY-LEVEL"), DefaultValue(0)]
    public int DISPLAY_LEVEL { get; set; }

    [XmlAttribute("PARAM-CLASS")]
    public string PARAM_CLASS { get; set; }
  }

  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class ComParam : ComParamBase, IBuildReferences {
    [XmlElement("PHYSICAL-DEFAULT-VALUE")]
    public string PHYSICAL_DEFAULT_VALUE { get; set; }

    [XmlElement("DATA-OBJECT-PROP-REF"), Browsable(false)]
    public IdRef DATA_OBJECT_PROP_REF { get; set; }
    [XmlIgnore]
    public Id           DataObjectPropRef {get;set;}

    public void buildRefs(ODXRoot odx) {
      // Resolves the id reference through the root's lookup. A null result is reported as an error
      // and leaves DataObjectPropRef null.
      DataObjectPropRef = odx.getValue<Id>(DATA_OBJECT_PROP_REF, true);
      if (DataObjectPropRef == null) {
        odx.onFailedRefMessage(this, DATA_OBJECT_PROP_REF, MessageType.Error);
      }
    }
  }

  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class ComplexComParam : ComParamBase {
    [XmlAttribute("ALLOW-MULTIPLE-VALUES")]
    public bool ALLOW_MULTIPLE_VALUES { get; set; }

    /// <summary>
    /// XmlElement on an array means the COMPARAM elements sit directly inside COMPLEX-COMPARAM with
    /// no wrapper, unlike the COMPARAMS lists elsewhere.
    /// </summary>
    [XmlElement("COMPARAM")]
    public ComParam[] COMPARAMS { get; set; }
  }


  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class ComParamSubset : BaseDocInfoContainer {
    [XmlAttribute, ReadOnly(true)]
    public string CATEGORY { get; set; }

    [XmlArrayItem("COMPARAM")]
    public ComParam[] COMPARAMS { get; set; }

    [XmlArray("COMPLEX-COMPARAMS"), XmlArrayItem("COMPLEX-COMPARAM")]
    public ComplexComParam[] COMPLEX_COMPARAM { get; set; }

    [XmlArray("DATA-OBJECT-PROPS"), XmlArrayItem("DATA-OBJECT-PROP")]
    public DataObjectProp[] DATA_OBJECT_PROPS { get; set; }

    [XmlElement("UNIT-SPEC")]
    public UnitSpec UNIT_SPEC { get; set; }
  }

  /// <summary>
  /// Each IdRef subclass differs only in the XmlType name it carries into the XML.
  /// </summary>
  [XmlType("PROTOCOL-REF")]
  public sealed class ProtocolRef : IdRef { }

  [XmlType("FUNCTIONAL-GROUP-REF")]
  public sealed class FunctionalGroupRef : IdRef { }

  [XmlType("ECU-SHARED-DATA-REF")]
  public sealed class EcuSharedDataRef : IdRef { }

  public struct NotInheritedDiagComm : IBuildReferences {
    [XmlElement("DIAG-COMM-SNREF"), Browsable(false)]
    public SnRef DIAG_COMM_SNREF { get; set; }
    [XmlIgnore]
    public DiagService DiagCommRef { get; set; }

    /// <summary>
    /// Resolves by short name through the root's mDiagCommSNDict rather than by id, so the
    /// dictionary must be filled before this runs.
    /// </summary>
    public void buildRefs(ODXRoot odx) {
      // A reference lacking a short name or naming no known service is skipped and then reported
      // below as failed.
      if (DIAG_COMM_SNREF != null && DIAG_COMM_SNREF.SHORT_NAME != null && odx.mDiagCommSNDict.TryGetValue(DIAG_COMM_SNREF.SHORT_NAME, out DiagService service)) {
        DiagCommRef = service;
      }
      if (DiagCommRef == null) {
        odx.onFailedRefMessage(this, DIAG_COMM_SNREF, MessageType.Error);
      }
    }
  }


  [XmlType("BASE-VARIANT-REF")]
  public sealed class BaseVariantRef : IdRef {
    [XmlArray("NOT-INHERITED-DIAG-COMMS"), XmlArrayItem("NOT-INHERITED-DIAG-COMM")]
    public List<NotInheritedDiagComm> NOT_INHERITED_DIAG_COMMS { get; set; }
  }


}
