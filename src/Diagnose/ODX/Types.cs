/*
 * Holds ODX functional classes, units, diag-coded types and computation methods used to turn raw
 * values into physical ones. Unit, DiagCodedTypePL and CompuMethod each do post-deserialization
 * work in buildRefs: the first two resolve id references through the root, and CompuMethod builds
 * a value-to-text table. CompuRationalCoeffs converts a raw value using numerator and denominator
 * coefficients. Enum-backed string properties swap hyphens and underscores so XML tokens map onto
 * enum member names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using bravelia.Helpers;


namespace bravelia.Diagnose.ODX {
  public sealed class FunctClass : NamedDescId, IComparable<FunctClass> {

    public int CompareTo(FunctClass other) {
      // Orders functional classes by their display strings with the default culture-sensitive
      // string comparison.
      return this.ToString().CompareTo(other.ToString());
    }
  }

  [TypeConverter(typeof(ExpandableObjectConverter))]
  public class Unit : NamedDescId, IBuildReferences {
    [XmlElement("DISPLAY-NAME")]
    public string DISPLAY_NAME { get; set; }

    [XmlElement("FACTOR-SI-TO-UNIT"), DefaultValue(0d)]
    public double FACTOR { get; set; }

    [XmlElement("OFFSET-SI-TO-UNIT"), DefaultValue(0d)]
    public double OFFSET { get; set; }

    [XmlElement("PHYSICAL-DIMENSION-REF"), Browsable(false)]
    public IdRef PHYSICAL_DIMENSION_REF;
    [XmlIgnore]
    public PhysicalDimension PhsyicalDimensionRef { get; set; }

    public void buildRefs(ODXRoot odx) {
      PhsyicalDimensionRef = odx.getValue<PhysicalDimension>(PHYSICAL_DIMENSION_REF, true);
      // A unit with no dimension reference is accepted; only a reference that is given but
      // unresolved is reported.
      if (PhsyicalDimensionRef == null && PHYSICAL_DIMENSION_REF != null) {
        odx.onFailedRefMessage(this, PHYSICAL_DIMENSION_REF, MessageType.Error);
      }
    }

    public override string ToString() {
      // Shows the display name when present, otherwise the inherited display string.
      return string.IsNullOrEmpty(DISPLAY_NAME) ? base.ToString() : DISPLAY_NAME;
    }
  }


  #region Diag Coded Types

  [TypeConverter(typeof(ExpandableObjectConverter))]
  public abstract class DiagCodedTypeBase
  {
    public DiagCodedTypeBase() {}

    [XmlAttribute("BASE-TYPE-ENCODING")]
    public string BASE_TYPE_ENCODING { get; set; }

    [XmlAttribute("BASE-DATA-TYPE")]
    public BaseDataType BASE_DATA_TYPE { get; set; }

    public sealed override string ToString() {
      // Returns the XML type name of the concrete subclass by taking its first custom attribute as
      // an XmlTypeAttribute. For DiagCodedTypeStd this gives "STANDARD-LENGTH-TYPE".
      return (GetType().GetCustomAttributes(false)[0] as XmlTypeAttribute).TypeName;
    }
  }

  [XmlType("STANDARD-LENGTH-TYPE")]
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class DiagCodedTypeStd : DiagCodedTypeBase {
    public DiagCodedTypeStd() {
      // True is the default byte order, matching DefaultValue, so absent attributes read as
      // high-low.
      IS_HIGHLOW_BYTE_ORDER = true;
    }

    [XmlAttribute("IS-HIGHLOW-BYTE-ORDER"), DefaultValue(true)]
    public bool IS_HIGHLOW_BYTE_ORDER { get; set; }

    [XmlElement("BIT-LENGTH"), DefaultValue(typeof(ulong), "0")]
    public ulong BIT_LENGTH { get; set; }
  }

  [XmlType("MIN-MAX-LENGTH-TYPE")]
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class DiagCodedTypeMinMax : DiagCodedTypeBase {
    [XmlAttribute("IS-HIGHLOW-BYTE-ORDER"), DefaultValue(true)]
    public bool IS_HIGHLOW_BYTE_ORDER { get; set; } = true;

    [XmlAttribute("TERMINATION"), Browsable(false)]
    public string TERMINATION_ {
      // A token such as A-B maps to the enum member A_B and back. An unparsable token leaves the
      // default enum value, because TryParse writes default on failure.
      get { return mType.ToString().Replace('_','-'); }
      set {
        Enum.TryParse(value.Replace('-','_'), out mType);
      }
    }

    [XmlElement("MAX-LENGTH")]
    public int MAX_LENGTH { get; set; }

    [XmlElement("MIN-LENGTH")]
    public int MIN_LENGTH { get; set; }

    private TerminationType mType;

    [XmlIgnore]
    public TerminationType Termination {
      get { return mType; }
      set { mType = value; }
    }
  }

  [XmlType("LEADING-LENGTH-INFO-TYPE")]
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class DiagCodedTypeLL : DiagCodedTypeBase { }

  [XmlType("PARAM-LENGTH-INFO-TYPE")]
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class DiagCodedTypePL : DiagCodedTypeBase {
    [XmlElement("LENGTH-KEY-REF"), Browsable(false)]
    public IdRef LENGTH_KEY_REF { get; set; }
    [XmlIgnore]
    public ParLength LengthKeyRef { get; set; }

    /// <summary>
    /// Resolves the length-key reference to a ParLength that registered itself in initialize. A
    /// failed lookup is reported as an error and leaves LengthKeyRef null.
    /// </summary>
    public void buildRefs(ODXRoot odx) {
      LengthKeyRef = odx.getValue<ParLength>(LENGTH_KEY_REF, true);
      if (LengthKeyRef == null) {
        odx.onFailedRefMessage(this, LENGTH_KEY_REF, MessageType.Error);
      }
    }

  }

  #endregion

  #region Compu Methods

  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class CompuRationalCoeffs
  {
    [XmlElement("SHORT-LABEL")]
    public string SHORT_LABEL { get; set; }

    [XmlArray("COMPU-NUMERATOR"), XmlArrayItem("V", typeof(double))]
    public double[] NUMERATOR { get; set; }

    [XmlArray("COMPU-DENOMINATOR"), XmlArrayItem("V", typeof(double))]
    public double[] DENOMINATOR { get; set; }

    public double toPhysical(double rawValue) {
      // Two coefficients are an offset and a factor over the first denominator (1 if absent), so
      // with [10, 0.5] a raw 30 gives (10 + 0.5 * 30) / 1 = 25.
      if (NUMERATOR?.Length == 2) {
        return (NUMERATOR[0] + NUMERATOR[1] * rawValue) / (DENOMINATOR?[0] ?? 1);
      } else if(NUMERATOR?.Length == 3) {
        if (DENOMINATOR?.Length == 3) {
          try { 
            //https://www.geeksforgeeks.org/program-root-quadratic-equation/
            double a = DENOMINATOR[0] * rawValue - NUMERATOR[0];
            double b = DENOMINATOR[1] * rawValue - NUMERATOR[1];
            double c = DENOMINATOR[2] * rawValue - NUMERATOR[2];

            if(a==0 || double.IsNaN(a) || double.IsInfinity(a)) {
              return -c / b;
            }

            var d = Math.Sqrt((b * b) - (4d * a * c));
            var den = 2d * a;

            var sol1 = ((-b + d) / den);
            return sol1;
          }catch{ }
        }
      }
      // Any other coefficient count, or three numerators without three denominators, returns the
      // raw value unchanged.
      return rawValue;
    }
  }


  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class CompuScale : LimitBase {
    [XmlElement("SHORT-LABEL")]
    public string SHORT_LABEL { get; set; }

    [XmlArray("COMPU-INVERSE-VALUE"),
    XmlArrayItem("V", typeof(double)), XmlArrayItem("VT", typeof(string))]
    public object[] COMPU_INVERSE_VALUE { get; set; } //enum V or VT (single value)

    [XmlArray("COMPU-CONST"),
    XmlArrayItem("V", typeof(double)), XmlArrayItem("VT", typeof(string))]
    public object[] COMPU_CONST { get; set; } //enum V or VT (single value)

    [XmlElement("COMPU-RATIONAL-COEFFS")]
    public CompuRationalCoeffs COMPU_RATIONAL_COEFFS { get; set; }
  }

  [TypeConverter(typeof(ExpandableObjectConverter))]
  public sealed class CompuInternalToPhys
  {
    [XmlArray("COMPU-SCALES"), XmlArrayItem("COMPU-SCALE"),
    Description("Valid for non-identity compu methods.")]
    public CompuScale[] COMPU_SCALES { get; set; }           //max occurs depends on compu method
  }

  [TypeConverter(typeof(ExpandableObjectConverter))]
  public class CompuMethod : IBuildReferences {
    private CMCategory mType;

    [Browsable(false)]
    public string CATEGORY {
      // Same hyphen/underscore mapping as TERMINATION_; an unknown category leaves the default
      // enum value.
      get { return mType.ToString().Replace('_','-'); }
      set {
        Enum.TryParse(value.Replace('-','_'), out mType);
      }
    }
    
    [XmlElement("COMPU-INTERNAL-TO-PHYS")]
    public CompuInternalToPhys COMPU_INTERNAL_TO_PHYS { get; set; }

    [XmlIgnore]
    public CMCategory Type {
      get { return mType; }
      set { mType = value; }
    }


    [XmlIgnore]
    public Dictionary<long, string> TextTable { get; private set; }

    public void buildRefs(ODXRoot odx) {
      // Only the TEXTTABLE category builds a table; otherwise TextTable stays null. Each key is
      // the scale's LowerLimit rounded with Math.Round's default to-even rule (2.5 gives 2, 3.5
      // gives 4). Each value is the first COMPU_CONST entry cast to string, and a later scale with
      // the same key overwrites an earlier one.
      if (mType == CMCategory.TEXTTABLE) {
        if (COMPU_INTERNAL_TO_PHYS.COMPU_SCALES != null) {
          TextTable = new Dictionary<long, string>();
          foreach (var scale in COMPU_INTERNAL_TO_PHYS.COMPU_SCALES) {
            TextTable[(long)Math.Round(scale.LowerLimit, 0)] = (string)scale.COMPU_CONST[0];
          }
        }
      }
    }

    public override string ToString() {
      // Displays the category in its hyphenated XML form.
      return CATEGORY;
    }
  }
  #endregion
}
