/*
 * Models a characteristic that is filled either positionally from a parsed parameter list or by
 * expanding a typedef characteristic through an instance, and then enters itself in the project's
 * CharDict under its Name. In the typedef path, overwrites whose AxisNo is N apply their input
 * quantity and monotony to the N-th axis description, counting from one. getNumberOfElements
 * derives the element count from MatrixDim or Number, and getSize uses it to add the repeated
 * function values of ASCII and VAL_BLK types to the record layout size. ComparisonQuantity is
 * resolved lazily through MeasDict, and the cache is cleared whenever the name changes.
 * getDescriptionAndAnnotation builds a tooltip-style text that differs for value-like types and
 * for types with axes.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;

namespace bravelia.ASAP2
{
    /// <summary>
    /// ASAP2 element for characteristics.
    /// </summary>
    public sealed class A2LCHARACTERISTIC : A2LRECORD_LAYOUT_REF
    {
        #region Fields

        /// <summary>
        /// This holds the measurement name as parsed. The parser writes it directly, bypassing the
        /// property setter.
        /// </summary>
        private string mComparisonQuantity;
        /// <summary>
        /// Cache for RefComparisonQuantity. The ComparisonQuantity setter resets it, so a renamed
        /// reference is looked up again.
        /// </summary>
        private A2LMEASUREMENT mRefComparisonQuantity;

        #endregion
        #region Constructors

        /// <summary>
        /// Parser path: the content is filled in afterwards by onInitFromParameter.
        /// </summary>
        internal A2LCHARACTERISTIC(int startLine) : base(startLine)
        {
        }

        internal A2LCHARACTERISTIC(A2LMODULE module, A2LINSTANCE instance, A2LTYPEDEF_CHARACTERISTIC tdChar)
            : base(module, instance, tdChar)
        {
            CharType = tdChar.CharType;
            Encoding = tdChar.Encoding;
            Bitmask = tdChar.Bitmask;
            Number = tdChar.Number;
            Discrete = tdChar.Discrete;
            if (tdChar.MatrixDim != null)
            {
                // The dimensions are cloned so that later edits to this characteristic do not
                // change the typedef's array.
                MatrixDim = (int[])tdChar.MatrixDim.Clone();
            }
            var overwrites = instance.getNodeList<A2LOVERWRITE>(false);
            // These are the axis descriptions already attached to this node. Their order defines
            // the axis numbering used by the overwrites.
            var axisdescr = getNodeList<A2LAXIS_DESCR>(false);
            foreach (var ow in overwrites)
            {
                // AxisNo is counted from one, so i runs 1..Count and indexes i-1. For example,
                // AxisNo 2 changes axisdescr[1]. An AxisNo of 0 or one beyond the count matches no
                // axis and is ignored.
                for (int i = 1; i < axisdescr.Count + 1; i++)
                {
                    if (i == ow.AxisNo)
                    {
                        if (!string.IsNullOrEmpty(ow.InputQuantity))
                            axisdescr[i-1].InputQuantity = ow.InputQuantity;
                        // A NotSet monotony leaves the axis unchanged. Either way the scan stops,
                        // because only one axis can match.
                        if (ow.Monotony == MONOTONY_TYPE.NotSet)
                            break;
                        axisdescr[i - 1].Monotony = ow.Monotony;
                        break;
                    }
                }
            }

            addFromInstance(module, A2LType.CHARACTERISTIC, tdChar);
            var prj = module.getParent<A2LPROJECT>();
            // The indexer assignment replaces any object already registered under the same Name.
            prj.CharDict[Name] = this;
        }
        #endregion
        #region Properties

        /// <summary>
        /// Type of characteristic.
        /// </summary>
        [XmlAttribute, Category("Data")]
        public CHAR_TYPE CharType { get; set; }

        /// <summary>
        /// Gets or sets the output encodingTable type for ASCII-typed characteristics.
        /// </summary>
        [XmlAttribute, Category("Data"), DefaultValue(EncodingType.ASCII)]
        [Description("Encoding to use for ASCII-typed characteristics.")]
        public EncodingType Encoding { get; set; }

        /// <summary>
        /// Bitmask for this characteristic.
        /// </summary>
        [XmlAttribute, Category("Data"), 
            TypeConverter(typeof(TCHexType)), DefaultValue(typeof(ulong), "0xFFFFFFFFFFFFFFFF")]
        public ulong Bitmask { get; set; } = ulong.MaxValue;

        /// <summary>
        /// This is the element count that getNumberOfElements uses for ASCII and VAL_BLK when
        /// MatrixDim is null.
        /// </summary>
        [XmlAttribute, Category("Data"), DefaultValue(0)]
        public int Number { get; set; }

        /// <summary>
        /// True, if discrete increments.
        /// </summary>
        [XmlAttribute, Category("Data"), DefaultValue(false)]
        public bool Discrete { get; set; }

        /// <summary>       
        /// Specifies a physical quantity which also influences 
        /// the result of this measurement object but which 
        /// the actual measurement object does not depend on.
        /// </summary>
        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCMeasurementRef)), DefaultValue(null)]
        public string ComparisonQuantity
        {
            get => mComparisonQuantity;
            set
            {
                // The cache is cleared together with the name, so RefComparisonQuantity never
                // returns a measurement for an outdated name.
                mComparisonQuantity = value;
                mRefComparisonQuantity = null;
            }
        }

        /// <summary>
        /// Number of axes.
        /// </summary>
        [Category("Data")]
        public int[] MatrixDim { get; set; }

        /// <summary>
        /// Referenced measurement object specified by 'ComparisonQuantity'.
        /// </summary>
        [XmlIgnore, Category("Data"), ReadOnly(true)]
        public A2LMEASUREMENT RefComparisonQuantity
        {
            get
            {
                // Without a comparison quantity there is nothing to resolve, so null is returned
                // without touching the project.
                if (string.IsNullOrEmpty(mComparisonQuantity))
                    return null;
                if (mRefComparisonQuantity == null)
                {
                    // TryGetValue leaves the cache null on a miss, so a later read tries again.
                    getParent<A2LPROJECT>().MeasDict.TryGetValue(mComparisonQuantity, out mRefComparisonQuantity);
                }
                return mRefComparisonQuantity;
            }
        }
        #endregion
        #region Methods

        /// <summary>
        /// Evaluates the number of elements from the NUMBER or MATRIX_DIM properties.
        /// </summary>
        /// <returns>Number of elements.</returns>
        public int getNumberOfElements()
        {
            // Example: a VAL_BLK with MatrixDim {4, 3} gives 12 and ignores Number. With MatrixDim
            // null and Number 5, it gives 5. An empty MatrixDim array gives 1. Axis-bearing types
            // such as CURVE throw NotSupportedException.
            switch (CharType)
            {
                case CHAR_TYPE.ASCII:
                case CHAR_TYPE.VAL_BLK:
                    int size = Number;
                    if (MatrixDim != null)
                    {
                        size = 1;
                        foreach (int dim in MatrixDim)
                        {
                            size *= dim;
                        }
                    }
                    return size;
                case CHAR_TYPE.VALUE:
                    return 1;
                default:
                    throw new NotSupportedException(CharType.ToString());
            }
        }

        /// <summary>
        /// Returns the size in bytes of the instance.
        /// </summary>
        public override int getSize()
        {
            var axisdescr = getNodeList<A2LAXIS_DESCR>(false);
            // For ASCII and VAL_BLK this is the layout with one function value, to which the
            // further elements are added: only the FNC_VALUES repeat. For other types it is the
            // whole layout, including the axes.
            int len = getOffsetToPosition(int.MaxValue, RefRecordLayout, axisdescr, 0);
            // Only ASCII and VAL_BLK call getNumberOfElements here, which keeps the axis-bearing
            // types away from its exception. Example: a VAL_BLK with 10 elements of a 2-byte type
            // adds 9 × 2 = 18 bytes to the single-value layout.
            switch (CharType)
            {
                case CHAR_TYPE.ASCII:
                case CHAR_TYPE.VAL_BLK:
                    len += (getNumberOfElements() - 1) * RefRecordLayout.FncValues.DataType.getSizeInByte();
                    break;
            }
            return len;
        }

        /// <summary>
        /// Initializes the element from a network of parameters.
        /// </summary>
        /// <param name="parser">ASAP2 file parser.</param>
        /// <param name="parameterList">Network of parameters.</param>
        /// <param name="startIndex">Index to start reading from the parameter network.</param>
        internal override bool onInitFromParameter(A2LParser parser, ref System.Collections.Generic.List<string> parameterList, int startIndex)
        {
            // The base class parses the shared parts first, and its return value is ignored.
            base.onInitFromParameter(parser, ref parameterList, startIndex);
            var pIdx = startIndex + 2; //skip keyword and name            
            // Unlike axis points, the characteristic type comes first, followed by address, record
            // layout, max diff, conversion and the two limits. There is no input quantity and no
            // point count.
            CharType = parameterList[pIdx++].parseEnum<CHAR_TYPE>(parser, this);
            Address = (uint)parameterList[pIdx++].parse2IntVal();
            mRecordLayout = parameterList[pIdx++];
            MaxDiff = parameterList[pIdx++].parse2DoubleVal(false);
            mConversion = parameterList[pIdx++];
            var tmpLoLim = parameterList[pIdx++].parse2DoubleVal(false);
            var tmpUpLim = parameterList[pIdx++].parse2DoubleVal(false);
            // Swapped limits are ordered, so a declared 50 and -50 give -50..50. The extended
            // limits default to the same range.
            LowerLimitEx = LowerLimit = Math.Min(tmpLoLim, tmpUpLim);
            UpperLimitEx = UpperLimit = Math.Max(tmpLoLim, tmpUpLim);
            // The optional keywords are consumed in any order. Each case advances pIdx past its
            // own arguments, and an unknown token is skipped on its own.
            while (pIdx < parameterList.Count)
            {
                switch (parameterList[pIdx++])
                {
                    case A2LC_ReadOnly:
                        ReadOnly = true;
                        break;
                    case A2LC_GuardRails:
                        GuardRails = true;
                        break;
                    // DISCRETE is a bare flag and consumes no argument.
                    case A2LC_Discrete:
                        Discrete = true;
                        break;
                    case A2LC_Format:
                        mFormat = parameterList[pIdx++];
                        break;
                    case A2LC_PhysUnit:
                        mPhysUnit = parameterList[pIdx++];
                        break;
                    case A2LC_ByteOrder:
                        mByteOrder = parameterList[pIdx++].parseEnum<BYTEORDER_TYPE>(parser, this, true);
                        break;
                    case A2LC_StepSize:
                        StepSize = parameterList[pIdx++].parse2DoubleVal(false);
                        break;
                    case A2LC_ENCODING:
                        Encoding = parameterList[pIdx++].parseEnum<EncodingType>(parser, this);
                        break;
                    case A2LC_MaxRefresh:
                        // This keyword takes two arguments, the scaling unit code and then the
                        // rate.
                        MaxRefreshUnit = (ScalingUnits)parameterList[pIdx++].parse2IntVal();
                        MaxRefreshRate = (int)parameterList[pIdx++].parse2IntVal();
                        break;
                    case A2LC_ExLimits:
                        tmpLoLim = parameterList[pIdx++].parse2DoubleVal(false);
                        tmpUpLim = parameterList[pIdx++].parse2DoubleVal(false);
                        LowerLimitEx = Math.Min(tmpLoLim, tmpUpLim);
                        UpperLimitEx = Math.Max(tmpLoLim, tmpUpLim);
                        break;
                    case A2LC_SymbolLink:
                        // A symbol link is followed by its integer offset.
                        SymbolLink = parameterList[pIdx++];
                        SymbolOffset = (int)parameterList[pIdx++].parse2IntVal();
                        break;
                    case A2LC_ModelLink:
                        ModelLink = parameterList[pIdx++];
                        break;
                    case A2LC_EcuAdrExt:
                        AddressExtension = (int)parameterList[pIdx++].parse2IntVal();
                        break;
                    case A2LC_Number:
                        Number = (int)parameterList[pIdx++].parse2IntVal();
                        break;
                    case A2LC_BitMask:
                        Bitmask = (ulong)parameterList[pIdx++].parse2IntVal();
                        break;
                    case A2LC_CalAccess:
                        CalibAccess = parameterList[pIdx++].parseEnum<CALIBRATION_ACCESS>(parser, this);
                        break;
                    case A2LC_DisplayId:
                        mDisplayName = parameterList[pIdx++];
                        break;
                    case "COMPARISON_QUANTITY":
                        // The field is written directly, so the reference cache is not reset here.
                        mComparisonQuantity = parameterList[pIdx++];
                        break;
                    case A2LC_RefMemSeg:
                        mMemorySegmentRef = parameterList[pIdx++];
                        break;
                    case A2LC_MatrixDim:
                        // The number of dimensions varies, so parseMatrixDim advances pIdx by
                        // reference past however many values it reads.
                        MatrixDim = A2LParser.parseMatrixDim(ref pIdx, ref parameterList);
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the description string and the annotation of the instance.
        /// </summary>
        /// <param name="addUserObjects">If true, all user objects are included.</param>
        /// <param name="maxLines">Limits the lines of the text.</param>
        public override string getDescriptionAndAnnotation(bool addUserObjects, int maxLines)
        {
            // As with axis points, any exception in the try is swallowed and the partial text is
            // still used.
            var sb = new System.Text.StringBuilder();
            try
            {
                addMaxText(sb, Description);
                if (!string.IsNullOrEmpty(mDisplayName) && mDisplayName != Name)
                    sb.Insert(0, "Displayname:\t" + DisplayName +"\n");
                var rl = RefRecordLayout;
                // A null unit becomes empty so that the lines below never print "null".
                var unit = string.IsNullOrEmpty(Unit) ? string.Empty : Unit;
                sb.Append('\n');
                switch (CharType)
                {
                    case CHAR_TYPE.VALUE:
                    case CHAR_TYPE.VAL_BLK:
                    case CHAR_TYPE.ASCII:
                        // The encoding is shown only for ASCII, and only when it is not the
                        // default.
                        if (CharType == CHAR_TYPE.ASCII)
                        {
                            if (Encoding != EncodingType.Default)
                                sb.Append($"Encoding:\t\t{Encoding}\n");
                        }
                        int count = getNumberOfElements();
                        string dim = count.ToString();
                        // A single element shows only the address. Several elements also show the
                        // count, or the dimensions when MatrixDim is set.
                        if (count > 1)
                        {
                            if (MatrixDim != null)
                            {
                                // At most three dimensions are printed. For example, {2, 3, 4, 5}
                                // shows as "2x3x4", while the element count still covers all four.
                                if (MatrixDim.Length > 2)
                                    dim = $"{MatrixDim[0]}x{MatrixDim[1]}x{MatrixDim[2]}";
                                else if (MatrixDim.Length > 1)
                                    dim = $"{MatrixDim[0]}x{MatrixDim[1]}";
                                else
                                    dim = $"{MatrixDim[0]}"; //1-dim                                                                                                ;
                            }
                            sb.Append($"Address:\t\t0x{Address:X}\n");
                            sb.Append($"Elements:\t{dim}\n");
                        }
                        else
                            sb.Append($"Address:\t\t0x{Address:X}\n");
                        break;
                    default:
                        // The default case covers the types with axes. Each axis description is
                        // labelled X, Y, Z or 4 in order, and every later index is labelled 5.
                        var axisdescr = enumChildNodes<A2LAXIS_DESCR>();
                        int indx = 0;
                        foreach (var ad in axisdescr)
                        {
                            var unitAxis = string.IsNullOrEmpty(ad.Unit) ? string.Empty : ad.Unit;
                            sb.Append($"\n{indx switch { 0 => "X", 1 => "Y", 2 => "Z", 3 => "4", _ => "5" }}-Axis:\n");
                            // Axis data type and increment are printed only when the record layout
                            // has an axis-points entry at the same index.
                            if (rl.AxisPts[indx] != null)
                            {
                                sb.Append($"Data type:\t{rl.AxisPts[indx].DataType}\n");
                                // Tabular conversions have no linear step, so no increment is
                                // printed for them.
                                switch (ad.RefCompuMethod.ConversionType)
                                {
                                    case CONVERSION_TYPE.TAB_NOINTP:
                                    case CONVERSION_TYPE.TAB_INTP:
                                        break;
                                    default:
                                        sb.Append($"Increment:\t{ad.RefCompuMethod.getMinIncrement(ad.LowerLimit, ad.UpperLimit, getDecimalCount(ad.Format), rl.AxisPts[indx].DataType)} {unitAxis}\n");
                                        break;
                                }
                            }
                            sb.Append($"Limits:\t\t{ad.LowerLimit}..{ad.UpperLimit} {unitAxis}\n");
                            // Extended axis limits are printed only when they differ from the
                            // normal ones and are not zero-width.
                            if (ad.LowerLimitEx != ad.LowerLimit || ad.UpperLimitEx != ad.UpperLimit)
                            {
                                if (ad.LowerLimitEx != ad.UpperLimitEx)
                                    sb.Append($"Limits(ext):\t{ad.LowerLimitEx}..{ad.UpperLimitEx} {unitAxis}\n");
                            }
                            // The mNoInputQuantity marker is treated like an empty name and is not
                            // printed.
                            if (!string.IsNullOrEmpty(ad.InputQuantity) && ad.InputQuantity != mNoInputQuantity)
                                sb.Append("Input quantity:\t" + ad.InputQuantity + "\n");
                            if (ad.Conversion != NoCompuMethod)
                                sb.Append("Conversion:\t" + ad.Conversion + "\n");
                            indx++;
                        }
                        // This heading introduces the function-value lines added after the switch.
                        sb.Append("\nFunction values:\n");
                        break;
                }

                // An all-ones bitmask is the default and is not printed.
                if (Bitmask != ulong.MaxValue)
                    sb.Append($"Bitmask:\t\t0x{Bitmask:X}\n");

                sb.Append($"Data type:\t{rl.FncValues.DataType}\n");
                // The function values get the same tabular-conversion rule as the axes.
                switch (RefCompuMethod.ConversionType)
                {
                    case CONVERSION_TYPE.TAB_NOINTP:
                    case CONVERSION_TYPE.TAB_INTP:
                        break;
                    default:
                        sb.Append($"Increment:\t{RefCompuMethod.getMinIncrement(LowerLimit, UpperLimit, getDecimalCount(Format), rl.FncValues.DataType)} {unit}\n");
                        break;
                }
                sb.Append($"Limits:\t\t{LowerLimit}..{UpperLimit} {unit}\n");
                if (LowerLimitEx != LowerLimit || UpperLimitEx != UpperLimit)
                {
                    if (LowerLimitEx != UpperLimitEx)
                        sb.Append($"Limits(ext):\t{LowerLimitEx}..{UpperLimitEx} {unit}\n");
                }

                // The shared default and replacement compu methods are not printed as a
                // conversion.
                if(RefCompuMethod != A2LCOMPU_METHOD.mDefaultCompuMethod &&
                    RefCompuMethod != A2LCOMPU_METHOD.mReplaceCompuMethod)
                    sb.Append("Conversion:\t" + mConversion + "\n");
                // Example: a rate of 1 prints only the unit, while a rate of 5 prints the unit
                // followed by "*5".
                if (MaxRefreshUnit != ScalingUnits.NotSet)
                    sb.Append($"Refreshrate:\t{MaxRefreshUnit}" +
                        (MaxRefreshRate > 1? $"*{MaxRefreshRate}" : string.Empty) + "\n");
            }
            catch { }
            // The overload appends the annotation and user objects and applies maxLines.
            return getDescriptionAndAnnotation(sb.ToString(), addUserObjects, maxLines);
        }
        #endregion
    }
}
