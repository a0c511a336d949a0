/*
 * Holds event references for DAQ. A2LXCP_DAQ_EVENT is a named node that either matches the
 * VARIABLE keyword and collects nothing, or gathers EVENT numbers into an array. A2LXCP_EVENT_LIST
 * collects EVENT numbers into an ordered list without duplicates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP
{
    public sealed class A2LXCP_DAQ_EVENT : A2LXCP_NAMEDNODE
    {
        internal A2LXCP_DAQ_EVENT(int startLine) : base(startLine) { }

        [Category(CATEGORY_DATA)]
        [Description("Events of a fixed event list.")]
        public ushort[] Events { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            // The base call fills Name before it is compared. Its return value is ignored.
            _ = base.onInitFromParameter(parser, ref parameterList, startIndex);
            // StrictParsing selects a case-sensitive comparison; otherwise case is ignored.
            if (Name.Equals(A2LC_VARIABLE, parser.StrictParsing ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Events
            HashSet<ushort> laEvent = [];
            // Scanning starts one token past startIndex, skipping the token at startIndex.
            int j = 1 + startIndex;
            // Stopping at Count - 1 makes sure a value token follows any EVENT keyword that is
            // read.
            while (j < parameterList.Count - 1)
            {
                if (parameterList[j++] == A2LC_EVENT)
                {
                    _ = laEvent.Add((ushort)parameterList[j++].parse2IntVal());
                }
            }
            // Events stays null when no EVENT keyword was found. Duplicates are removed by the
            // set, but the array order follows the HashSet's enumeration order.
            if (laEvent.Count > 0)
            {
                Events = new ushort[laEvent.Count];
                laEvent.CopyTo(Events);
            }
            return true;
        }
    }

    public sealed class A2LXCP_EVENT_LIST : A2LXCP_NODE
    {

        internal A2LXCP_EVENT_LIST(int startLine) : base(startLine) { }

        [Category(CATEGORY_DATA)]
        [Description("Events of a fixed event list.")]
        public List<ushort> Events { get; set; } = [];

        /// <summary>
        /// Keeps the first occurrence of each event number in file order. The Contains check is a
        /// linear scan per added value.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int j = startIndex;
            while (j < parameterList.Count - 1)
            {
                if (parameterList[j++] == A2LC_EVENT)
                {
                    ushort evt = (ushort)parameterList[j++].parse2IntVal();
                    if (!Events.Contains(evt))
                    {
                        Events.Add(evt);
                    }
                }
            }
            return true;
        }
    }
}
