/*
 * A parameter container that also carries the numeric values listed under DTC-VALUES.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    public sealed class EnvDataParamContainer : ParamContainer // ENV_DATA
    {
        [XmlArray("DTC-VALUES")]
        [XmlArrayItem("DTC-VALUE")]
        public List<uint> DTCs { get; set; }
    }
}
