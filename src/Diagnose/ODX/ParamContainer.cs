/*
 * Base for parameter containers; initialisation registers named parameters in the root's
 * short-name map and orders them by byte position.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class ParamContainer : NamedDescId // COMMON_STRUCTURE, DTC_STRUCT, END_OF_PDU, STRUCTURE
    {
        public ParamContainer() { }

        [XmlArrayItem("PARAM", typeof(ParBase))]
        public List<ParBase> PARAMS { get; set; }

        public sealed override void initialize(ODXRoot odx)
        {
            base.initialize(odx);
            if (PARAMS != null)
            {
                // The map spans the whole root, so a short name reused anywhere keeps the
                // parameter registered last.
                foreach (var p in PARAMS)
                    if (p.SHORT_NAME != null)
                        odx.mParamSNDict[p.SHORT_NAME] = p;
                // Sorts in place, so the list, and any later save, follows byte position rather
                // than file order.
                PARAMS.Sort(ParBase.SortByBytePos);
            }
        }
    }
}
