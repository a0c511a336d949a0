/*
 * Base for CCP nodes that hides Name from XML and from editing, and turns a scaling unit and a
 * rate into cycle-time text.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using static bravelia.ASAP2.Properties.Resources;

namespace bravelia.ASAP2.CCP
{
    public abstract class A2LCCP_NODE : A2LNODE
    {
        internal A2LCCP_NODE(int startLine) : base(startLine)
        {
        }
        protected internal A2LCCP_NODE(A2LCCP_NODE node, A2LNODE parent) : base(node, parent)
        {
        }
        [XmlIgnore]
        [ReadOnly(true)]
        public override string Name { get => base.Name; set => base.Name = value; }

        public static string getCycleTime(CCP_SCALING_UNIT scalingUnits, uint rate)
        {
            if (rate == 0) return strNonCyclic;
            // Units with a numeric value of 100 or more are rate units: rate 1 gives the unit name
            // alone, and rate 3 gives "3*" followed by the name.
            bool hasRateUnit = (ushort)scalingUnits >= 100;
            if (hasRateUnit)
            {
                if (rate <= 1) return scalingUnits.ToString();
                return string.Format("{0}*{1}", rate, scalingUnits.ToString());
            }
            // The name minus its first character must match RESOLUTION_MATCH with an integer in
            // group 1, or int.Parse throws; for example, groups "10" and "MS" with rate 5 give
            // "50ms".
            var m = System.Text.RegularExpressions.Regex.Match(scalingUnits.ToString().Substring(1), RESOLUTION_MATCH);
            return string.Format("{0}{1}", int.Parse(m.Groups[1].Value) * rate, m.Groups[2].Value.ToLower());
        }

    }

}
