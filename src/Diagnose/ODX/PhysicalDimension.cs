/*
 * A named physical dimension given as integer exponents of the seven SI base quantities; a speed,
 * for example, has LENGTH_EXP 1 and TIME_EXP -1 with the others 0.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class PhysicalDimension : NamedDescId
    {
        /// <summary>
        /// DefaultValue(0) on each exponent lets XmlSerializer omit zero exponents when writing.
        /// </summary>
        [XmlElement("TIME-EXP"), DefaultValue(0)]
        public int TIME_EXP { get; set; }

        [XmlElement("LENGTH-EXP"), DefaultValue(0)]
        public int LENGTH_EXP { get; set; }

        [XmlElement("MOLAR-AMOUNT-EXP"), DefaultValue(0)]
        public int MOLAR_AMOUNT_EXP { get; set; }

        [XmlElement("MASS-EXP"), DefaultValue(0)]
        public int MASS_EXP { get; set; }

        [XmlElement("CURRENT-EXP"), DefaultValue(0)]
        public int CURRENT_EXP { get; set; }

        [XmlElement("LUMINOUS-INTENSITY-EXP"), DefaultValue(0)]
        public int LUMINOUS_INTENSITY_EXP { get; set; }

        [XmlElement("TEMPERATURE-EXP"), DefaultValue(0)]
        public int TEMPERATURE_EXP { get; set; }
    }
}
