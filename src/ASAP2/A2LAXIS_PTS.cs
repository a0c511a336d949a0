/*
 * Models an axis-points object that is filled either positionally from a parsed parameter list or
 * by expanding a typedef axis through an instance, and then enters itself in the project's
 * CharDict under its Name. When built from a typedef, the typedef values are copied first so that
 * instance overwrites with AxisNo 0 can replace the input quantity and monotony. Deposit falls
 * back to the module's common settings, and RefMeasurement looks InputQuantity up in the project's
 * MeasDict and caches any hit. The size comes from the record layout offset calculation for
 * MaxAxisPoints points. getRefNodes searches the CharDict for characteristics whose axis
 * descriptions point back to this object.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;

namespace bravelia.ASAP2
{
    /// <summary>
    /// ASAP2 element for axis points.
    /// </summary>
    public sealed class A2LAXIS_PTS : A2LRECORD_LAYOUT_REF
    {
        #region Fields

        /// <summary>
        /// Raw deposit as parsed or assigned; NotSet means the Deposit getter resolves the value
        /// from the module instead.
        /// </summary>
        private DEPOSIT_TYPE mDeposit;
        /// <summary>
        /// Cache for RefMeasurement; a failed lookup leaves it null, so the lookup is retried on
        /// every later read.
        /// </summary>
        private A2LMEASUREMENT mMeasurement;

        #endregion

        #region Constructors

        /// <summary>
        /// Parser path: only the start line is known here, and the content is filled in afterwards
        /// by onInitFromParameter.
        /// </summary>
        internal A2LAXIS_PTS(int startLine) : base(startLine) { }

        /// <summary>
        /// Typedef path: the instance supplies the concrete object, and the typedef axis supplies
        /// the defaults copied below.
        /// </summary>
        internal A2LAXIS_PTS(A2LMODULE module, A2LINSTANCE instance, A2LTYPEDEF_AXIS tdAxis)
            : base(module, instance, tdAxis)
        {
            Monotony = tdAxis.Monotony;
            MaxAxisPoints = tdAxis.MaxAxisPoints;
            Deposit = tdAxis.Deposit;
            InputQuantity = tdAxis.InputQuantity;
            var overwrites = instance.getNodeList<A2LOVERWRITE>(false);
            foreach (var ow in overwrites)
            {
                // Overwrites with a positive AxisNo target the axes of a characteristic, so only
                // those with AxisNo 0 (or below) apply to axis points.
                if (ow.AxisNo > 0)
                    continue; //only for axis points -> AxisNo = 0
                // An empty input quantity in an overwrite keeps the typedef value, and likewise a
                // NotSet monotony below.
                if (!string.IsNullOrEmpty(ow.InputQuantity))
                    InputQuantity = ow.InputQuantity;
                if (ow.Monotony != MONOTONY_TYPE.NotSet)
                    Monotony = ow.Monotony;
            }

            addFromInstance(module, A2LType.AXIS_PTS, tdAxis);
            var prj = module.getParent<A2LPROJECT>();
            // The indexer assignment replaces any object already registered under the same Name
            // rather than throwing.
            prj.CharDict[Name] = this;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Input quantity of axis.
        /// </summary>
        [XmlAttribute, Category("Data"), TypeConverter(typeof(TCMeasurementRef))]
        public string InputQuantity { get; set; }

        /// <summary>
        /// Number of axis points the axis has.
        /// </summary>
        [Category("Data")]
        public int MaxAxisPoints { get; set; }

        /// <summary>
        /// Storage way of axis points. 
        /// The storage type is valid for all elements within the record layout, 
        /// thus DEPOSIT includes the information about ALIGNMENT.
        /// </summary>
        [Category("Data"), ReadOnly(true), DefaultValue(DEPOSIT_TYPE.ABSOLUTE)]
        public DEPOSIT_TYPE Deposit
        {
            // Example: with mDeposit NotSet and a module whose RefModCommon is null, the result is
            // ABSOLUTE. With RefModCommon present, its DEPOSIT is used. Assigning NotSet restores
            // this fallback.
            get => mDeposit == DEPOSIT_TYPE.NotSet ? getParent<A2LMODULE>().RefModCommon?.DEPOSIT ?? DEPOSIT_TYPE.ABSOLUTE : mDeposit;
            set => mDeposit = value;
        }

        /// <summary>
        /// Monotony type of axis.
        /// </summary>
        [XmlAttribute, Category("Data"), DefaultValue(MONOTONY_TYPE.NotSet)]
        public MONOTONY_TYPE Monotony { get; set; }

        /// <summary>
        /// Referenced input quantity of axis. Derived from 'InputQuantity'.
        /// </summary>
        [XmlIgnore, Category("Data"), ReadOnly(true)]
        public A2LMEASUREMENT RefMeasurement
        {
            get
            {
                // Both an empty name and the mNoInputQuantity marker mean the axis has no input
                // quantity, so no lookup is done.
                if (string.IsNullOrEmpty(InputQuantity) ||
                    InputQuantity == mNoInputQuantity)
                    return null;
                if (mMeasurement == null)
                {
                    // TryGetValue writes straight into the cache field, and it stays null when the
                    // name is not in MeasDict.
                    getParent<A2LPROJECT>().MeasDict.TryGetValue(InputQuantity, out mMeasurement);
                }
                return mMeasurement;
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Returns the characteristics referencing this axis points.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<A2LNODE> getRefNodes()
        {
            var prj = getParent<A2LPROJECT>();
            var list = new System.Collections.Generic.List<A2LNODE>();
            // Only characteristics whose CharType is ordered at or after CURVE in the enum are
            // considered, because they are the ones carrying axis descriptions.
            foreach (var c in prj.CharDict.Values.Where(x => x is A2LCHARACTERISTIC chr && chr.CharType >= CHAR_TYPE.CURVE))
            {
                foreach (var ad in c.enumChildNodes<A2LAXIS_DESCR>())
                {
                    // The match is by reference to the resolved axis-points object. The break
                    // ensures that a characteristic whose several axes share this object is still
                    // added once.
                    if (ad.RefAxisPtsRef == this)
                    {
                        list.Add(c);
                        break;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the size in bytes of the instance.
        /// </summary>
        public override int getSize() => getOffsetToPosition(int.MaxValue, RefRecordLayout, null, MaxAxisPoints);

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
            // The fixed fields follow in this order: address, input quantity, record layout, max
            // diff, conversion, max axis points, lower limit and upper limit.
            var pIdx = startIndex + 2; //skip keyword and name                        
            Address = (uint)parameterList[pIdx++].parse2IntVal();
            InputQuantity = parameterList[pIdx++];
            mRecordLayout = parameterList[pIdx++];
            MaxDiff = parameterList[pIdx++].parse2DoubleVal(false);
            mConversion = parameterList[pIdx++];
            MaxAxisPoints = (int)parameterList[pIdx++].parse2IntVal();
            var tmpLoLim = parameterList[pIdx++].parse2DoubleVal(false);
            var tmpUpLim = parameterList[pIdx++].parse2DoubleVal(false);
            // Min/Max orders swapped limits, so for example a declared 100 and 0 give 0..100. The
            // extended limits start equal to these until the extended-limits keyword overrides
            // them.
            LowerLimitEx = LowerLimit = Math.Min(tmpLoLim, tmpUpLim);
            UpperLimitEx = UpperLimit = Math.Max(tmpLoLim, tmpUpLim);
            // The optional keywords follow in any order. Each case consumes its own arguments by
            // advancing pIdx, and an unrecognised token is skipped on its own.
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
                    case A2LC_Format:
                        mFormat = parameterList[pIdx++];
                        break;
                    case A2LC_PhysUnit:
                        mPhysUnit = parameterList[pIdx++];
                        break;
                    case A2LC_Deposit:
                        // This writes the field directly, so a parsed deposit replaces the module
                        // fallback used by the Deposit getter.
                        mDeposit = parameterList[pIdx++].parseEnum<DEPOSIT_TYPE>(parser, this);
                        break;
                    case A2LC_Monotony:
                        Monotony = parameterList[pIdx++].parseEnum<MONOTONY_TYPE>(parser, this);
                        break;
                    case A2LC_ByteOrder:
                        mByteOrder = parameterList[pIdx++].parseEnum<BYTEORDER_TYPE>(parser, this, true);
                        break;
                    case A2LC_EcuAdrExt:
                        AddressExtension = (int)parameterList[pIdx++].parse2IntVal();
                        break;
                    case A2LC_DisplayId:
                        mDisplayName = parameterList[pIdx++];
                        break;
                    case A2LC_StepSize:
                        StepSize = parameterList[pIdx++].parse2DoubleVal(false);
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
                        // A symbol link is followed by its integer offset, so two tokens are
                        // consumed.
                        SymbolLink = parameterList[pIdx++];
                        SymbolOffset = (int)parameterList[pIdx++].parse2IntVal();
                        break;
                    case A2LC_ModelLink:
                        ModelLink = parameterList[pIdx++];
                        break;
                    case A2LC_RefMemSeg:
                        mMemorySegmentRef = parameterList[pIdx++];
                        break;
                    case A2LC_CalAccess:
                        CalibAccess = parameterList[pIdx++].parseEnum<CALIBRATION_ACCESS>(parser, this);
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
            // Any exception inside the try, such as a record layout without an axis-points entry,
            // is swallowed, and the text built so far is still returned.
            var sb = new System.Text.StringBuilder();
            try
            {
                addMaxText(sb, Description);
                if (!string.IsNullOrEmpty(mDisplayName) && mDisplayName != Name)
                    sb.Insert(0, "Displayname:\t" + DisplayName + "\n");
                var rl = RefRecordLayout;
                var refMeas = RefMeasurement;
                sb.Append('\n');
                sb.Append($"Address:\t\t0x{Address:X}\n");
                sb.Append($"Elements:\t{MaxAxisPoints}\n");
                // The data type shown is the one of the record layout's first axis-points entry.
                var dt = rl.AxisPts[0].DataType;
                // The unit comes from the referenced input-quantity measurement, so an axis
                // without one shows no unit.
                var u = refMeas != null ? RefMeasurement.Unit : string.Empty;
                sb.Append($"Data type:\t{dt}\n");
                sb.Append($"Increment:\t{RefCompuMethod.getMinIncrement(LowerLimit, UpperLimit, getDecimalCount(Format), dt)} {u}\n");
                sb.Append($"Limits:\t\t{LowerLimit}..{UpperLimit} {u}\n");
                // Extended limits are printed only when they differ from the normal limits and do
                // not span a zero-width range.
                if (LowerLimitEx != LowerLimit || UpperLimitEx != UpperLimit)
                {
                    if(LowerLimitEx != UpperLimitEx)
                        sb.Append($"Limits(ext):\t{LowerLimitEx}..{UpperLimitEx} {u}\n");
                }
            }
            catch { }
            // The overload appends the annotation and user objects and applies the maxLines limit.
            return getDescriptionAndAnnotation(sb.ToString(), addUserObjects, maxLines);
        }

        #endregion
    }
}
