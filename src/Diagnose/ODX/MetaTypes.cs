/*
 * Defines value types and base classes for data object properties: the physical type, a dynamic
 * length field, and the property with its conversion, coded type, constraint and unit. It also
 * holds the numeric limits shared by internal and scale constraints. Limits are read from XML as
 * text and kept as doubles. Scale constraint validity is mapped between the XML's hyphenated
 * spelling and enum names.
 */
using bravelia.Helpers;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public struct PhysicalType // PHYSICAL_CONST_FIELD
    {
        [XmlAttribute("BASE-DATA-TYPE")]
        public BaseDataType BASE_DATA_TYPE { get; set; }

        [XmlAttribute("DISPLAY-RADIX")]
        public string DISPLAY_RADIX { get; set; }

        [DefaultValue(0)]
        public int PRECISION { get; set; }

        /// <summary>
        /// The expandable property grid shows this as the collapsed text, so the base data type
        /// alone stands for the struct.
        /// </summary>
        public override string ToString()
        {
            return BASE_DATA_TYPE.ToString();
        }
    }

    /// <summary>
    /// Adds an offset and a DETERMINE-NUMBER-OF-ITEMS block to the inherited basic structure
    /// reference.
    /// </summary>
    public sealed class DynamicLengthField : EndOfPDUField
    {
        public long OFFSET { get; set; }

        [XmlElement("DETERMINE-NUMBER-OF-ITEMS")]
        public DetermineNumberOfItems DETERMINE_NUMBER_OF_ITEMS { get; set; }
    }

    // DATA_OBJECT_PROP_TYPES -----------------------------------------
    // ----------------------------------------------------------------

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DataObjectProp : NamedDescId, IBuildReferences
    {
        [XmlElement("COMPU-METHOD")]
        public CompuMethod COMPU_METHOD { get; set; }

        [XmlElement("DIAG-CODED-TYPE")]
        public DiagCodedTypeBase DIAG_CODED_TYPE { get; set; }

        [XmlElement("PHYSICAL-TYPE")]
        public PhysicalType PHYSICAL_TYPE { get; set; }

        [XmlElement("INTERNAL-CONSTR")]
        public InternalConstr INTERNAL_CONSTR { get; set; }

        [XmlElement("UNIT-REF"), Browsable(false)]
        public IdRef UNIT_REF { get; set; }

        [XmlIgnore]
        public Unit UnitRef { get; set; }

        /// <summary>
        /// A missing UNIT-REF is accepted silently, and only a given reference that fails to
        /// resolve warns; virtual so subclasses can resolve further references.
        /// </summary>
        public virtual void buildRefs(ODXRoot odx)
        {
            UnitRef = odx.getValue<Unit>(UNIT_REF, true);
            if (UnitRef == null && UNIT_REF != null)
                odx.onFailedRefMessage(this, UNIT_REF, MessageType.Warning);
        }
    }

    public abstract class LimitBase : IDescription
    {
        [XmlAnyElement("DESC"), Browsable(false)]
        public System.Xml.XmlNode DESC { get; set; }

        /// <summary>
        /// Empty or missing text becomes 0; a missing limit leaves its ...Specified false, so it
        /// stays missing on save. Output is written invariant-culture so it round-trips.
        /// </summary>
        [XmlElement("LOWER-LIMIT"), Browsable(false)]
        public string LOWER_LIMIT { get { return LowerLimit.ToString(System.Globalization.CultureInfo.InvariantCulture); } set { LowerLimit = string.IsNullOrEmpty(value) ? 0 : value.parse2DoubleVal(true); } }

        [XmlIgnore, Browsable(false)]
        public bool LOWER_LIMITSpecified { get; set; }

        /// <summary>
        /// Follows the same empty-to-0 and invariant-culture rules as LOWER_LIMIT; for instance
        /// UpperLimit 0.5 is written as "0.5", never "0,5".
        /// </summary>
        [XmlElement("UPPER-LIMIT"), Browsable(false)]
        public string UPPER_LIMIT { get { return UpperLimit.ToString(System.Globalization.CultureInfo.InvariantCulture); } set { UpperLimit = string.IsNullOrEmpty(value) ? 0 : value.parse2DoubleVal(true); } }

        [XmlIgnore, Browsable(false)]
        public bool UPPER_LIMITSpecified { get; set; }

        [XmlIgnore]
        public double LowerLimit { get; set; }

        [XmlIgnore]
        public double UpperLimit { get; set; }

        /// <summary>
        /// Exposes DESC's inner XML as editable text, empty when no DESC exists; setting it
        /// rebuilds the node through ODXFile.
        /// </summary>
        [XmlIgnore, Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public string Description { get { return DESC == null ? string.Empty : DESC.InnerXml; } set { DESC = ODXFile.buildXmlNodeFromHtmlText(DESC, value); } }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class InternalConstr : LimitBase
    {
        [XmlArray("SCALE-CONSTRS")]
        [XmlArrayItem("SCALE-CONSTR")]
        public ScaleConstr[] SCALE_CONSTRS { get; set; }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class ScaleConstr : LimitBase
    {
        [XmlElement("SHORT-LABEL")]
        public string SHORT_LABEL { get; set; }

        /// <summary>
        /// A field rather than a property, since the VALIDITY_ setter passes it to Enum.TryParse by
        /// out.
        /// </summary>
        public ValidType mValidity;
        /// <summary>
        /// The XML spells validity with hyphens and the enum uses underscores, so a value A-B maps
        /// to member A_B and back; text naming no member makes TryParse leave the enum's default
        /// value.
        /// </summary>
        [XmlAttribute("VALIDITY"), Browsable(false)]
        public string VALIDITY_ { get { return Validity.ToString().Replace('_', '-'); } set { Enum.TryParse<ValidType>(value.Replace('-', '_'), out mValidity); } }

        [XmlIgnore, DefaultValue(ValidType.VALID)]
        public ValidType Validity { get { return mValidity; } set { mValidity = value; } }
    }
}
