/*
 * Represents a named frame of measurements parsed from an A2L file. onInitFromParameter reads the
 * name, description, scaling unit and rate, then collects the measurement names listed after
 * FRAME_MEASUREMENT. ReferencedNodes resolves those names against the project's measurement
 * dictionary and removes names that no longer resolve from References.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;

namespace bravelia.ASAP2
{
    public sealed class A2LFRAME : A2LNAMEDNODE, IA2LDescription
    {
        #region Properties

        [XmlAttribute(), Category(Cat_Data)]
        public string Description { get; set; }
        [XmlAttribute(), Category(Cat_Data)]
        public int ScalingUnit { get; set; }
        [XmlAttribute(), Category(Cat_Data)]
        public long Rate { get; set; }
        [Category(Cat_Data)]
        public List<string> References { get; set; }
        [XmlIgnore(), Category(Cat_Data), Description("The list of refenced nodes within the ASAP2 hierarchy.")]
        public A2LNODE[] ReferencedNodes
        {
            get
            {
                List<A2LNODE> list = new List<A2LNODE>(References?.Count ?? 0);
                if (References == null)
                    return list.ToArray();
                A2LPROJECT project = getParent<A2LPROJECT>();
                // Walks References backwards so RemoveAt does not shift entries still to be
                // visited, then reverses the result to restore list order. For example, [A, X, B]
                // with X unknown returns A and B and leaves References as [A, B].
                for (int i = References.Count - 1; i >= 0; i--)
                {
                    if (project.MeasDict.TryGetValue(References[i], out A2LMEASUREMENT meas))
                        list.Add(meas);
                    else
                        References.RemoveAt(i);
                }
                list.Reverse();
                return list.ToArray();
            }
        }
        #endregion


        internal A2LFRAME(int startLine)
            : base(startLine)
        {
        }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int index = startIndex;
            Name = parameterList[index++];
            Description = parameterList[index++].unescapeStr();
            // ScalingUnit is narrowed to int, while Rate keeps the full parsed integer.
            ScalingUnit = (int)parameterList[index++].parse2IntVal();
            Rate = parameterList[index++].parse2IntVal();
            while (index < parameterList.Count)
            {
                string cmd = parameterList[index++];
                switch (cmd)
                {
                    case "FRAME_MEASUREMENT":
                        References = new List<string>();
                        // Every remaining token is taken as a measurement name; index ends at the
                        // list's end, so the outer loop stops as well.
                        for (int i = index; i < parameterList.Count; i++)
                            References.Add(parameterList[index++]);
                        break;
                }
            }
            return true;
        }

        public string getDescriptionAndAnnotation(bool addUserObjects, int maxLines)
            => getDescriptionAndAnnotation(Description, addUserObjects, maxLines);
    }
}
