/*
 * Reads one ECU state from six positional tokens. It also holds the isAllowed rule, which the
 * memory access entries of a state use to turn availability tokens into booleans.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// One ECU state: number, name and the availability of CAL, DAQ, STIM and PGM; the memory
    /// accesses are MEMORY_ACCESS child blocks.
    /// </summary>
    public sealed class A2LXCP_ECU_STATES_STATE : A2LXCP_NODE
    {
        internal A2LXCP_ECU_STATES_STATE(int startLine) : base(startLine) { }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public byte StateNo { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public string StateName { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public bool CALAvailable { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public bool DAQAvailable { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public bool STIMAvailable { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public bool PGMAvailable { get; set; }

        /// <summary>
        /// e.g. CAL_AVAILABLE gives true, CAL_NOT_AVAILABLE false.
        /// </summary>
        internal static bool isAllowed(string token) => !token.Contains("_NOT_");

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            // The order is fixed: number, name, then CAL, DAQ, STIM and PGM availability. With
            // startIndex 0 the PGM token is entry 5, and any further tokens are not read here.
            int i = startIndex;
            StateNo = (byte)parameterList[i++].parse2IntVal();
            // The name is kept as the raw token, without any lookup.
            StateName = parameterList[i++];
            // Only the substring _NOT_ decides; casing and the rest of the token are not checked.
            CALAvailable = isAllowed(parameterList[i++]);
            DAQAvailable = isAllowed(parameterList[i++]);
            STIMAvailable = isAllowed(parameterList[i++]);
            PGMAvailable = isAllowed(parameterList[i++]);
            return true;
        }
    }
}
