/*
 * Models ODX parameter kinds as an XmlSerializer class hierarchy, with XmlType giving each
 * subclass its XML type name. ParBase supplies names, the HTML description, the display string and
 * an ordering by byte then bit position. ParBaseDef and ParSystem carry those positions. Kinds
 * holding a DOP-REF resolve it in buildRefs against the root and report failures as errors.
 * ParIdBase registers itself under its ID in initialize, and LENGTH-KEY parameters can only be
 * found later by id references (such as a PARAM-LENGTH-INFO-TYPE's LENGTH-KEY-REF) once that
 * registration is done.
 */
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Xml;
using System.Xml.Serialization;


namespace bravelia.Diagnose.ODX {
  #region ParamTypes

  [TypeConverter(typeof(ExpandableObjectConverter))]
  public abstract class ParBase : IDescription {
    [XmlAnyElement("DESC"), Browsable(false)]
    public XmlNode DESC { get; set; }

    [XmlElement("SHORT-NAME")]
    public string SHORT_NAME { get; set; }

    [XmlElement("LONG-NAME")]
    public string LONG_NAME { get; set; }

    [XmlIgnore, Editor(typeof(MultilineStringEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public string Description {
      // Exposes the DESC node's inner XML as text, giving an empty string when there is no DESC.
      // The setter rebuilds the node from the text, passing the current node along.
      get => DESC == null ? string.Empty : DESC.InnerXml;
      set {
        DESC = ODXFile.buildXmlNodeFromHtmlText(DESC, value);
      }
    }

    public override string ToString() {
      // Prefers the long name for display and falls back to the short name when the long name is
      // null or empty.
      return string.IsNullOrEmpty(LONG_NAME) ? SHORT_NAME : LONG_NAME;
    }

    /// <summary>
    /// Sorts by ByteIndex and BitIndex
    /// </summary>
    internal static int SortByBytePos(ParBase p1, ParBase p2) {
      // Parameters without a position sort after positioned ones. Among positioned ones, byte
      // position decides and bit position breaks ties: byte 2 bit 0 against byte 2 bit 4 gives -1.
      if (!hasBytePos(p1)) {
        return 1;
      } else if (!hasBytePos(p2)) {
        return -1;
      }
      int ret = bytePos(p1).CompareTo(bytePos(p2));
      if (ret == 0) {
        ret = bitPos(p1).CompareTo(bitPos(p2));
      }
      return ret;
    }

    /// <summary>
    /// Only ParBaseDef descendants and ParSystem carry positions; ParDynamic, for instance, does
    /// not.
    /// </summary>
    private static bool hasBytePos(ParBase p) => p is ParBaseDef || p is ParSystem;

    /// <summary>
    /// Callers check hasBytePos first, so the cast to ParBaseDef is reached only for ParBaseDef
    /// instances.
    /// </summary>
    private static uint bytePos(ParBase p) => p is ParSystem ? ((ParSystem)p).BYTE_POSITION : ((ParBaseDef)p).BYTE_POSITION;

    private static uint bitPos(ParBase p) => p is ParSystem ? ((ParSystem)p).BIT_POSITION : ((ParBaseDef)p).BIT_POSITION;
  }


  [XmlType("DYNAMIC")]
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class ParDynamic : ParBase {
    public ParDynamic() : base() { }
  }


  [XmlType("SYSTEM")]
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class ParSystem : ParBase, IBuildReferences {
    [XmlAttribute]
    public SysParmType SYSPARAM;

    [XmlElement("BYTE-POSITION")]
    public uint BYTE_POSITION { get; set; }

    [XmlElement("BIT-POSITION"), DefaultValue(typeof(byte), "0")]
    public uint BIT_POSITION { get; set; }

    [XmlElement("DOP-REF"), Browsable(false)]
    public IdRef DOP_REF { get; set; }
    [XmlIgnore]
    public Id       DopRef {get;set;}

    public void buildRefs(ODXRoot odx) {
      DopRef = odx.getValue<Id>(DOP_REF, true);
      if (DopRef == null) {
        odx.onFailedRefMessage(this, DOP_REF, MessageType.Error);
      }
    }

  }

  [TypeConverter(typeof(ExpandableObjectConverter))]
  public abstract class ParBaseDef : ParBase {
    [XmlAttribute]
    public string SEMANTIC;
    [XmlElement("BYTE-POSITION")]
    public uint BYTE_POSITION { get; set; }

    [XmlElement("BIT-POSITION"), DefaultValue(typeof(byte), "0")]
    public uint BIT_POSITION { get; set; }

    [XmlElement("PHYSICAL-DEFAULT-VALUE")]
    public string PHYSICAL_DEFAULT_VALUE { get; set; }
  }

  [XmlType("CODED-CONST")]
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class ParCodedConst : ParBaseDef {
    [XmlElement("CODED-VALUE")]
    public long CODED_VALUE { get; set; }

    [XmlElement("DIAG-CODED-TYPE")]
    public DiagCodedTypeBase DIAG_CODED_TYPE { get; set; }
  }

  [XmlType("MATCHING-REQUEST-PARAM")]
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class ParMatchRequestParam : ParBaseDef {
    [XmlElement("REQUEST-BYTE-POS")]
    public byte REQUEST_BYTE_POS { get; set; }
    [XmlElement("BYTE-LENGTH")]
    public byte BYTE_LENGTH { get; set; }
  }

  [XmlType("NRC-CONST")]
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class ParNrcConst : ParBaseDef {
    [XmlArray("CODED-VALUES"),XmlArrayItem("CODED-VALUE")]
    public List<long> CODED_VALUES { get; set; }

    [XmlElement("DIAG-CODED-TYPE")]
    public DiagCodedTypeStd DIAG_CODED_TYPE { get; set; }

    /// <summary>
    /// Takes the first coded value, truncated to a byte, or 0 when the list is null or empty. For
    /// example, a coded value of 305 yields 49.
    /// </summary>
    public byte getErrorCode() => (byte)(CODED_VALUES == null || CODED_VALUES.Count == 0 ? 0 : CODED_VALUES[0]);
  }

  [XmlType("RESERVED")]
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class ParReserved : ParBaseDef {
    public ParReserved() : base() {
      // Setting 8 here matches DefaultValue, so a reserved parameter without BIT-LENGTH spans 8
      // bits and an 8 is not written back out.
      BIT_LENGTH = 8;
    }
    [XmlElement("BIT-LENGTH"), DefaultValue(typeof(ulong), "8")]
    public ulong BIT_LENGTH { get; set; }
  }

  [XmlType("VALUE")]
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public class ParValue : ParBaseDef, IBuildReferences {
    [XmlElement("DOP-REF"), Browsable(false)]
    public IdRef DOP_REF { get; set; }
    [XmlIgnore]
    public Id       DopRef {get;set;}
    
    public void buildRefs(ODXRoot odx) {
      DopRef = odx.getValue<Id>(DOP_REF, true);
      if (DopRef == null) {
        odx.onFailedRefMessage(this, DOP_REF, MessageType.Error);
      }
    }
  }

  [XmlType("PHYS-CONST")]
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class ParPhysConst : ParValue {
    [XmlElement("PHYS-CONSTANT-VALUE")]
    public string PHYS_CONSTANT_VALUE { get; set; }
  }

  #endregion

  #region ParamTypes referenceable
  public abstract class ParIdBase : ParBaseDef, IId {
    [XmlAttribute, Browsable(false)]
    public string ID { get; set; }

    public void initialize(ODXRoot odx) {
      // Registers this parameter under its ID in the root's lookup, which is what lets id
      // references to it resolve, and keeps the root for later use.
      odx.setValue(ID, this);
      Odx = odx;
    }

    [XmlIgnore]
    public ODXRoot   Odx { get; private set; }
    
  }

  [XmlType("LENGTH-KEY")]
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class ParLength : ParIdBase, IBuildReferences {
    [XmlElement("DOP-REF"), Browsable(false)]
    public IdRef DOP_REF { get; set; }
    [XmlIgnore]
    public Id DopRef { get; set; }

    public void buildRefs(ODXRoot odx) {
      // Failure to resolve the data-object-prop reference is reported as an error and leaves
      // DopRef null.
      DopRef = odx.getValue<Id>(DOP_REF, true);
      if (DopRef == null) {
        odx.onFailedRefMessage(this, DOP_REF, MessageType.Error);
      }
    }
  }

  #endregion

}
