/*
 * Holds one ASAP2 RECORD_LAYOUT and turns its keyword list into per-axis layout descriptors,
 * alignment values and flags, then offers them sorted by position to code that lays out
 * characteristic data. onInitFromParameter walks the parameter tokens once and dispatches on the
 * first six characters of each keyword; each case consumes that keyword's arguments from the same
 * list, and checkPosition warns whenever positions fail to increase. Per-axis items live in
 * five-slot arrays, indexed X=0, Y=1, Z=2, _4=3 and _5=4 by getIndexFromPar. Alignments and
 * LayoutEntries are built lazily on first read and then cached, so both should be read only after
 * parsing and module linking are done. getRefNodes and getRefFunctions search the parent project
 * for characteristics and functions that point back at this layout.
 */
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace bravelia.ASAP2
{
    /// <summary>
    /// <para>RECORD_LAYOUT indicates how values and axis_pts are arranged in memory.
    /// Different elements like fix_axis_pts, axis_pts, no_axis_pts, etc. can be addressed. In addition all elements can be addressed by standard
    /// addressing types</para>
    /// <para>RECORD_LAYOUT also defines the base type of the values in CHARACTERISTICS and AXIS_PTS.</para>
    /// <para>There shall be only one RECORD_LAYOUT per used base type.</para>
    /// <para>NOTE: Every element of RECORD_LAYOUT is optional.
    /// Not equal to nil is used to indicate that the specified element is not used. The number of ushorts must be 0 (zero).
    /// It is not possible to act as placeholders.</para>
    /// <para>Axis at position 1 (specified by the X axis) does not necessarily
    /// occur first in the CHARACTERISTIC structure. This can have consequences if the axes have 
    /// different data types. In such cases, the user has to specify the sequence of the objects in the CHARACTERISTIC. </para>
    /// <para>
    /// Example: RECORD_LAYOUT AxisLayout
    /// DIST_OP_X 0
    /// NO_AXIS_PTS_X UBYTE INDEX_INCR 2
    /// AXIS_PTS_X 4 SBYTE INDEX_INCR DIRECT
    /// AXIS_RESCALE_X 9 UBYTE 3 INDEX_INCR DIRECT
    /// </para>
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class A2LRECORD_LAYOUT : A2LNAMEDNODE
    {
        /// <summary>
        /// Not serialized itself. Alignments_ carries the record's own values to XML, and this
        /// property exposes the merged view used by getAlignment.
        /// </summary>
        [XmlIgnore]
        [Category("Data")]
        [Description("The alignments mapped into indizes: BYTE=0, WORD=1, LONG=2, FLOAT32_IEEE=3, FLOAT64_IEEE=4, INT64=5.")]
        [ReadOnly(true)]
        public int[] Alignments
        {
            get
            {
                // Built once, on first read: the record's own ALIGNMENT values win (0 = not set by
                // the record), then the module's MOD_COMMON alignments, then the built-in
                // defaults. The setter clears the cache, so the next read picks up the new source.
                if (mAlignmentCache == null)
                {
                    // The parent module's MOD_COMMON is looked up at the first read, and whatever
                    // is linked at that moment stays in the cache. A later link is not seen until
                    // the setter clears the cache.
                    var inherited = this.getParent<A2LMODULE>().RefModCommon?.Alignments ?? mDefaultAlignments;
                    // The merge works slot by slot: own [0, 4, 0] over inherited [1, 2, 4] gives
                    // [1, 4, 4]. With no own alignments, the getter returns the inherited array as
                    // it is and makes no copy here.
                    mAlignmentCache = Alignments_?.Select((a, i) => a != 0 ? a : inherited[i]).ToArray() ?? inherited;
                }
                return mAlignmentCache;
            }
            set
            {
                mAlignmentCache = null;
                Alignments_ = value;
            }
        }
        /// <summary>
        /// The record's own ALIGNMENT values as written, with 0 where a value was not given. This
        /// is what XML serialization stores, and it stays null when the record has no ALIGNMENT
        /// keyword.
        /// </summary>
        [Browsable(false)]
        [DefaultValue(null)] // XmlSerialization Conditional Attribute
        public int[] Alignments_ { get; set; }

        /// <summary>
        /// Holds the merged alignments from the Alignments getter; null means the merge has not
        /// been built yet.
        /// </summary>
        private int[] mAlignmentCache = null;

        /// <summary>
        /// Cache for LayoutEntries. It is built once and no property setter resets it, so it
        /// reflects the descriptors present at its first read.
        /// </summary>
        private List<ItemLayoutDesc> mLayoutEntries;

        /// <summary>
        /// AXIS_PTS_x descriptors by axis slot. A null slot means the record does not define that
        /// axis.
        /// </summary>
        [Category("Data")]
        [Description(mMappedIndizesDesc)]
        [ReadOnly(true)]
        public AxisPtsLayoutDesc[] AxisPts { get; set; } = new AxisPtsLayoutDesc[5];

        /// <summary>
        /// NO_AXIS_PTS_x descriptors by axis slot, each giving the position and data type of the
        /// point-count field.
        /// </summary>
        [Category("Data")]
        [Description(mMappedIndizesDesc)]
        [ReadOnly(true)]
        public NoAxisPtsLayoutDesc[] NoAxisPts { get; set; } = new NoAxisPtsLayoutDesc[5];


        /// <summary>
        /// Fixed axis point counts per axis slot, set by FIX_NO_AXIS_PTS_x. The array is cloned
        /// from the defaults so that parsing one record changes neither the defaults array nor
        /// another record's counts. These plain numbers have no position and never appear in
        /// LayoutEntries.
        /// </summary>
        [Category("Data")]
        [Description(mMappedIndizesDesc)]
        [ReadOnly(true)]
        public int[] FixNoAxisPts { get; set; } = (int[])mDefaultOffsets.Clone();

        [Category("Data")]
        [Description(mMappedIndizesDesc)]
        [ReadOnly(true)]
        public NoAxisPtsLayoutDesc[] SrcAddress { get; set; } = new NoAxisPtsLayoutDesc[5];


        [Category("Data")]
        [Description(mMappedIndizesDesc)]
        [ReadOnly(true)]
        public NoAxisPtsLayoutDesc[] Offset { get; set; } = new NoAxisPtsLayoutDesc[5];

        [Category("Data")]
        [Description(mMappedIndizesDesc)]
        [ReadOnly(true)]
        public NoAxisPtsLayoutDesc[] DistOp { get; set; } = new NoAxisPtsLayoutDesc[5];

        /// <summary>
        /// RIP_ADDR_x descriptors per axis slot; RIP_ADDR_W is kept separately in RipAddrW.
        /// </summary>
        [Category("Data")]
        [Description(mMappedIndizesDesc)]
        [ReadOnly(true)]
        public NoAxisPtsLayoutDesc[] RipAddr { get; set; } = new NoAxisPtsLayoutDesc[5];


        [Category("Data")]
        [Description(mMappedIndizesDesc)]
        [ReadOnly(true)]
        public NoAxisPtsLayoutDesc[] ShiftOp { get; set; } = new NoAxisPtsLayoutDesc[5];

        /// <summary>
        /// RESERVED entries in the order they are parsed. Unlike the five-slot arrays, this list
        /// can hold any number of entries.
        /// </summary>
        [Category("Data")]
        [ReadOnly(true)]
        public List<NoAxisPtsLayoutDesc> Reserved { get; set; } = new List<NoAxisPtsLayoutDesc>();


        /// <summary>
        /// Null when the record has no FNC_VALUES keyword, and DefaultValue(null) lets the
        /// XmlSerializer omit it in that case.
        /// </summary>
        [Category("Data")]
        [ReadOnly(true)]
        [DefaultValue(null)] // XmlSerialization Conditional Attribute
        public FncValuesLayoutDesc FncValues { get; set; } = null;

        /// <summary>
        /// Built from AXIS_RESCALE_X. getIndexFromPar still gives it an axis index, which is 0 for
        /// the trailing X.
        /// </summary>
        [Category("Data")]
        [ReadOnly(true)]
        [Description(mMappedIndizesDesc)]
        [DefaultValue(null)] // XmlSerialization Conditional Attribute
        public AxisRescaleLayoutDesc AxisRescaleX { get; set; } = null;

        [Category("Data")]
        [ReadOnly(true)]
        [Description(mMappedIndizesDesc)]
        [DefaultValue(null)] // XmlSerialization Conditional Attribute
        public NoAxisPtsLayoutDesc NoRescaleX { get; set; } = null;


        [Category("Data")]
        [ReadOnly(true)]
        [DefaultValue(null)] // XmlSerialization Conditional Attribute
        public NoAxisPtsLayoutDesc Identification { get; set; } = null;


        [Category("Data")]
        [ReadOnly(true)]
        [DefaultValue(null)] // XmlSerialization Conditional Attribute
        public NoAxisPtsLayoutDesc RipAddrW { get; set; } = null;


        /// <summary>
        /// Set only by the STATIC_RECORD_LAYOUT keyword, which takes no arguments.
        /// </summary>
        [Category("Data")]
        [DefaultValue(false)]
        public bool StaticRecordLayout { get; set; } = false;

        [Category("Data")]
        [DefaultValue(false)]
        public bool StaticAddressOffsets { get; set; } = false;


        /// <summary>
        /// Every defined layout item of the record in one list, sorted by ascending Position.
        /// FixNoAxisPts and the alignments are not positioned items and are left out.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public IList<ItemLayoutDesc> LayoutEntries
        {
            get
            {
                if (mLayoutEntries == null)
                {
                    mLayoutEntries = new List<ItemLayoutDesc>();
                    // Null array slots are axes the record does not use and are skipped. Reserved
                    // entries are added further down without a null check.
                    foreach (var entry in NoAxisPts)
                        if (entry != null)
                            mLayoutEntries.Add(entry);
                    foreach (var entry in AxisPts)
                        if (entry != null)
                            mLayoutEntries.Add(entry);
                    foreach (var entry in SrcAddress)
                        if (entry != null)
                            mLayoutEntries.Add(entry);
                    foreach (var entry in Offset)
                        if (entry != null)
                            mLayoutEntries.Add(entry);
                    foreach (var entry in DistOp)
                        if (entry != null)
                            mLayoutEntries.Add(entry);
                    foreach (var entry in RipAddr)
                        if (entry != null)
                            mLayoutEntries.Add(entry);
                    foreach (var entry in ShiftOp)
                        if (entry != null)
                            mLayoutEntries.Add(entry);
                    foreach (var entry in Reserved)
                        mLayoutEntries.Add(entry);
                    if (AxisRescaleX != null)
                        mLayoutEntries.Add(AxisRescaleX);
                    if (NoRescaleX != null)
                        mLayoutEntries.Add(NoRescaleX);
                    if (Identification != null)
                        mLayoutEntries.Add(Identification);
                    if (RipAddrW != null)
                        mLayoutEntries.Add(RipAddrW);
                    if (FncValues != null)
                        mLayoutEntries.Add(FncValues);
                    // List.Sort is not stable, so items that share a position, which checkPosition
                    // only warns about, may come out in any order. Positions 3, 1, 2 come out as
                    // 1, 2, 3.
                    mLayoutEntries.Sort((x, y) => x.Position.CompareTo(y.Position));
                }
                return mLayoutEntries;
            }
        }

        #region Constructors

        internal A2LRECORD_LAYOUT(int startLine) : base(startLine) { }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Parses a position token and appends it to positions, and warns when it is not strictly
        /// greater than the last position recorded. The position is kept and returned even after a
        /// warning. With 1 and 4 already recorded, a new 3 warns with (3, 4) and positions becomes
        /// [1, 4, 3], so the next check compares against 3.
        /// </summary>
        private int checkPosition(A2LParser parser, List<int> positions, string posParameter)
        {
            int pos = (int)posParameter.parse2IntVal();
            if (positions.Count > 0 && positions[positions.Count - 1] >= pos)
                parser.onParserMessage(
                    new ParserEventArgs(this, MessageType.Warning, string.Format(Properties.Resources.strInvalidLayoutPos, pos, positions[positions.Count - 1])));
            positions.Add(pos);
            return pos;
        }
        /// <summary>
        /// Reads the layout name, then walks the remaining tokens. Each keyword case advances pIdx
        /// over exactly the arguments it reads, so a wrong argument count in one case shifts every
        /// keyword after it. A later occurrence of a keyword replaces the earlier one in
        /// single-valued properties and array slots. The method returns true on every path that
        /// does not throw.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int pIdx = startIndex;
            Name = parameterList[pIdx++];

            // One list shared by all keyword cases, so the position order is checked across
            // different kinds of item, not only within one kind.
            List<int> positions = new List<int>();
            while (pIdx < parameterList.Count)
            {
                string parameter = parameterList[pIdx++];
                // Dispatch uses the first six characters, and the cases read the full keyword
                // where the suffix matters. A token whose prefix matches no case is skipped
                // without consuming any argument.
                switch(parameter.Substring(0, 6))
                {
                    case "ALIGNM":
                        {
                            // The first ALIGNMENT keyword starts the record's own alignments
                            // as not set (0), so the values not given here come from MOD_COMMON
                            // (linked after loading) or the defaults.
                            if (this.Alignments_ == null)
                                Alignments = new int[mDefaultAlignments.Length];
                            switch (parameter)
                            {
                                case A2LC_AlByte: Alignments_[0] = (int)parameterList[pIdx++].parse2IntVal(); break;
                                case A2LC_AlWord: Alignments_[1] = (int)parameterList[pIdx++].parse2IntVal(); break;
                                case A2LC_AlLong: Alignments_[2] = (int)parameterList[pIdx++].parse2IntVal(); break;
                                case A2LC_AlFloat32: Alignments_[3] = (int)parameterList[pIdx++].parse2IntVal(); break;
                                case A2LC_AlFloat64: Alignments_[4] = (int)parameterList[pIdx++].parse2IntVal(); break;
                                case A2LC_AlInt64: Alignments_[5] = (int)parameterList[pIdx++].parse2IntVal(); break;
                                case A2LC_AlFloat16: Alignments_[6] = (int)parameterList[pIdx++].parse2IntVal(); break;
                                default: break;
                            }
                        }
                        break;
                    case "FNC_VA":
                        {
                            // Arguments are read in keyword order: position, data type, index
                            // mode, address type.
                            int pos = checkPosition(parser, positions, parameterList[pIdx++]);
                            DATA_TYPE dt = parameterList[pIdx++].parseEnum<DATA_TYPE>(parser, this);
                            INDEX_MODE im = parameterList[pIdx++].parseEnum<INDEX_MODE>(parser, this);
                            // Under strict parsing an unresolved index mode falls back to
                            // COLUMN_DIR; otherwise UNDEFINED is kept.
                            if (im == INDEX_MODE.UNDEFINED && parser.StrictParsing)
                                im = INDEX_MODE.COLUMN_DIR;
                            ADDR_TYPE at = parameterList[pIdx++].parseEnum<ADDR_TYPE>(parser, this);
                            FncValues = new FncValuesLayoutDesc(pos, dt, im, at);
                        }
                        break;
                    case "FIX_NO":
                        // FIX_NO_AXIS_PTS_x carries only a count, so it skips checkPosition and
                        // plays no part in the position order.
                        FixNoAxisPts[getIndexFromPar(parameter)] = (int)parameterList[pIdx++].parse2IntVal();
                        break;
                    case "SRC_AD":
                        {
                            int pos = checkPosition(parser, positions, parameterList[pIdx++]);
                            SrcAddress[getIndexFromPar(parameter)] = new NoAxisPtsLayoutDesc(parameter, pos, parameterList[pIdx++].parseEnum<DATA_TYPE>(parser, this));
                        }
                        break;
                    case "AXIS_P":
                        {
                            // The axis index is taken before the position is checked, so a bad
                            // suffix throws before any position is recorded.
                            int idx = getIndexFromPar(parameter);
                            int pos = checkPosition(parser, positions, parameterList[pIdx++]);
                            // Arguments are read in keyword order: position, data type, index
                            // order, address type.
                            AxisPts[idx] = new AxisPtsLayoutDesc(
                                parameter,
                                pos,
                                parameterList[pIdx++].parseEnum<DATA_TYPE>(parser, this),
                                parameterList[pIdx++].parseEnum<INDEX_ORDER>(parser, this),
                                parameterList[pIdx++].parseEnum<ADDR_TYPE>(parser, this), idx);
                        }
                        break;
                    case "NO_AXI":
                        {
                            int idx = getIndexFromPar(parameter);
                            int pos = checkPosition(parser, positions, parameterList[pIdx++]);
                            NoAxisPts[idx] = new NoAxisPtsLayoutDesc(parameter, pos, parameterList[pIdx++].parseEnum<DATA_TYPE>(parser, this), idx);
                        }
                        break;
                    case "AXIS_R":
                        {
                            int idx = getIndexFromPar(parameter);
                            int pos = checkPosition(parser, positions, parameterList[pIdx++]);
                            // AXIS_RESCALE_X reads one extra integer, the maximum number of
                            // rescale pairs, between the data type and the index order.
                            AxisRescaleX = new AxisRescaleLayoutDesc(pos,
                                parameterList[pIdx++].parseEnum<DATA_TYPE>(parser, this),
                                (int)parameterList[pIdx++].parse2IntVal(),
                                parameterList[pIdx++].parseEnum<INDEX_ORDER>(parser, this),
                                parameterList[pIdx++].parseEnum<ADDR_TYPE>(parser, this),
                                idx);
                        }
                        break;
                    case "NO_RES":
                        {
                            int idx = getIndexFromPar(parameter);
                            int pos = checkPosition(parser, positions, parameterList[pIdx++]);
                            NoRescaleX = new NoAxisPtsLayoutDesc(parameter, pos, parameterList[pIdx++].parseEnum<DATA_TYPE>(parser, this), idx);
                        }
                        break;
                    case "OFFSET":
                        {
                            int idx = getIndexFromPar(parameter);
                            int pos = checkPosition(parser, positions, parameterList[pIdx++]);
                            Offset[idx] = new NoAxisPtsLayoutDesc(parameter, pos, parameterList[pIdx++].parseEnum<DATA_TYPE>(parser, this), idx);
                        }
                        break;
                    case "DIST_O":
                        {
                            int idx = getIndexFromPar(parameter);
                            int pos = checkPosition(parser, positions, parameterList[pIdx++]);
                            DistOp[idx] = new NoAxisPtsLayoutDesc(parameter, pos, parameterList[pIdx++].parseEnum<DATA_TYPE>(parser, this), idx);
                        }
                        break;
                    case "RIP_AD":
                        {
                            int pos = checkPosition(parser, positions, parameterList[pIdx++]);
                            // A trailing W selects RIP_ADDR_W, which has no axis slot; any other
                            // suffix goes through getIndexFromPar.
                            if (parameter[parameter.Length - 1] == 'W')
                                RipAddrW = new NoAxisPtsLayoutDesc(parameter, pos, parameterList[pIdx++].parseEnum<DATA_TYPE>(parser, this));
                            else
                            {
                                int idx = getIndexFromPar(parameter);
                                RipAddr[idx] = new NoAxisPtsLayoutDesc(parameter, pos, parameterList[pIdx++].parseEnum<DATA_TYPE>(parser, this), idx);
                            }
                        }
                        break;
                    case "SHIFT_":
                        {
                            int idx = getIndexFromPar(parameter);
                            int pos = checkPosition(parser, positions, parameterList[pIdx++]);
                            ShiftOp[idx] = new NoAxisPtsLayoutDesc(parameter, pos, parameterList[pIdx++].parseEnum<DATA_TYPE>(parser, this), idx);
                        }
                        break;
                    case "RESERV":
                        {
                            int pos = checkPosition(parser, positions, parameterList[pIdx++]);
                            // RESERVED gives a data size rather than a data type, and the size
                            // constructor of NoAxisPtsLayoutDesc maps it to an unsigned type.
                            Reserved.Add(new NoAxisPtsLayoutDesc(pos, parameterList[pIdx++].parseEnum<DATA_SIZE>(parser, this)));
                        }
                        break;
                    case "IDENTI":
                        {
                            int pos = checkPosition(parser, positions, parameterList[pIdx++]);
                            Identification = new NoAxisPtsLayoutDesc(parameter, pos, parameterList[pIdx++].parseEnum<DATA_TYPE>(parser, this));
                        }
                        break;
                    // STATIC_ keywords are flags with no arguments, so pIdx is not advanced.
                    // STATIC_ variants that match neither constant are ignored.
                    case "STATIC":
                        switch(parameter)
                        {
                            case A2LC_STATIC_RECORD_LAYOUT:
                                StaticRecordLayout = true;
                                break;
                            case A2LC_STATIC_ADDRESS_OFFSETS:
                                StaticAddressOffsets = true;
                                break;
                        }
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Maps the last character of a keyword to its axis slot: NO_AXIS_PTS_Y gives 1 and
        /// SHIFT_OP_5 gives 4. Any other ending throws an ArgumentException, which propagates out
        /// of onInitFromParameter.
        /// </summary>
        private static int getIndexFromPar(string parameter)
        {
            switch (parameter[parameter.Length - 1])
            {
                case 'X': return 0; 
                case 'Y': return 1; 
                case 'Z': return 2; 
                case '4': return 3; 
                case '5': return 4; 
                default: throw new ArgumentException("wrong axis parameter: " + parameter);
            }
        }

        /// <summary>
        /// Returns the effective alignment for a data type by its size class from the merged
        /// Alignments: SWORD reads slot 1 and A_INT64 reads slot 5. Signed and unsigned types of
        /// the same width share a slot. A type with no case throws NotSupportedException, and the
        /// first call may build the alignment cache.
        /// </summary>
        public int getAlignment(DATA_TYPE dataType)
        {
            var alignments = Alignments;
            switch (dataType)
            {
                case DATA_TYPE.UBYTE:
                case DATA_TYPE.SBYTE:
                    return alignments[0];
                case DATA_TYPE.UWORD:
                case DATA_TYPE.SWORD:
                    return alignments[1];
                case DATA_TYPE.SLONG:
                case DATA_TYPE.ULONG:
                    return alignments[2];
                case DATA_TYPE.FLOAT32_IEEE:
                    return alignments[3];
                case DATA_TYPE.FLOAT64_IEEE:
                    return alignments[4];
                case DATA_TYPE.A_UINT64:
                case DATA_TYPE.A_INT64:
                    return alignments[5];
                case DATA_TYPE.FLOAT16_IEEE:
                    return alignments[6];
                default: throw new NotSupportedException(dataType.ToString());
            }
        }

        /// <summary>
        /// Returns the characteristics in the project's dictionary whose record layout is this one.
        /// Where is deferred, so the dictionary is scanned each time the result is enumerated, not
        /// when this method returns.
        /// </summary>
        public override IEnumerable<A2LNODE> getRefNodes()
        {
            return getParent<A2LPROJECT>().CharDict.Values.Where(x => x.RefRecordLayout == this);
        }

        /// <summary>
        /// Unlike getRefNodes, this scans eagerly and returns a filled list of the functions whose
        /// ReferencedNodes contains this layout.
        /// </summary>
        public sealed override IEnumerable<A2LREFBASE> getRefFunctions()
        {
            var project = getParent<A2LPROJECT>();
            List<A2LREFBASE> list = new List<A2LREFBASE>();
            foreach (var func in project.FuncDict.Values)
            {
                if (func.ReferencedNodes.Contains(this))
                    list.Add(func);
            }
            return list;
        }

        #endregion Methods

        #region Inner Classes

        /// <summary>
        /// Base for one positioned item in the record: its keyword name, its position in the
        /// record, its data type and its axis slot. The axis slot is -1 when the item belongs to no
        /// axis.
        /// </summary>
        public abstract class ItemLayoutDesc
        {
            protected internal ItemLayoutDesc(string name, int position, DATA_TYPE dataType, int axisIdx = -1)
            {
                Name = name;
                Position = position;
                DataType = dataType;
                AxisIdx = axisIdx;
            }

            [XmlAttribute]
            [DefaultValue(-1)] // XmlSerialization Conditional Attribute
            public int AxisIdx { get; set; } = -1;

            [XmlAttribute]
            public string Name { get; set; }

            [XmlAttribute]
            public int Position { get; set; }

            [XmlAttribute]
            public DATA_TYPE DataType { get; set; }

            /// <summary>
            /// Compares name, position and data type only, so AxisIdx plays no part. The derived
            /// equals methods call this first and then compare their own fields. This is a separate
            /// method and does not override Equals.
            /// </summary>
            protected internal bool equals(ItemLayoutDesc y)
                => y != null &&
                Name == y.Name && Position == y.Position && DataType == y.DataType;

            public abstract override string ToString();
        }

        [TypeConverter(typeof(ExpandableObjectConverter))]
        public sealed class FncValuesLayoutDesc : ItemLayoutDesc
        {
            /// <summary>
            /// The name is fixed to FNC_VALUES, and the axis index keeps the base default of -1.
            /// </summary>
            public FncValuesLayoutDesc(int position, DATA_TYPE dataType, INDEX_MODE indexMode, ADDR_TYPE adressType)
                : base("FNC_VALUES", position, dataType)
            {
                IndexMode = indexMode;
                AdressType = adressType;
            }

            [XmlAttribute]
            public INDEX_MODE IndexMode { get; set; }

            [XmlAttribute]
            public ADDR_TYPE AdressType { get; set; }

            internal bool equals(FncValuesLayoutDesc y)
            {
                if (base.equals(y) == false)
                    return false;
                return
                IndexMode == y.IndexMode && AdressType == y.AdressType;
            }

            /// <summary>
            /// Prints the fields separated by spaces, in the same order the parser reads the
            /// keyword's arguments.
            /// </summary>
            public override string ToString() => string.Format("{0} {1} {2} {3} {4}", Name, Position, DataType, IndexMode, AdressType);
        }

        [TypeConverter(typeof(ExpandableObjectConverter))]
        public class AxisPtsLayoutDesc : ItemLayoutDesc
        {
            /// <summary>
            /// Not sealed, because AxisRescaleLayoutDesc extends it with a pair count.
            /// </summary>
            public AxisPtsLayoutDesc(string name, int position, DATA_TYPE dataType, INDEX_ORDER indexOrder, ADDR_TYPE adressType, int axisIdx) : base(name, position, dataType, axisIdx)
            {
                IndexOrder = indexOrder;
                AdressType = adressType;
            }

            [XmlAttribute]
            public INDEX_ORDER IndexOrder { get; set; }

            [XmlAttribute]
            public ADDR_TYPE AdressType { get; set; }
            internal bool equals(AxisPtsLayoutDesc y)
            {
                if (base.equals(y) == false)
                    return false;
                return
                    IndexOrder == y.IndexOrder && AdressType == y.AdressType;
            }

            public override string ToString() => string.Format("{0} {1} {2} {3} {4}", Name, Position, DataType, IndexOrder, AdressType);
        }

        [TypeConverter(typeof(ExpandableObjectConverter))]
        [DefaultValue(null)] // XmlSerialization Conditional Attribute
        public sealed class AxisRescaleLayoutDesc : AxisPtsLayoutDesc
        {
            /// <summary>
            /// The name is fixed to AXIS_RESCALE_X, while the axis index is passed through from the
            /// parser.
            /// </summary>
            public AxisRescaleLayoutDesc(int position, DATA_TYPE dataType,
                int maxNoRescalePairs, INDEX_ORDER indexOrder, ADDR_TYPE adressType, int axisIdx)
                : base("AXIS_RESCALE_X", position, dataType, indexOrder, adressType, axisIdx)
            {
                MaxNoRescalePairs = maxNoRescalePairs;
            }

            [XmlAttribute]
            public int MaxNoRescalePairs { get; set; }

            /// <summary>
            /// Chains through AxisPtsLayoutDesc.equals and ItemLayoutDesc.equals before comparing
            /// the pair count.
            /// </summary>
            internal bool equals(AxisRescaleLayoutDesc y)
            {
                if (base.equals(y) == false)
                    return false;
                return MaxNoRescalePairs == y.MaxNoRescalePairs;
            }

            /// <summary>
            /// Places MaxNoRescalePairs between the data type and the index order, which matches
            /// the order in which the parser reads the keyword's arguments.
            /// </summary>
            public override string ToString() => string.Format("{0} {1} {2} {3} {4} {5}", Name, Position, DataType, MaxNoRescalePairs, IndexOrder, AdressType);
        }
        [TypeConverter(typeof(ExpandableObjectConverter))]
        [DefaultValue(null)] // XmlSerialization Conditional Attribute
        public sealed class NoAxisPtsLayoutDesc : ItemLayoutDesc
        {
            /// <summary>
            /// Used for every named item that has only a position and a data type, with or without
            /// an axis slot.
            /// </summary>
            public NoAxisPtsLayoutDesc(string name, int position, DATA_TYPE dataType, int axisIdx = -1) 
                : base(name, position, dataType, axisIdx) { }

            /// <summary>
            /// For RESERVED items the base call starts with UBYTE, and the switch replaces it with
            /// UWORD or ULONG for the larger sizes; any other size keeps UBYTE. That way DataSize
            /// read back gives the size that was parsed for BYTE, WORD and LONG.
            /// </summary>
            public NoAxisPtsLayoutDesc(int position, DATA_SIZE dataSize)
                : base("RESERVED", position, DATA_TYPE.UBYTE)
            {
                switch (dataSize)
                {
                    case DATA_SIZE.BYTE:
                        DataType = DATA_TYPE.UBYTE; break;
                    case DATA_SIZE.WORD:
                        DataType = DATA_TYPE.UWORD; break;
                    case DATA_SIZE.LONG:
                        DataType = DATA_TYPE.ULONG; break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// Derived from DataType instead of being stored. FLOAT32_IEEE counts as LONG, and
            /// types with no case, such as FLOAT64_IEEE, throw NotSupportedException.
            /// </summary>
            [XmlAttribute]
            public DATA_SIZE DataSize
            {
                get
                {
                    switch (DataType)
                    {
                        case DATA_TYPE.UBYTE:
                        case DATA_TYPE.SBYTE:
                            return DATA_SIZE.BYTE;
                        case DATA_TYPE.UWORD:
                        case DATA_TYPE.SWORD:
                            return DATA_SIZE.WORD;
                        case DATA_TYPE.ULONG:
                        case DATA_TYPE.SLONG:
                        case DATA_TYPE.FLOAT32_IEEE:
                            return DATA_SIZE.LONG;
                        default:
                            throw new NotSupportedException(DataType.ToString());
                    }
                }
            }

            /// <summary>
            /// RESERVED items print their size and other items their data type. DataSize is
            /// therefore only read for reserved items, and a wider data type on any other item does
            /// not throw here.
            /// </summary>
            public override string ToString()
            {
                if (Name == "RESERVED")
                    return string.Format("{0} {1} {2}", Name, Position, DataSize);
                else
                    return string.Format("{0} {1} {2}", Name, Position, DataType);
            }
        }
        #endregion Inner Classes

        #region Constants
        /// <summary>
        /// Shared description text for the five-slot axis arrays; it matches the slots that
        /// getIndexFromPar assigns.
        /// </summary>
        private const string mMappedIndizesDesc = "Indizes mapped to: X=0, Y=1, Z=2, _4=3, _5=4.";
        #endregion Constants
    }

}
