using bravelia.ASAP2.Properties;
using bravelia.Helpers;
using bravelia.ASAP2.Helpers;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// Base class for XCP IF_DATA description.
    /// </summary>
    public class A2LXCP_NODE : A2LNODE
    {
        /// <summary>
        /// Constructor for clone.
        /// </summary>
        protected internal A2LXCP_NODE() { }

        /// <summary>
        /// Constructor for clone.
        /// </summary>
        protected internal A2LXCP_NODE(A2LXCP_NODE node, A2LNODE parent) : base(node, parent) { }

        /// <summary>
        /// Creates a new XCP node with corresponding line number in file.
        /// </summary>
        internal A2LXCP_NODE(int startLine) : base(startLine) { }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            return true;
        }

        protected const string XCPPLusDesc = "Requires IF_DATA defined as XCPplus";
        protected internal const string CATEGORY_DATA = "Data";
        protected internal const string CATEGORY_DATA_XCPpLUS = "Data.XCPpLus";
        protected internal const string A2LC_BLOCK = "BLOCK";

        /// <summary>
        /// Parses the supported communication modes starting at the given parameter index.
        /// </summary>
        /// <returns>The parsed communication modes.</returns>
        protected static XCPCommModes getCommModes(A2LXCP_NODE node, A2LParser parser, ref List<string> parameterList, ref int i)
        {
            var commModesSupported = new XCPCommModes();
            // The index moves past this token even when it is not BLOCK; in that case the result
            // stays at the all-default struct.
            if (parameterList[i++] == A2LC_BLOCK)
            {
                while (i < parameterList.Count)
                {
                    var mode = parameterList[i++].parseEnum<XCP_BLOCK_MODE>(parser);
                    // The first token that does not parse as a block mode ends the list, and it is
                    // pushed back so the caller reads it as the next keyword.
                    if (mode == XCP_BLOCK_MODE.NotSet)
                    {
                        i--;
                        break;
                    }
                    else
                        commModesSupported.CommMode |= mode;

                    switch (mode)
                    {
                        case XCP_BLOCK_MODE.MASTER:
                            // MASTER is followed by two values in fixed order, MaxBS and then
                            // MinST; both casts to byte wrap values above 255 instead of clamping
                            // them.
                            commModesSupported.MaxBS = (byte)parameterList[i++].parse2IntVal();
                            commModesSupported.MinST = (byte)parameterList[i++].parse2IntVal();
                            break;
                        case XCP_BLOCK_MODE.INTERLEAVED:
                            // INTERLEAVED is followed by a single queue size value.
                            commModesSupported.QueueSize = (byte)parameterList[i++].parse2IntVal();
                            break;
                    }
                }
            }
            return commModesSupported;
        }

        public static string getCycleTime(XCP_TIMESTAMP_RESOLUTION res, byte timeCycle)
        {
            // A cycle of zero means no cyclic timing, so no resolution is parsed at all.
            if (timeCycle == 0)
                return Resources.strNonCyclic;
            // The first character of the enum name is dropped before matching; group 1 holds the
            // numeric factor and group 2 the unit.
            var m = Regex.Match(res.ToString().Substring(1), RESOLUTION_MATCH);
            // The factor is multiplied by the cycle count and the unit is lowercased, so a factor
            // of 10 with 5 cycles gives 50 followed by the unit.
            return $"{int.Parse(m.Groups[1].Value) * timeCycle}{m.Groups[2].Value.ToLower()}";
        }
    }

    /// <summary>
    /// Base class for XCP IF_DATA identified by unique name.
    /// </summary>
    public abstract class A2LXCP_NAMEDNODE : A2LXCP_NODE
    {
        protected internal A2LXCP_NAMEDNODE(int startLine) : base(startLine) { }


        /// <summary>
        /// The unique name of the A2LXCP_NAMEDNODE.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        [System.ComponentModel.Category("Data")]
        [System.ComponentModel.Description("The unique name of the A2LXCP_NAMEDNODE.")]
        public sealed override string Name { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            // The name is always read from the first parameter at startIndex.
            base.onInitFromParameter(parser, ref parameterList, startIndex);
            Name = parameterList[startIndex];
            return true;
        }
    }

    /// <summary>
    /// Mapping of object to its used event.
    /// </summary>
    public struct DAQAndEvt
    {
        public readonly A2LXCP_DAQ_LIST DAQList;
        public readonly A2LXCP_EVENT Evt;

        /// <summary>
        /// Creates the mapping struct.
        /// </summary>
        public DAQAndEvt(A2LXCP_DAQ_LIST daqList, A2LXCP_EVENT evt)
        {
            DAQList = daqList;
            Evt = evt;
        }
    }
}
