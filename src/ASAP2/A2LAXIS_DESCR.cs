/*
 * Models one axis description of a curve or map as parsed from an A2L file, holding the raw
 * keyword values and resolving references to other project nodes on demand. onInitFromParameter
 * fills the fields from a token list. Afterwards the Ref* properties look names up in the parent
 * A2LPROJECT dictionaries and cache the hits in private fields, and each name setter clears its
 * matching cache so the next read resolves again. ByteOrder, Deposit and Unit fall back to the
 * module's A2LMOD_COMMON or the compu method when the own value is unset. A2LMOD_COMMON calls
 * reset when its byte order changes, so the cached byte order is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;

namespace bravelia.ASAP2
{
    public sealed class A2LAXIS_DESCR : A2LNODE
    {
        #region Fields

        /// <summary>
        /// Own BYTE_ORDER keyword value; NOT_SET means the module default applies.
        /// </summary>
        private BYTEORDER_TYPE mByteOrder;
        private string mConversion;
        private string mFormat;
        private string mInputQuantity;
        private string mAxisPtsRef;
        private string mCurveAxisRef;
        private string mPhysUnit;
        /// <summary>
        /// Resolved unit, or null when not yet computed; cleared whenever Conversion or Unit is
        /// set.
        /// </summary>
        private string mUnitCache;
        private DEPOSIT_TYPE mDeposit;
        /// <summary>
        /// Lazily resolved objects for Conversion, InputQuantity, AxisPtsRef and CurveAxisRef; null
        /// means the lookup runs again on the next read.
        /// </summary>
        private A2LCOMPU_METHOD mCompuMethod;
        private A2LMEASUREMENT mMeasurement;
        private A2LRECORD_LAYOUT_REF mRefAxisPts;
        private A2LRECORD_LAYOUT_REF mRefCurveAxis;
        /// <summary>
        /// Effective byte order; NOT_SET doubles as "not yet computed", so ByteOrder rebuilds it on
        /// the next read.
        /// </summary>
        private BYTEORDER_TYPE mByteOrderCache;
        #endregion

        #region Properties

        /// <summary>
        /// StepSize and MaxGrad start as NaN and keep it when their keyword is absent, which stays
        /// distinct from an explicit 0.
        /// </summary>
        [XmlAttribute(), Category(Cat_Data)]
        public double StepSize { get; set; } = double.NaN;
        [XmlAttribute(), Category(Cat_Data)]
        public double MaxGrad { get; set; } = double.NaN;
        [XmlAttribute(), Category(Cat_Data), TypeConverter(typeof(TCConversionRef))]
        public string Conversion
        {
            get => mConversion;
            set
            {
                // The unit cache is cleared too, because Unit may come from the compu method of
                // this conversion.
                mCompuMethod = null;
                mUnitCache = null;
                mConversion = value;
            }
        }
        [XmlAttribute(), Category(Cat_DataLimit)]
        public double LowerLimit { get; set; }
        [XmlAttribute(), Category(Cat_DataLimit)]
        public double UpperLimit { get; set; }
        [XmlAttribute(), Category(Cat_Data), TypeConverter(typeof(TCByteOrderWithNotSet)), Description("If not explicitly set, the value from " + nameof(A2LMOD_COMMON) + " is taken.")]
        public BYTEORDER_TYPE ByteOrder
        {
            get
            {
                if (mByteOrderCache == BYTEORDER_TYPE.NOT_SET)
                {
                    mByteOrderCache = mByteOrder;
                    if (mByteOrderCache == BYTEORDER_TYPE.NOT_SET)
                    {
                        // With no own value, the module's MOD_COMMON BYTE_ORDER is taken; if the
                        // module has no MOD_COMMON, the cache stays NOT_SET and the lookup repeats
                        // on every read.
                        A2LMODULE module = getParent<A2LMODULE>();
                        mByteOrderCache = module.RefModCommon?.BYTE_ORDER ?? BYTEORDER_TYPE.NOT_SET;
                    }
                }
                return mByteOrderCache;
            }
            set
            {
                mByteOrder = value;
                // Clearing the cache makes the next read take the new value, or the module default
                // when NOT_SET is assigned.
                mByteOrderCache = BYTEORDER_TYPE.NOT_SET;
            }
        }
        [XmlAttribute(), Category(Cat_Data), DefaultValue(MONOTONY_TYPE.NotSet)]
        public MONOTONY_TYPE Monotony { get; set; }
        [XmlAttribute(), Category(Cat_Data), TypeConverter(typeof(TCFormatRef))]
        public string Format
        {
            // An empty own format counts as unset; the compu method's format is then returned
            // without being stored into mFormat.
            get
            {
                if (mFormat?.Length > 0)
                    return mFormat;
                return RefCompuMethod?.Format;
            }
            set => mFormat = value;
        }
        /// <summary>
        /// True only when no own format string exists (an empty string counts as set here, unlike
        /// in Format) and the resolved compu method is the base class's mDefaultCompuMethod or
        /// mReplaceCompuMethod instance.
        /// </summary>
        [Browsable(false)]
        public bool IsFormatNotSet
            => mFormat == null && (RefCompuMethod == mDefaultCompuMethod || RefCompuMethod == mReplaceCompuMethod);

        [XmlAttribute(), Category(Cat_Data)]
        public AXIS_TYPE AxisType { get; set; }
        [XmlAttribute(), Category(Cat_Data), TypeConverter(typeof(TCMeasurementRef))]
        public string InputQuantity
        {
            get => mInputQuantity;
            set
            {
                // Drops the cached measurement so RefMeasurement resolves the new name.
                mMeasurement = null;
                mInputQuantity = value;
            }
        }
        [XmlAttribute(), Category(Cat_Data)]
        public int MaxAxisPoints { get; set; }
        [XmlAttribute(), Category(Cat_DataLimit)]
        public double LowerLimitEx { get; set; }
        [XmlAttribute(), Category(Cat_DataLimit)]
        public double UpperLimitEx { get; set; }
        [XmlAttribute(), Category(Cat_Data), DefaultValue(false)]
        public bool ReadOnly { get; set; }
        [XmlAttribute(), Category(Cat_Data)]
        public string AxisPtsRef
        {
            get => mAxisPtsRef;
            set
            {
                mAxisPtsRef = value;
                // Drops the cached node so RefAxisPtsRef looks the new name up.
                mRefAxisPts = null;
            }
        }
        [XmlAttribute(), Category(Cat_Data)]
        public string CurveAxisRef
        {
            get => mCurveAxisRef;
            set
            {
                mCurveAxisRef = value;
                // Drops the cached node so RefCurveAxisRef looks the new name up.
                mRefCurveAxis = null;
            }
        }
        [Category(Cat_Data), ReadOnly(true), DefaultValue(DEPOSIT_TYPE.ABSOLUTE)]
        public DEPOSIT_TYPE Deposit
        {
            get
            {
                // ABSOLUTE, the default, is treated as unset and the module's DEPOSIT is returned,
                // or ABSOLUTE when there is no MOD_COMMON. For example, own ABSOLUTE with a module
                // DEPOSIT of another value yields the module's value, while any own non-ABSOLUTE
                // value is returned as is.
                if (mDeposit == DEPOSIT_TYPE.ABSOLUTE)
                {
                    // Character objects can overwrite the setting from A2LMOD_COMMON.DEPOSIT, but base will have precedence (MOD_COMMON always base)
                    return getParent<A2LMODULE>().RefModCommon?.DEPOSIT ?? DEPOSIT_TYPE.ABSOLUTE;
                }
                else
                    return mDeposit;
            }
            set { mDeposit = value; }
        }
        [Category(Cat_Data), DefaultValue(null)]
        public FIX_AXIS_PAR FixAxisPar { get; set; }
        [Category(Cat_Data), DefaultValue(null)]
        public FIX_AXIS_PAR_DIST FixAxisParDist { get; set; }
        [XmlAttribute(), Category(Cat_Data), TypeConverter(typeof(TCUnitRef))]
        public string Unit
        {
            get
            {
                // Only a non-null result is cached; when neither PHYS_UNIT nor the compu method
                // gives a unit, every read repeats the lookup.
                if (mUnitCache != null)
                    return mUnitCache;
                // A non-empty PHYS_UNIT wins over the compu method's unit.
                if (!string.IsNullOrEmpty(mPhysUnit))
                    mUnitCache = mPhysUnit;
                else
                    mUnitCache = RefCompuMethod?.Unit;
                return mUnitCache;
            }
            set
            {
                mPhysUnit = value;
                mUnitCache = null;
            }
        }
        [XmlIgnore(), Category(Cat_Data), ReadOnly(true)]
        public A2LMEASUREMENT RefMeasurement
        {
            get
            {
                // An empty name or the mNoInputQuantity placeholder means there is no input
                // measurement.
                if (string.IsNullOrEmpty(mInputQuantity) || mInputQuantity == mNoInputQuantity)
                    return null;
                // A failed lookup leaves mMeasurement null, so the dictionary is searched again on
                // the next read.
                if (mMeasurement == null)
                    getParent<A2LPROJECT>().MeasDict.TryGetValue(mInputQuantity, out mMeasurement);
                return mMeasurement;
            }
        }
        [XmlIgnore(), Category(Cat_Data), ReadOnly(true)]
        public A2LCOMPU_METHOD RefCompuMethod
        {
            get
            {
                // Resolved through getCompuMethod from the project's compu method dictionary and
                // the Conversion name; kept once non-null.
                if (mCompuMethod == null)
                    getCompuMethod(getParent<A2LPROJECT>().CompDict, mConversion, out mCompuMethod);
                return mCompuMethod;
            }
        }
        [XmlIgnore(), Category(Cat_Data), ReadOnly(true)]
        public A2LAXIS_PTS RefAxisPtsRef
        {
            get
            {
                // Looked up by name in the project's characteristic dictionary; a missing name
                // yields null and is retried on later reads.
                if (string.IsNullOrEmpty(AxisPtsRef))
                    return null;
                if (mRefAxisPts == null)
                    getParent<A2LPROJECT>().CharDict.TryGetValue(AxisPtsRef, out mRefAxisPts);
                return (A2LAXIS_PTS)mRefAxisPts;
            }
        }
        [XmlIgnore(), Category(Cat_Data), ReadOnly(true)]
        public A2LCHARACTERISTIC RefCurveAxisRef
        {
            get
            {
                if (string.IsNullOrEmpty(CurveAxisRef))
                    return null;
                // Same lazy lookup as RefAxisPtsRef, but cast to A2LCHARACTERISTIC.
                if (mRefCurveAxis == null)
                    getParent<A2LPROJECT>().CharDict.TryGetValue(CurveAxisRef, out mRefCurveAxis);
                return (A2LCHARACTERISTIC)mRefCurveAxis;
            }
        }
        #endregion


        internal A2LAXIS_DESCR(int startLine)
            : base(startLine)
        {
        }

        /// <summary>
        /// Reads six positional values in fixed order (axis type, input quantity, conversion, max
        /// axis points, lower and upper limit), then scans optional keywords until the list ends.
        /// Fields are written directly, which bypasses the setters' cache clearing.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int index = startIndex;
            AxisType = parameterList[index++].parseEnum<AXIS_TYPE>(parser, this);
            mInputQuantity = parameterList[index++];
            mConversion = parameterList[index++];
            MaxAxisPoints = (int)parameterList[index++].parse2IntVal();
            double lower = parameterList[index++].parse2DoubleVal(false);
            double upper = parameterList[index++].parse2DoubleVal(false);
            // Min and Max reorder a swapped pair: lower 100 with upper -5 gives LowerLimit -5 and
            // UpperLimit 100. The extended limits start equal to them.
            LowerLimitEx = LowerLimit = Math.Min(lower, upper);
            UpperLimitEx = UpperLimit = Math.Max(lower, upper);
            while (index < parameterList.Count)
            {
                // Each keyword consumes its own argument count: A2LC_ReadOnly none, A2LC_ExLimits
                // two, the two fixed-axis keywords three, all others one. A token that matches no
                // case is skipped by itself.
                string cmd = parameterList[index++];
                switch (cmd)
                {
                    case A2LC_ReadOnly:
                        ReadOnly = true;
                        break;
                    case A2LC_ByteOrder:
                        mByteOrder = parameterList[index++].parseEnum<BYTEORDER_TYPE>(parser, this, true);
                        break;
                    case A2LC_Monotony:
                        Monotony = parameterList[index++].parseEnum<MONOTONY_TYPE>(parser, this);
                        break;
                    case A2LC_Format:
                        mFormat = parameterList[index++];
                        break;
                    case A2LC_PhysUnit:
                        mPhysUnit = parameterList[index++];
                        break;
                    case A2LC_AxisPtsRef:
                        mAxisPtsRef = parameterList[index++];
                        break;
                    case A2LC_ExLimits:
                        // Only the extended limits change; LowerLimit and UpperLimit keep the
                        // positional values.
                        lower = parameterList[index++].parse2DoubleVal(false);
                        upper = parameterList[index++].parse2DoubleVal(false);
                        LowerLimitEx = Math.Min(lower, upper);
                        UpperLimitEx = Math.Max(lower, upper);
                        break;
                    case A2LC_CurveAxisRef:
                        mCurveAxisRef = parameterList[index++];
                        break;
                    case A2LC_StepSize:
                        StepSize = parameterList[index++].parse2DoubleVal(false);
                        break;
                    case A2LC_MaxGrad:
                        MaxGrad = parameterList[index++].parse2DoubleVal(false);
                        break;
                    case A2LC_Deposit:
                        mDeposit = parameterList[index++].parseEnum<DEPOSIT_TYPE>(parser, this);
                        break;
                    case A2LC_FixAxisPar:
                        // Arguments are read as offset, shift and point count, evaluated left to
                        // right in that order.
                        FixAxisPar = new FIX_AXIS_PAR(parameterList[index++].parse2DoubleVal(false),
                                                                  parameterList[index++].parse2DoubleVal(false),
                                                                      (int)parameterList[index++].parse2IntVal());
                        break;
                    case A2LC_FixAxisParDist:
                        FixAxisParDist = new FIX_AXIS_PAR_DIST(parameterList[index++].parse2DoubleVal(false),
                                                                          parameterList[index++].parse2DoubleVal(false),
                                                                          (int)parameterList[index++].parse2IntVal());
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Called by the A2LMOD_COMMON.BYTE_ORDER setter so an inherited byte order is recomputed;
        /// the own BYTE_ORDER value is kept.
        /// </summary>
        internal void reset()
        {
            mByteOrderCache = BYTEORDER_TYPE.NOT_SET;
        }

        /// <summary>
        /// Specific format for values in the RESULT section of the A2ML of a CURVE_AXIS_DESCR.
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public sealed class FIX_AXIS_PAR // only used in axis
        {
            /// <summary>
            /// Arguments arrive in the order onInitFromParameter reads them from the token list.
            /// </summary>
            internal FIX_AXIS_PAR(double offset, double shift, int numberapo)
            {
                Offset = offset;
                Shift = shift;
                Numberapo = numberapo;
            }

            /// <summary>
            /// Offset of the first point from 0.
            /// </summary>
            [XmlAttribute()]
            public double Offset { get; set; }
            /// <summary>
            /// Distance between two axis points. The distance between the first two axis points will be Shift; the distance
            /// between axis point No. n and No. n+1 will be calculated as: Shift * 2 ^ (n – 1).
            /// </summary>
            [XmlAttribute()]
            public double Shift { get; set; }
            /// <summary>
            /// The number of axis points; value has to be within the range set by the AXIS_DESCR object of the characteristic curve.
            /// </summary>
            [XmlAttribute()]
            public int Numberapo { get; set; }
        }

        /// <summary>
        /// Specific format for values in the RESULT section of the A2ML of a CURVE_AXIS_DESCR.
        /// Values are always equidistant.
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public sealed class FIX_AXIS_PAR_DIST // only used in axis
        {
            /// <summary>
            /// Arguments arrive as offset, distance and point count, matching the read order in
            /// onInitFromParameter.
            /// </summary>
            internal FIX_AXIS_PAR_DIST(double offset, double distance, int numberapo)
            {
                Offset = offset;
                Distance = distance;
                Numberapo = numberapo;
            }

            /// <summary>
            /// Offset of the first axis point.
            /// </summary>
            [XmlAttribute()]
            public double Offset { get; set; }
            /// <summary>
            /// The fix distance between two axis points.
            /// </summary>
            [XmlAttribute()]
            public double Distance { get; set; }
            /// <summary>
            /// The number of axis points; value has to be within the range set by the AXIS_DESCR object of the characteristic curve.
            /// </summary>
            [XmlAttribute()]
            public int Numberapo { get; set; }
        }
    }
}
