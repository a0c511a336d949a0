/*
 * Reads the checksum parameters: a procedure code and a maximum block length by position, then
 * scans the remaining tokens for the CHECKSUM_CALCULATION keyword, whose following token becomes
 * Calculation.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.CCP
{
    /// <summary>
    /// Checksum procedure of BUILD_CHKSUM, maximum block length and optional calculation mode.
    /// </summary>
    public sealed class A2LCCP_CHECKSUM_PARAM : A2LCCP_NODE
    {
        private const string A2LC_CHECKSUM_CALCULATION = "CHECKSUM_CALCULATION";

        internal A2LCCP_CHECKSUM_PARAM(int startLine) : base(startLine) { }

        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
        public ushort Procedure { get; set; }

        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCHexType))]
        public uint MaxBlockLength { get; set; }

        /// <summary>
        /// ACTIVE_PAGE or BIT_OR_WITH_OPT_PAGE.
        /// </summary>
        [XmlAttribute, Category("Data")]
        public string Calculation { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int p = startIndex;
            Procedure = (ushort)parameterList[p++].parse2IntVal();
            MaxBlockLength = (uint)parameterList[p++].parse2IntVal();
            // The loop stops one token short of the end, so a keyword always has a value token
            // after it, and a lone trailing keyword is skipped. Any other token is passed over one
            // at a time. For example, the tokens "CHECKSUM_CALCULATION", "ACTIVE_PAGE" set
            // Calculation to ACTIVE_PAGE.
            while (p < parameterList.Count - 1)
                if (parameterList[p++] == A2LC_CHECKSUM_CALCULATION)
                    Calculation = parameterList[p++];
            return true;
        }
    }
}
