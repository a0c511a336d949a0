/*
 * Holds three seed-and-key library names, read by position in a fixed order (calibration, data
 * acquisition, then programming) and kept exactly as given.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2.CCP
{
    /// <summary>
    /// Seed &amp; key libraries for calibration, data acquisition and programming.
    /// </summary>
    public sealed class A2LCCP_SEED_KEY : A2LCCP_NODE
    {
        internal A2LCCP_SEED_KEY(int startLine) : base(startLine) { }

        [XmlAttribute, Category("Data")]
        public string CalDLL { get; set; }

        [XmlAttribute, Category("Data")]
        public string DAQDLL { get; set; }

        [XmlAttribute, Category("Data")]
        public string PgmDLL { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int p = startIndex;
            // No keyword tells the three tokens apart, so their order alone decides which library
            // serves which purpose.
            CalDLL = parameterList[p++];
            DAQDLL = parameterList[p++];
            PgmDLL = parameterList[p++];
            return true;
        }
    }
}
