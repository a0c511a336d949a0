/*
 * Two shapes for unit data: UnitSpec mirrors the XML arrays of units and physical dimensions,
 * while UnitSpecs holds growable lists of the same items, created empty.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    public sealed class UnitSpecs
    {
        public readonly List<Unit> Units = new List<Unit>();

        public readonly List<PhysicalDimension> PhysicalDimensions = new List<PhysicalDimension>();
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class UnitSpec
    {
        [XmlArrayItem("UNIT")]
        public Unit[] UNITS { get; set; }

        [XmlArray("PHYSICAL-DIMENSIONS")]
        [XmlArrayItem("PHYSICAL-DIMENSION")]
        public PhysicalDimension[] PHYSICAL_DIMENSIONS { get; set; }
    }
}
