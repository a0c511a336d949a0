/*
 * Models a named A2L unit definition. onInitFromParameter reads the name, description, display
 * text and unit type in fixed order, then optional keywords for a reference unit, a two-value
 * conversion and seven SI exponents. RefUnit, UnitConversion and SIExponents stay null when their
 * keyword is absent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;

namespace bravelia.ASAP2
{
    public sealed class A2LUNIT : A2LNAMEDNODE, IA2LDescription
    {
        [XmlAttribute(), Category(Cat_Data)]
        public string Description { get; set; }
        [XmlAttribute(), Category(Cat_Data)]
        public string Display { get; set; }
        [XmlAttribute(), Category(Cat_Data)]
        public UNIT_TYPE UnitType { get; set; }
        [XmlAttribute(), Category(Cat_Data), TypeConverter(typeof(TCUnitRef))]
        public string RefUnit { get; set; }
        /// <summary>
        /// Two factors from A2LC_UnitConv, stored in the order they were read.
        /// </summary>
        [Category(Cat_Data)]
        public double[] UnitConversion { get; set; }
        /// <summary>
        /// Seven exponents from A2LC_SIExponents, stored in the order they were read.
        /// </summary>
        [Category(Cat_Data)]
        public int[] SIExponents { get; set; }

        internal A2LUNIT(int startLine)
            : base(startLine)
        {
        }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int index = startIndex;
            Name = parameterList[index++];
            // Only the description is unescaped; the name and display text are kept as read.
            Description = parameterList[index++].unescapeStr();
            Display = parameterList[index++];
            UnitType = parameterList[index++].parseEnum<UNIT_TYPE>(parser, this);
            while (index < parameterList.Count)
            {
                // A token that matches no keyword is skipped by itself; each matched keyword
                // consumes its fixed argument count of one, two or seven.
                string cmd = parameterList[index++];
                switch (cmd)
                {
                    case A2LC_RefUnit:
                        RefUnit = parameterList[index++];
                        break;
                    case A2LC_UnitConv:
                        UnitConversion = new double[]
                        {
                            parameterList[index++].parse2DoubleVal(false),
                            parameterList[index++].parse2DoubleVal(false)
                        };
                        break;
                    case A2LC_SIExponents:
                        SIExponents = new int[]
                        {
                            (int)parameterList[index++].parse2IntVal(),
                            (int)parameterList[index++].parse2IntVal(),
                            (int)parameterList[index++].parse2IntVal(),
                            (int)parameterList[index++].parse2IntVal(),
                            (int)parameterList[index++].parse2IntVal(),
                            (int)parameterList[index++].parse2IntVal(),
                            (int)parameterList[index++].parse2IntVal()
                        };
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Passes this unit's Description to the base overload.
        /// </summary>
        public string getDescriptionAndAnnotation(bool addUserObjects, int maxLines)
            => getDescriptionAndAnnotation(Description, addUserObjects, maxLines);
    }
}
