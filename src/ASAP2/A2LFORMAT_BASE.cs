/*
 * Models ASAP2 (A2L) objects that point at a named record layout, and the computation tables that
 * conversion methods refer to. A2LRECORD_LAYOUT_REF resolves its layout name through the project's
 * dictionary on first use and caches the result until the name changes. It also caches its
 * read-only state, which comes from the ReadOnly flag or the memory segment that holds its
 * address. It computes byte offsets inside a record layout and picks a variant address by turning
 * criterion values into an index over the allowed combinations. A2LCOMPU_TAB_BASE reads its name,
 * description and conversion type from parser parameters and finds the conversions that use it.
 */
using bravelia.Comm;
using bravelia.Helpers;
using bravelia.ASAP2.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace bravelia.ASAP2
{
    public abstract class A2LRECORD_LAYOUT_REF : A2LCONVERSION_REF
    {
        #region enclosed types

        /// <summary>
        /// Tri-state cache for isReadOnly; Unknown is the default field value, so the first call
        /// does the real check and later calls reuse its result.
        /// </summary>
        enum ReadOnlyType
        {
            Unknown,
            ReadOnly,
            Writeable
        }

        #endregion
        #region fields

        /// <summary>
        /// The layout name as given; RefRecordLayout resolves it into mRefRecordLayout, which the
        /// RecordLayout setter clears whenever the name changes.
        /// </summary>
        protected string mRecordLayout;
        ReadOnlyType mReadonlyType;
        A2LRECORD_LAYOUT mRefRecordLayout;

        #endregion
        #region ctor

        internal A2LRECORD_LAYOUT_REF(int startLine)
            : base(startLine)
        {
        }

        /// <summary>
        /// Copies layout, max-diff, extended limits and step size from the typedef, then lets the
        /// instance's OVERWRITE entries replace the extended limits. There is no break, so when
        /// several entries qualify, the last one wins.
        /// </summary>
        protected A2LRECORD_LAYOUT_REF(A2LMODULE module, A2LINSTANCE instance, A2LTYPEDEF_RECORDLAYOUT_REF tdRecLayout)
            : base(module, instance, tdRecLayout)
        {
            mRecordLayout = tdRecLayout.RecordLayout;
            MaxDiff = tdRecLayout.MaxDiff;

            LowerLimitEx = tdRecLayout.LowerLimitEx;
            UpperLimitEx = tdRecLayout.UpperLimitEx;
            StepSize = tdRecLayout.StepSize;

            // overwrites?
            var overwrites = instance.getNodeList<A2LOVERWRITE>(false);
            foreach (var ow in overwrites)
            {
                // Only entries with an AxisNo of zero or below change these limits; entries with a
                // positive axis number are skipped here.
                if (ow.AxisNo <= 0)
                {
                    // Both limits must be given; an overwrite that sets only one of them leaves
                    // both limits unchanged.
                    if (!double.IsNaN(ow.LowerLimitEx) && !double.IsNaN(ow.UpperLimitEx))
                    {
                        LowerLimitEx = ow.LowerLimitEx;
                        UpperLimitEx = ow.UpperLimitEx;
                    }
                }
            }
        }

        #endregion
        #region properties

        [System.Xml.Serialization.XmlAttribute,
        System.ComponentModel.Category("Data")]
        public double StepSize { get; set; } = double.NaN;

        [System.Xml.Serialization.XmlAttribute,
        System.ComponentModel.Category("Data")]
        public string RecordLayout
        {
            get { return mRecordLayout; }
            // Clearing the cached reference forces the next RefRecordLayout read to look up the
            // new name.
            set { mRefRecordLayout = null; mRecordLayout = value; }
        }

        [System.Xml.Serialization.XmlAttribute,
        System.ComponentModel.Category("Data"),
        System.ComponentModel.DefaultValue(0.0)]
        public double MaxDiff { get; set; }

        [System.Xml.Serialization.XmlAttribute,
        System.ComponentModel.Category("Data"),
        System.ComponentModel.DefaultValue(false)]
        public bool ReadOnly { get; set; }

        [System.Xml.Serialization.XmlAttribute,
        System.ComponentModel.Category("Data"),
        System.ComponentModel.DefaultValue(false)]
        public bool GuardRails { get; set; }

        [System.Xml.Serialization.XmlAttribute,
        System.ComponentModel.Category("Data.Limit")]
        public double LowerLimitEx { get; set; }

        [System.Xml.Serialization.XmlAttribute,
        System.ComponentModel.Category("Data.Limit")]
        public double UpperLimitEx { get; set; }

        [System.Xml.Serialization.XmlIgnore,
        System.ComponentModel.Category("Data"),
        System.ComponentModel.ReadOnly(true)]
        public A2LRECORD_LAYOUT RefRecordLayout
        {
            get
            {
                // The lookup runs only while the cache is null. An unknown name leaves it null, so
                // the lookup repeats on every access. The node must sit under an A2LPROJECT, since
                // prj is used without a null check.
                if (mRefRecordLayout == null && !string.IsNullOrEmpty(mRecordLayout))
                {
                    var prj = this.getParent<A2LPROJECT>();
                    prj.RecLayDict.TryGetValue(mRecordLayout, out mRefRecordLayout);
                }

                return mRefRecordLayout;
            }
        }

        #endregion
        #region methods

        public abstract int getSize();

        /// <summary>
        /// Writable only if the ReadOnly flag is false and no memory segment containing Address is
        /// read-only. The result is cached, so changing ReadOnly after the first call has no
        /// effect.
        /// </summary>
        public bool isReadOnly()
        {
            if (mReadonlyType == ReadOnlyType.Unknown)
            {
                mReadonlyType = ReadOnly ? ReadOnlyType.ReadOnly : ReadOnlyType.Writeable;

                if (mReadonlyType == ReadOnlyType.Writeable)
                {
                    var seg = getMemorySegment();
                    if (seg != null && seg.IsReadOnly)
                        mReadonlyType = ReadOnlyType.ReadOnly;
                }
            }
            return mReadonlyType == ReadOnlyType.ReadOnly;
        }

        public IA2LMemory getMemorySegment()
        {
            var module = this.getParent<A2LMODULE>();
            // Without a parent module or its MOD_PAR, no segment can be found and null is
            // returned.
            if (module == null || module.RefModPar == null)
                return null;

            // Memory segments go in first and memory layouts after them. The backward search
            // therefore prefers layouts, and later entries, when several ranges contain the
            // address.
            var segs = new List<IA2LMemory>(module.RefModPar.getNodeList<A2LMEMORY_SEGMENT>(false).ToArray());
            segs.AddRange(module.RefModPar.getNodeList<A2LMEMORY_LAYOUT>(false).ToArray());

            for (int i = segs.Count - 1; i >= 0; i--)
            {
                var seg = segs[i];
                if (seg.contains(Address))
                    return seg;
            }

            return null;
        }

        /// <summary>
        /// Looks this node up in the project's DefFunctionDict and returns null when no function is
        /// registered for it.
        /// </summary>
        public A2LFUNCTION getDefCharacteristicFunction()
        {
            A2LFUNCTION func;
            var prj = this.getParent<A2LPROJECT>();
            if (!prj.DefFunctionDict.TryGetValue(this, out func))
                return null;

            return func;
        }

        /// <summary>
        /// First formats against the extended limits. If those are violated, or if they equal the
        /// normal limits, that text is returned and the normal flags copy the extended ones.
        /// Otherwise it formats again against LowerLimit/UpperLimit so that the normal flags
        /// reflect the tighter range.
        /// </summary>
        public string toStringValue(double rawValue, ValueObjectFormat format, bravelia.Helpers.DATA_TYPE dt,
            out bool lowerLimitViolated, out bool upperLimitViolated, out bool lowerLimitExViolated, out bool upperLimitExViolated)
        {
            var decimalCount = DecimalCount;
            var compuMethod = RefCompuMethod;
            var layout = RefRecordLayout;

            string strEx = A2LCONVERSION_REF.toStringValue(rawValue, format, layout.FncValues.DataType, compuMethod, decimalCount,
                LowerLimitEx, UpperLimitEx, out lowerLimitExViolated, out upperLimitExViolated);

            lowerLimitViolated = lowerLimitExViolated;
            upperLimitViolated = upperLimitExViolated;

            // Example: with LowerLimitEx -10, LowerLimit 0 and a converted value of -5, no
            // extended flag is set and the limits differ. The second call then runs and sets
            // lowerLimitViolated.
            if (lowerLimitExViolated || upperLimitExViolated || (LowerLimitEx == LowerLimit && UpperLimitEx == UpperLimit))
                return strEx;

            return A2LCONVERSION_REF.toStringValue(rawValue, format, layout.FncValues.DataType, compuMethod, decimalCount,
                LowerLimit, UpperLimit, out lowerLimitViolated, out upperLimitViolated);
        }

        /// <summary>
        /// The text of a raw value through the compu method (the verbal text for TAB_VERB).
        /// </summary>
        public string toStringValue(double rawValue) => RefCompuMethod.toStringValue(rawValue);

        /// <summary>
        /// Sums the aligned sizes of the layout entries before the given position, in list order.
        /// The loop stops at the first entry whose Position is at least position. When axisDescs is
        /// null, maxAxisPts is used as the point count and function values count as a single
        /// element.
        /// </summary>
        internal static int getOffsetToPosition(int position, A2LRECORD_LAYOUT layout, IList<A2LAXIS_DESCR> axisDescs, int maxAxisPts)
        {
            var offset = 0;

            var dts = layout.LayoutEntries;
            for (int i = 0; i < dts.Count; i++)
            {
                var layoutDesc = dts[i];
                if (layoutDesc.Position >= position) 
                    break;

                var dt = layoutDesc.DataType;
                var align = layout.getAlignment(dt);

                switch (layoutDesc)
                {
                    // Only DIRECT rescale data is stored inside the record, as a pair of values
                    // per rescale pair. Example: UWORD with 3 pairs adds 2*2*3 = 12 bytes. Other
                    // address types add nothing.
                    case A2LRECORD_LAYOUT.AxisRescaleLayoutDesc ard:
                        if (ard.AdressType == ADDR_TYPE.DIRECT)
                        {
                            offset = offset.alignUp(align);
                            offset += dt.getSizeInByte() * 2 * ard.MaxNoRescalePairs;
                        }
                        break;
                    case A2LRECORD_LAYOUT.AxisPtsLayoutDesc apd:
                        switch (apd.AdressType)
                        {
                            case ADDR_TYPE.DIRECT:
                                offset = offset.alignUp(align);
                                // DIRECT axis points are stored in place. Example: SWORD with 8
                                // maximum axis points adds 16 bytes after alignment.
                                offset += dt.getSizeInByte() * (axisDescs != null ? axisDescs[apd.AxisIdx].MaxAxisPoints : maxAxisPts);
                                break;
                            // Pointer variants store only the pointer, sized 1, 2, 4 or 8 bytes.
                            // Only the wider pointers are aligned to their unsigned type first.
                            case ADDR_TYPE.PBYTE: offset += 1; break;
                            case ADDR_TYPE.PWORD:
                                offset = offset.alignUp(layout.getAlignment(DATA_TYPE.UWORD));
                                offset += 2;
                                break;
                            case ADDR_TYPE.PLONG:
                                offset = offset.alignUp(layout.getAlignment(DATA_TYPE.ULONG));
                                offset += 4;
                                break;
                            case ADDR_TYPE.PLONGLONG:
                                offset = offset.alignUp(layout.getAlignment(DATA_TYPE.A_UINT64));
                                offset += 8;
                                break;
                        }
                        break;
                    // A number-of-axis-points field holds one value of its data type, aligned
                    // first.
                    case A2LRECORD_LAYOUT.NoAxisPtsLayoutDesc nad:
                        offset = offset.alignUp(align);
                        offset += dt.getSizeInByte();
                        break;
                    case A2LRECORD_LAYOUT.FncValuesLayoutDesc fvd:
                        switch (fvd.AdressType)
                        {
                            case ADDR_TYPE.DIRECT:
                                offset = offset.alignUp(align);

                                // Starts at the element size in bytes and multiplies by each axis'
                                // maximum points. ALTERNATE_WITH_X doubles axis 0 and
                                // ALTERNATE_WITH_Y doubles axis 1. Example: 4-byte values with
                                // axes of 8 and 5 points give 4*5*8 = 160 bytes, or 320 with
                                // ALTERNATE_WITH_X.
                                var actElemCount = dt.getSizeInByte();
                                if (axisDescs != null)
                                {
                                    for (int j = axisDescs.Count - 1; j >= 0; j--)
                                    {
                                        var axisDesc = axisDescs[j];

                                        var factor = axisDesc.MaxAxisPoints;
                                        switch (fvd.IndexMode)
                                        {
                                            case INDEX_MODE.ALTERNATE_WITH_X:
                                                {
                                                    if (j == 0)
                                                        factor *= 2;
                                                }
                                                break;
                                            case INDEX_MODE.ALTERNATE_WITH_Y:
                                                {
                                                    if (j == 1)
                                                        factor *= 2;
                                                }
                                                break;
                                        }
                                        actElemCount *= factor;
                                    }
                                }

                                offset += actElemCount;
                                break;
                            case ADDR_TYPE.PBYTE: offset += 1; break;
                            case ADDR_TYPE.PWORD:
                                offset = offset.alignUp(layout.getAlignment(DATA_TYPE.UWORD));
                                offset += 2;
                                break;
                            case ADDR_TYPE.PLONG:
                                offset = offset.alignUp(layout.getAlignment(DATA_TYPE.ULONG));
                                offset += 4;
                                break;
                            case ADDR_TYPE.PLONGLONG:
                                offset = offset.alignUp(layout.getAlignment(DATA_TYPE.A_UINT64));
                                offset += 8;
                                break;
                        }
                        break;
                }
            }
            return offset;
        }

        /// <summary>
        /// Sealed, so every record-layout reference reports its memory size through the subclass's
        /// getSize.
        /// </summary>
        public sealed override int getMemorySize()
        {
            return getSize();
        }

        /// <summary>
        /// Sets matrix entries to false for each VAR_FORBIDDEN_COMB that names exactly the given
        /// criteria. The index uses the same mixed-radix order as getAddress, with the last
        /// criterion varying fastest.
        /// </summary>
        static void setForbiddenCombinations(A2LNODE variantCoding, IList<Tuple<A2LVAR_CRITERION, int>> criterions, IList<bool> matrix)
        {
            bool checkForbiddenCombination(A2LVAR_FORBIDDEN_COMB comb)
            {
                // Equal counts plus every criterion name present means the combination covers the
                // same set of criteria; combinations over other sets are ignored.
                if (comb.ForbiddenDict.Count != criterions.Count)
                    return false;

                var all = true;
                foreach (var crit in criterions)
                {
                    if (!comb.ForbiddenDict.ContainsKey(crit.Item1.Name))
                    {
                        all = false;
                        break;
                    }
                }
                return all;
            }

            var combs = variantCoding.getNodeList<A2LVAR_FORBIDDEN_COMB>(false);
            foreach (var comb in combs)
            {
                if (checkForbiddenCombination(comb))
                {
                    var ix = 0;
                    var f = 1;
                    
                    for (int i = criterions.Count - 1; i >= 0; i--)
                    {
                        var crit = criterions[i];
                        if (comb.ForbiddenDict.TryGetValue(crit.Item1.Name, out string val))
                        {
                            // A forbidden value that the criterion does not define throws, rather
                            // than being skipped.
                            var critIdx = crit.Item1.CriterionValues.IndexOf(val);
                            if (critIdx < 0)
                                throw new ArgumentException($"unknown forbidden value {val} specified for {crit.Item1.Name}");

                            // Example: criteria A (3 values) and B (2 values), forbidding A's
                            // value 2 with B's value 1, gives ix = 1 + 2*2 = 5.
                            if (i == criterions.Count - 1) ix = critIdx;
                            else ix += f * critIdx;
                            f *= crit.Item1.CriterionValues.Count;
                        }
                    }
                    matrix[ix] = false;
                }
            }
        }

        /// <summary>
        /// Checks that one value is given per criterion of the VAR_CHARACTERISTIC and that each
        /// criterion and value exists. It pairs each criterion with its value index. The matrix
        /// gets one entry per combination, the product of the value counts, all set to true before
        /// the forbidden ones are cleared.
        /// </summary>
        static IList<Tuple<A2LVAR_CRITERION, int>> buildCriterions(IList<string> criterionValues, A2LVAR_CHARACTERISTIC varCharacteristic, out IList<bool> matrix)
        {
            if (criterionValues.Count != varCharacteristic.CriterionValues.Count)
                throw new ArgumentException($"A set of {varCharacteristic.CriterionValues.Count} criterion values is required");

            var criterions = new List<Tuple<A2LVAR_CRITERION, int>>();
            var count = 1;
            for (int i = 0; i < varCharacteristic.CriterionValues.Count; i++)
            {
                var critName = varCharacteristic.CriterionValues[i];
                var criterion = varCharacteristic.Parent.findNode<A2LVAR_CRITERION>(critName);
                if (criterion == null)
                    throw new ArgumentException($"Criterion {critName} undefined!");

                var critValIdx = criterion.CriterionValues.IndexOf(criterionValues[i]);
                if (critValIdx < 0)
                    throw new ArgumentException($"Criterion {critName} doesn't define Value {criterionValues[i]}");

                count *= criterion.CriterionValues.Count;
                var critVal = criterionValues[i];
                if (!criterion.CriterionValues.Contains(critVal))
                    throw new ArgumentException($"unknwon criterion value {critVal} specified");

                criterions.Add(new Tuple<A2LVAR_CRITERION, int>(criterion, critValIdx));
            }

            matrix = Enumerable.Repeat(true, count).ToList();
            setForbiddenCombinations(varCharacteristic.Parent, criterions, matrix);
            return criterions;
        }

        /// <summary>
        /// Without criterion values, the plain Address is returned. Otherwise the chosen value
        /// indexes become a mixed-radix index into the combination matrix, and VAR_ADDRESS is
        /// indexed by the number of allowed combinations before it.
        /// </summary>
        public uint getAddress(IList<string> criterionValues = null)
        {
            if (criterionValues == null || criterionValues.Count == 0)
                return Address;

            // The direct parent must be a module; any other parent makes this cast throw
            // InvalidCastException.
            var varModule = ((A2LMODULE)Parent);
            // A module without variant coding gives null here, which leads to the exception below.
            var varCharacteristic = varModule.RefVariantCoding?.findNode<A2LVAR_CHARACTERISTIC>(Name);
            if (varCharacteristic == null)
                throw new ArgumentException($"Required VAR_CHARACTERISTIC {Name} not defined");

            var varAddr = varCharacteristic.getNode<A2LVAR_ADDRESS>(false);
            if (varAddr == null)
                throw new ArgumentException($"Address definition not found for {varCharacteristic.Name}");

            var criterions = buildCriterions(criterionValues, varCharacteristic, out IList<bool> matrix);

            // Example: A (values a0, a1, a2) and B (b0, b1) with a1 and b0 chosen give baseIdx = 0
            // + 2*1 = 2.
            int baseIdx = 0;
            var f = 1;
            for (int i = criterions.Count - 1; i >= 0; i--)
            {
                var crit = criterions[i];
                if (i == criterions.Count - 1)
                    baseIdx = crit.Item2;
                else
                    baseIdx += f * crit.Item2;
                f *= crit.Item1.CriterionValues.Count;
            }

            if (!matrix[baseIdx])
                throw new ArgumentException($"forbidden criterion combination for {varCharacteristic.Name} specified");

            // Addresses are listed only for allowed combinations. If combination 1 is forbidden,
            // baseIdx 2 maps to address index 1.
            var addrIdx = matrix.Take(baseIdx).Count(x => x);
            if (addrIdx >= varAddr.Addresses.Count)
                throw new ArgumentException($"Count of addresses in VAR_ADDRESS of {varCharacteristic.Name} too small ({addrIdx + 1} required)");

            return varAddr.Addresses[addrIdx];
        }

        #endregion
    }

    /// <summary>
    /// The ExpandableObjectConverter lets property grids expand the table's properties.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
    public abstract class A2LCOMPU_TAB_BASE : A2LNAMEDNODE, IA2LDescription
    {
        #region ctor

        internal A2LCOMPU_TAB_BASE(int startLine) : base(startLine)
        {
        }

        #endregion
        #region properties

        [System.Xml.Serialization.XmlAttribute,
        System.ComponentModel.Category("Data")]
        public string Description { get; set; }

        [System.Xml.Serialization.XmlAttribute,
        System.ComponentModel.Category("Data")]
        public CONVERSION_TYPE ConversionType { get; set; }

        [System.Xml.Serialization.XmlAttribute,
        System.ComponentModel.Category("Data"),
        System.ComponentModel.DefaultValue(null)]
        public string DefaultValue { get; set; }

        #endregion
        #region methods
        
        /// <summary>
        /// Reads three positional parameters from startIndex: name, unescaped description and
        /// conversion type. It always reports success; any further table content is not read here.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            var idx = startIndex;

            Name = parameterList[idx++];
            Description = parameterList[idx++].unescapeStr();
            ConversionType = parameterList[idx++].parseEnum<CONVERSION_TYPE>(parser, this, false);

            return true;
        }

        /// <summary>
        /// Returns the project's conversion methods whose RefCompuTab is this exact table instance.
        /// </summary>
        public override IEnumerable<A2LNODE> getRefNodes()
        {
            var prj = this.getParent<A2LPROJECT>();
            return prj.CompDict.Values.Where(x => x.RefCompuTab == this);
        }
        /// <summary>
        /// Uses this table's own Description as the text passed to the shared helper.
        /// </summary>
        public string getDescriptionAndAnnotation(bool addUserObjects, int maxLines)
        {
            return getDescriptionAndAnnotation(Description, addUserObjects, maxLines);
        }

        #endregion
    }
}
