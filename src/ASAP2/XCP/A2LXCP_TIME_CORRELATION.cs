/*
 * Reads the DAQ_TIMESTAMPS_RELATE_TO setting of a time correlation block.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// Time correlation settings; the clocks are CLOCK child blocks.
    /// </summary>
    public sealed class A2LXCP_TIME_CORRELATION : A2LXCP_NODE
    {
        internal A2LXCP_TIME_CORRELATION(int startLine) : base(startLine) { }

        /// <summary>
        /// XCP_SLAVE_CLOCK or ECU_CLOCK.
        /// </summary>
        [XmlAttribute, Category(CATEGORY_DATA)]
        public string DAQTimestampsRelateTo { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int i = startIndex;
            // There are no positional values, so the whole list is scanned. The loop stops one
            // before the end so the keyword has a value. That value stays raw text, and is null if
            // the keyword is absent.
            while (i < parameterList.Count - 1)
                if (parameterList[i++] == A2LC_DAQ_TIMESTAMPS_RELATE_TO)
                    DAQTimestampsRelateTo = parameterList[i++];
            return true;
        }
    }
}
