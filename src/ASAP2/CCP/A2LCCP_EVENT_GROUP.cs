/*
 * Reads an event group: the name and short name by position, then the token after each RASTER
 * keyword, added to Rasters as a channel number in input order.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.CCP
{
    /// <summary>
    /// A group of event channels: name, short name and the RASTER numbers.
    /// </summary>
    public sealed class A2LCCP_EVENT_GROUP : A2LCCP_NODE
    {
        internal A2LCCP_EVENT_GROUP(int startLine) : base(startLine) { }

        [XmlAttribute, Category("Data"), ReadOnly(true)]
        public override string Name { get; set; }

        [XmlAttribute, Category("Data")]
        public string NameShort { get; set; }

        [Category("Data")]
        public List<byte> Rasters { get; set; } = [];

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int p = startIndex;
            Name = parameterList[p++];
            NameShort = parameterList[p++];
            // Stopping one token short keeps the value read after a RASTER keyword inside the
            // list. Other tokens are skipped one at a time, and each number is narrowed to a byte.
            while (p < parameterList.Count - 1)
                if (parameterList[p++] == A2LC_RASTER)
                    Rasters.Add((byte)parameterList[p++].parse2IntVal());
            return true;
        }
    }
}
