/*
 * Describes diagnostic trouble codes and a data object property that collects them into a lookup
 * keyed by numeric trouble code. The codes can be inline or referenced, and the lookup is built
 * during data initialisation.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// TROUBLE_CODE is the key DtcDop maps on; DISPLAY_TROUBLE_CODE and TEXT are kept as read.
    /// </summary>
    public sealed class Dtc : NamedId
    {
        [XmlElement("TROUBLE-CODE")]
        public int TROUBLE_CODE { get; set; }

        [XmlElement("DISPLAY-TROUBLE-CODE")]
        public string DISPLAY_TROUBLE_CODE { get; set; }

        public string TEXT { get; set; }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class DtcDop : DataObjectProp, IInitData
    {
        [XmlArray("DTCS")]
        [XmlArrayItem("DTC", typeof(Dtc))]
        [XmlArrayItem("DTC-REF", typeof(IdRef))]
        [Browsable(false)]
        public List<object> DTCS_ { get; set; }
        
        [XmlIgnore]
        public Dictionary<int, Dtc> Dtcs { get; private set; }

        void IInitData.initData(ODXRoot odx)
        {
            // Rebuilt on each call; inline and referenced DTCs share one map, and a repeated
            // TROUBLE_CODE keeps the entry met last in DTCS_ order.
            Dtcs = new Dictionary<int, Dtc>();

            foreach (var d in DTCS_)
            {
                if (d is Dtc dtc)
                    Dtcs[dtc.TROUBLE_CODE] = dtc;
                else if (d is IdRef idRef)
                {
                    var pDtc = odx.getValue<Dtc>(idRef, true);
                    Dtcs[pDtc.TROUBLE_CODE] = pDtc;
                }
            }
        }
    }
}
