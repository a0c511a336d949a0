/*
 * Models the module, module-parameter and memory-segment nodes of a parsed ASAP2 description, plus
 * an A2ML block kept as an unsupported node. A module reads its name and description from the
 * parser's parameter list, and then receives its MOD_PAR, MOD_COMMON and variant-coding references
 * through setRefs. From those references it derives merged address ranges and initial memory
 * segments. MOD_PAR parses keyword/value pairs, including system constants and optional
 * MEMORY_LAYOUT children, and translates addresses through XCP or CCP address mappings. After
 * loading, it registers the formulas and the system constants they use before building the formula
 * assembly. Memory segments parse a fixed token sequence and report the characteristics that start
 * inside them.
 */
using bravelia.ASAP2.CCP;
using bravelia.ASAP2.Dbg;
using bravelia.ASAP2.Helpers;
using bravelia.ASAP2.XCP;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace bravelia.ASAP2
{
    /// <summary>
    /// Module node that answers memory-layout and interface queries using the references set by
    /// setRefs, so those queries are meaningful only after setRefs has run.
    /// </summary>
    public sealed class A2LMODULE : A2LNAMEDNODE, IA2LDescription
    {
        #region members

        /// <summary>
        /// Null when the module had no MOD_PAR, which is why every use in this class goes through
        /// the null-conditional operator.
        /// </summary>
        private A2LMOD_PAR mRefModPar;
        /// <summary>
        /// Not null once setRefs has run, because a default MOD_COMMON is created and attached when
        /// none was supplied.
        /// </summary>
        private A2LMOD_COMMON mRefModCommon;
        private A2LVARIANT_CODING mRefVariantCoding;
        #endregion

        #region constructor

        internal A2LMODULE(int startLine)
            : base(startLine)
        {
        }
        #endregion

        #region properties

        [XmlAttribute]
        [Category("Data")]
        public string Description { get; set; }

        public A2LMOD_PAR RefModPar { get { return mRefModPar; } }

        public A2LMOD_COMMON RefModCommon { get { return mRefModCommon; } }

        public A2LVARIANT_CODING RefVariantCoding { get { return mRefVariantCoding; } }
        #endregion

        #region internal

        /// <summary>
        /// Reads the name at startIndex and the escaped description right after it; the method
        /// reports success without checking that either token is present.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            Name = parameterList[startIndex];
            Description = bravelia.ASAP2.Helpers.Extensions.unescapeStr(parameterList[startIndex + 1]);
            return true;
        }

        public MemoryRangeList getMemoryRanges()
        {
            // Builds ranges from the record-layout reference nodes that getNodeList returns for
            // this module.
            return getMemoryRanges(getNodeList<A2LRECORD_LAYOUT_REF>());
        }

        // static version that can be used for characteristic or measurement nodes
        public static MemoryRangeList getMemoryRanges(List<A2LRECORD_LAYOUT_REF> characteristics)
        {
            // The caller's list is sorted in place, so it comes back reordered. The loop below
            // compares each entry only with the last range built, so it yields disjoint ranges
            // only when this sort orders entries by ascending address.
            characteristics.Sort(sortByAddress);
            MemoryRangeList memRanges = new MemoryRangeList();
            for (int i = 0; i < characteristics.Count; i++)
            {
                A2LRECORD_LAYOUT_REF characteristic = characteristics[i];
                uint a2LValueBlockAddress = characteristic.Address;
                // Next is an exclusive end: a characteristic at 0x100 with size 4 gives 0x104.
                uint nextAddress = a2LValueBlockAddress + (uint)characteristic.getSize();

                if (memRanges.Count > 0)
                {
                    MemoryRange memUpdate = memRanges[memRanges.Count - 1];
                    // Overlapping and exactly adjacent blocks are both merged. With a last range
                    // [0x100,0x104), a block at 0x104 of size 2 extends it to [0x100,0x106) rather
                    // than starting a new range.
                    if (a2LValueBlockAddress <= memUpdate.Next)
                    {
                        memUpdate.Start = Math.Min(a2LValueBlockAddress, memUpdate.Start);
                        memUpdate.Next = Math.Max(nextAddress, memUpdate.Next);
                        continue;
                    }
                }
                memRanges.Add(new MemoryRange(a2LValueBlockAddress, nextAddress));
            }
            return memRanges;
        }

        /// <summary>
        /// Tries the sources in this order: MOD_PAR memory segments and layouts, then CCP defined
        /// pages, and finally characteristic addresses. It returns null when none of them gives a
        /// range.
        /// </summary>
        public MemorySegmentList createInitialMemorySegments(bool excludeRAM)
        {
            // Keyed by range start address, so a later source with the same start overwrites the
            // type recorded by an earlier one.
            Dictionary<uint, MEMORYPRG_TYPE> memPrgTypes = [];
            MemoryRangeList memRangeList = [];

            List<A2LMEMORY_SEGMENT> memSegments = mRefModPar?.getNodeList<A2LMEMORY_SEGMENT>();
            if (memSegments != null)
            {
                foreach (A2LMEMORY_SEGMENT memSegment in memSegments)
                {
                    // Zero-size segments are skipped so they cannot produce empty ranges.
                    if (memSegment.Size == 0) continue;
                    // With excludeRAM set, a DATA segment is dropped only when its memory type is
                    // RAM or REGISTER; DATA segments of any other memory type are kept.
                    if (excludeRAM && memSegment.PrgType == MEMORYPRG_TYPE.DATA)
                    {
                        switch (memSegment.MemoryType)
                        {
                            case MEMORY_TYPE.RAM:
                            case MEMORY_TYPE.REGISTER:
                                continue;
                            default: break;
                        }
                    }
                    memPrgTypes[memSegment.Address] = memSegment.PrgType;
                    memRangeList.Add(new MemoryRange(memSegment.Address, memSegment.Address + memSegment.Size));
                }
            }

            List<A2LMEMORY_LAYOUT> memLayouts = mRefModPar?.getNodeList<A2LMEMORY_LAYOUT>();
            if (memLayouts != null)
            {
                foreach (A2LMEMORY_LAYOUT memLayout in memLayouts)
                {
                    // Memory layouts are added next to the segments, and for the same start
                    // address their program type replaces the segment's type.
                    if (memLayout.Size == 0) continue;
                    memPrgTypes[memLayout.Address] = toMemoryPrgType(memLayout.PrgType);
                    memRangeList.Add(new MemoryRange(memLayout.Address, memLayout.Address + memLayout.Size));
                }
            }

            // CCP defined pages are read only when the segments and layouts produced no range at
            // all.
            if (memRangeList.Count == 0)
            {
                // Iterates a copy of the IF_DATA node list, not the live list.
                foreach (A2LNODE ifData in new List<A2LNODE>(getNodeList<A2LIF_DATA>().ToArray()))
                {
                    foreach (A2LCCP_DEFINED_PAGES pages in ifData.enumChildNodes<A2LCCP_DEFINED_PAGES>())
                    {
                        if (pages.Length == 0) continue;
                        // Any page that has the kRAM flag set is skipped when RAM is excluded,
                        // even if it carries other flags as well.
                        if (excludeRAM && (pages.PageType & CCP_MEMORY_PAGE_TYPE.kRAM) > 0) continue;
                        memPrgTypes[pages.Address] = toMemoryPrgType(pages.PageType);
                        memRangeList.Add(new MemoryRange(pages.Address, pages.Address + pages.Length));
                    }
                }
            }

            // The list is sorted by start and then walked from the end. This lets RemoveAt(i) drop
            // the merged entry without skipping an index, and the widened range at i-1 is then
            // compared with i-2. For example, [0x0,0x100) CODE and [0x80,0x200) CODE become
            // [0x0,0x200).
            memRangeList.Sort((x, y) => x.Start.CompareTo(y.Start));
            for (int i = memRangeList.Count - 1; i >= 1; i--)
            {
                MemoryRange curRange = memRangeList[i], preRange = memRangeList[i - 1];
                // Ranges merge only when they touch or overlap and have the same program type. A
                // DATA range adjoining a CODE range stays separate.
                if (preRange.Next >= curRange.Start && memPrgTypes[preRange.Start] == memPrgTypes[curRange.Start])
                {
                    preRange.Start = Math.Min(preRange.Start, curRange.Start);
                    preRange.Next = Math.Max(preRange.Next, curRange.Next);
                    memRangeList.RemoveAt(i);
                }
            }

            // Last resort: derive ranges from the EPK string and from calibration characteristics.
            if (memRangeList.Count == 0)
            {
                // create segments from calibration variables of actual variant
                if (!string.IsNullOrEmpty(mRefModPar?.EPK))
                {
                    // The EPK range spans one byte per character of the EPK string, starting at
                    // EPKAddress.
                    memRangeList.Add(new MemoryRange(mRefModPar.EPKAddress, mRefModPar.EPKAddress + (uint)mRefModPar.EPK.Length));
                }
                A2LPROJECT project = getParent<A2LPROJECT>();

                // Adds one range for each characteristic in the project's dictionary, whatever its
                // memory type.
                foreach (var refCharacteristic in project.CharDict.Values)
                {
                    memRangeList.Add(new MemoryRange(refCharacteristic.Address, (uint)(refCharacteristic.Address + refCharacteristic.getSize())));
                }

                // The variant coding is taken from the module returned by project.getNode, not
                // from this instance's own reference.
                A2LVARIANT_CODING activeVariantCoding = project.getNode<A2LMODULE>(false).RefVariantCoding;
                if (activeVariantCoding != null)
                {

                    // variant characeristics
                    foreach (A2LVAR_CHARACTERISTIC var_charact in activeVariantCoding.enumChildNodes<A2LVAR_CHARACTERISTIC>())
                    {
                        // Variant characteristics missing from the project's dictionary are
                        // ignored. Each address listed for a known one adds a range the size of
                        // that characteristic.
                        if (project.CharDict.TryGetValue(var_charact.Name, out A2LRECORD_LAYOUT_REF refCharacteristic))
                        {
                            int size = refCharacteristic.getSize();
                            A2LVAR_ADDRESS var_addr = var_charact.getNode<A2LVAR_ADDRESS>();
                            if (var_addr != null)
                            {
                                foreach (uint addr in var_addr.Addresses)
                                {
                                    memRangeList.Add(new MemoryRange(addr, (uint)(addr + size)));
                                }
                            }
                        }
                    }
                }

                // The reduce step with argument 8 is applied only in this fallback path.
                memRangeList.reduce(8);
            }

            if (memRangeList.Count == 0) return null;

            List<MemorySegment> memorySegments = [];
            foreach (MemoryRange memRange in memRangeList)
            {
                // Fallback ranges never get a type entry, so TryGetValue leaves the enum's default
                // value; any range whose type is NONE is reported as DATA.
                memPrgTypes.TryGetValue(memRange.Start, out MEMORYPRG_TYPE memPrgType);
                MEMORYPRG_TYPE type = (memPrgType == MEMORYPRG_TYPE.NONE) ? MEMORYPRG_TYPE.DATA : memPrgType;
                // The segment size is the exclusive end minus the start.
                memorySegments.Add(new MemorySegment(memRange.Start, memRange.Next - memRange.Start, type));
            }
            return new MemorySegmentList(memorySegments);
        }

        /// <summary>
        /// Converts a memory-layout program type; any value other than code, data or reserved
        /// throws NotSupportedException.
        /// </summary>
        private static MEMORYPRG_TYPE toMemoryPrgType(PRG_TYPE prgType)
        {
            switch (prgType)
            {
                case PRG_TYPE.PRG_CODE: return MEMORYPRG_TYPE.CODE;
                case PRG_TYPE.PRG_DATA: return MEMORYPRG_TYPE.DATA;
                case PRG_TYPE.PRG_RESERVED: return MEMORYPRG_TYPE.RESERVED;
                default: throw new NotSupportedException(prgType.ToString());
            }
        }

        private static MEMORYPRG_TYPE toMemoryPrgType(CCP_MEMORY_PAGE_TYPE pageType)
        {
            // Pages with the kProgram flag count as CODE; every other page type counts as DATA.
            if ((pageType & CCP_MEMORY_PAGE_TYPE.kProgram) > 0) return MEMORYPRG_TYPE.CODE;
            return MEMORYPRG_TYPE.DATA;
        }

        /// <summary>
        /// Returns the media of the first IF_DATA whose name starts with A2LC_XCP, or an empty list
        /// when there is none.
        /// </summary>
        public IList<A2LXCP_MEDIA> getXCPInterfaces()
        {
            foreach (var ifData in getNodeList<A2LIF_DATA>())
            {
                if (ifData.Name.StartsWith(A2LC_XCP))
                {
                    return ifData.getNodeList<A2LXCP_MEDIA>();
                }
            }
            return [];
        }

        /// <summary>
        /// The first IF_DATA that has an XCP protocol layer supplies the PAG, DAQ, PGM and media
        /// entries, and the media are appended to the caller's list, which must not be null at that
        /// point. The checksum is taken from the MOD_PAR's XCP segment, and the result is true only
        /// when the list holds media and a protocol layer was found.
        /// </summary>
        [Obsolete("This is the legacy method, use the getXCPInterfaces method")]
        public bool getXCPSettings(ref List<A2LXCP_MEDIA> xcpMediaList, out A2LXCP_PROTOCOL_LAYER xcpProtocolLayer, out A2LXCP_CHECKSUM xcpChecksum, out A2LXCP_PAG xcpPAG, out A2LXCP_DAQ xcpDAQ, out A2LXCP_PGM xcpPGM)
        {
            xcpProtocolLayer = null;
            xcpPAG = null;
            xcpDAQ = null;
            xcpPGM = null;
            foreach (A2LIF_DATA ifData in getNodeList<A2LIF_DATA>())
            {
                if ((xcpProtocolLayer = ifData.getNode<A2LXCP_PROTOCOL_LAYER>()) != null)
                {
                    xcpPAG = ifData.getNode<A2LXCP_PAG>();
                    xcpDAQ = ifData.getNode<A2LXCP_DAQ>();
                    xcpPGM = ifData.getNode<A2LXCP_PGM>();
                    xcpMediaList.AddRange(ifData.getNodeList<A2LXCP_MEDIA>());
                    break;
                }
            }
            xcpChecksum = null;
            A2LXCP_SEGMENT xcp_segment = mRefModPar?.getNode<A2LXCP_SEGMENT>(true);
            if (xcp_segment != null)
            {
                xcpChecksum = xcp_segment.getNode<A2LXCP_CHECKSUM>(true);
            }

            return xcpMediaList != null && xcpMediaList.Count > 0 && xcpProtocolLayer != null;
        }

        /// <summary>
        /// Returns the transport blob of the first IF_DATA that contains one, or null when none
        /// does.
        /// </summary>
        public A2LCCP_TP_BLOB getCCPInterface()
        {
            A2LCCP_TP_BLOB tpBlob = null;
            foreach (A2LIF_DATA ifData in getNodeList<A2LIF_DATA>())
            {
                if ((tpBlob = ifData.getNode<A2LCCP_TP_BLOB>()) != null) break;
            }
            return tpBlob;
        }

        public string getDescriptionAndAnnotation(bool addUserObjects, int maxLines)
        {
            return getDescriptionAndAnnotation(Description, addUserObjects, maxLines);
        }

        /// <summary>
        /// Stores the references resolved by the parser. A missing MOD_PAR only raises a warning,
        /// whereas a missing MOD_COMMON is replaced so later code can rely on it.
        /// </summary>
        internal void setRefs(A2LParser parser, A2LMOD_PAR modPar, A2LMOD_COMMON modCommon, A2LVARIANT_CODING varCoding)
        {
            mRefModPar = modPar;
            if (mRefModPar == null)
            {
                parser.onParserMessage(new ParserEventArgs(this, MessageType.Warning, string.Format(Properties.Resources.strPrjMissingModPar, bravelia.Helpers.Extensions.AppName)));
            }
            mRefVariantCoding = varCoding;
            mRefModCommon = modCommon;
            if (mRefModCommon == null)
            {
                // The default MOD_COMMON uses the ModCommonBO setting and is added as a child, so
                // it becomes part of the module tree; an info message reports this.
                mRefModCommon = A2LMOD_COMMON.createDefault(Properties.Settings.Default.ModCommonBO);
                addChild(mRefModCommon, true);
                parser.onParserMessage(new ParserEventArgs(mRefModCommon, MessageType.Info, String.Format(Properties.Resources.strModCommonCreated, Properties.Settings.Default.ModCommonBO)));
            }
        }
        #endregion
    }

    /// <summary>
    /// A2ML content is kept as an unsupported node tagged with the A2ML type name.
    /// </summary>
    public sealed class A2LA2ML : A2LUNSUPPORTEDNODE
    {
        internal A2LA2ML(int startLine)
            : base(startLine, A2LType.A2ML.ToString())
        { }
    }

    /// <summary>
    /// Module-parameter node that holds ECU identification data, the system constants used by
    /// formulas, and the memory segments used for address mapping.
    /// </summary>
    public sealed class A2LMOD_PAR : A2LNODE, IA2LDescription, IBuildAfterLoad
    {
        #region constructor

        internal A2LMOD_PAR(int startLine)
            : base(startLine)
        {
        }
        #endregion

        #region properties

        [XmlAttribute]
        [Category("Data")]
        public string Description { get; set; }

        [XmlAttribute]
        [Category("Data")]
        public string Version { get; set; }

        [XmlAttribute]
        [Category("Data")]
        public string Supplier { get; set; }

        [XmlAttribute]
        [Category("Data")]
        public string Customer { get; set; }

        [XmlAttribute]
        [Category("Data")]
        public string CustomerNo { get; set; }

        [XmlAttribute]
        [Category("Data")]
        public string User { get; set; }

        [XmlAttribute]
        [Category("Data")]
        public string PhoneNo { get; set; }

        [XmlAttribute]
        [Category("Data")]
        public string ECU { get; set; }

        [XmlAttribute]
        [Category("Data")]
        public string CPU { get; set; }

        /// <summary>
        /// Stays -1 when the keyword is absent.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [DefaultValue(-1)]
        public int NoOfInterfaces { get; set; } = -1;

        [XmlAttribute]
        [Category("Data")]
        public string EPK { get; set; }

        /// <summary>
        /// Stays uint.MaxValue when absent; mapAddress returns that value unchanged.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        [DefaultValue(typeof(uint), "0xFFFFFFFF")]
        public uint EPKAddress { get; set; } = uint.MaxValue;

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        [DefaultValue(typeof(uint), "0")]
        public uint ECUCalibrationOffset { get; set; }

        /// <summary>
        /// Replaced during parsing by a dictionary whose key comparer depends on strict parsing.
        /// </summary>
        [XmlIgnore]
        [Category("Data")]
        public Dictionary<string, string> SystemConstants { get; private set; } = [];

        /// <summary>
        /// Serialization proxy: the getter wraps the current dictionary, and the setter passes the
        /// existing dictionary to the proxy's getDict.
        /// </summary>
        [Browsable(false)]
        public DictionaryProxy<string, string> SystemConstants_
        {
            get { return new(SystemConstants); }
            set { value.getDict(SystemConstants); }
        }
        #endregion

        #region internal
        /// <summary>
        /// Each loop pass consumes a keyword and a value, and runs only while at least two tokens
        /// remain. An unknown keyword steps back one token, so its value is tried as the next
        /// keyword.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            // Strict parsing makes constant names case-sensitive; otherwise names differing only
            // in case share one entry.
            SystemConstants = new(parser.StrictParsing ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
            int i = startIndex;
            Description = bravelia.ASAP2.Helpers.Extensions.unescapeStr(parameterList[i++]);
            while (i < parameterList.Count - 1)
            {
                string key = parameterList[i++];
                string value = parameterList[i++];
                switch (key)
                {
                    case A2LC_Version: Version = value; break;
                    case A2LC_Supplier: Supplier = value; break;
                    case A2LC_Customer: Customer = value; break;
                    case A2LC_CustomerNo: CustomerNo = value; break;
                    case A2LC_User: User = value; break;
                    case A2LC_PhoneNo: PhoneNo = value; break;
                    case A2LC_Ecu: ECU = value; break;
                    case A2LC_CpuType: CPU = value; break;
                    case A2LC_NoOfIFs: NoOfInterfaces = (int)value.parse2IntVal(); break;
                    case A2LC_Epk: EPK = value; break;
                    case A2LC_AddrEpk: EPKAddress = (uint)value.parse2IntVal(); break;
                    case "ECU_CALIBRATION_OFFSET": ECUCalibrationOffset = (uint)value.parse2IntVal(); break;
                    // SYSTEM_CONSTANT consumes three tokens: the keyword, the name and the value.
                    // A repeated name keeps the last value, and an empty value is stored after a
                    // warning.
                    case A2LC_SysConst:
                        string constValue = parameterList[i++];
                        if (string.IsNullOrEmpty(constValue))
                        {
                            parser.onParserMessage(new ParserEventArgs(this, MessageType.Warning, string.Format(Properties.Resources.strEmptySystemConstant, value)));
                        }
                        SystemConstants[value] = constValue;
                        break;
                    case "MEMORY_LAYOUT":
                        // In strict mode the keyword and the token after it are skipped, and the
                        // remaining layout tokens are then read as keywords.
                        if (parser.StrictParsing) break;    // memory layout is not part of a2l specification
                        Childs ??= [];
                        // The layout constructor reads from i, the program type taken as value,
                        // and leaves i on the next keyword.
                        i--;    // move pointer to line start
                        A2LMEMORY_LAYOUT memLayout = new(parser, StartLine, parameterList, ref i);
                        Childs.Add(memLayout);
                        break;
                    default: i--; break;
                }
            }
            return true;
        }

        /// <summary>
        /// Finds the first memory segment holding a mapping whose source range (or destination
        /// range when revert is set) contains the address, and applies the offset. For example,
        /// with source 0x80000000, destination 0x90000000 and length 0x1000, 0x80000010 maps to
        /// 0x90000010 and reverts back. An address with no matching mapping is returned unchanged.
        /// </summary>
        public uint mapAddress(uint address, bool useXCP = true, bool revert = false)
        {
            long shift = 0;
            if (address == uint.MaxValue) return address;    // expression
            foreach (var memSegment in enumChildNodes<A2LMEMORY_SEGMENT>())
            {
                if (useXCP)
                {
                    var xcp_mappings = memSegment.getNodeList<A2LXCP_ADDRESS_MAPPING>(true);
                    var xcp_mapping = revert
                        ? xcp_mappings.FirstOrDefault(x => address >= x.DstAddress && address < x.DstAddress + x.Length)
                        : xcp_mappings.FirstOrDefault(x => address >= x.SrcAddress && address < x.SrcAddress + x.Length);
                    if (xcp_mapping != null)
                    {
                        shift = xcp_mapping.DstAddress - xcp_mapping.SrcAddress;
                        break;
                    }
                }
                else
                {
                    var ccp_mappings = memSegment.getNodeList<A2LCCP_ADDRESS_MAPPING>(true);
                    var ccp_mapping = revert
                        ? ccp_mappings.FirstOrDefault(x => address >= x.MapAddress && address < x.MapAddress + x.Length)
                        : ccp_mappings.FirstOrDefault(x => address >= x.BaseAddress && address < x.BaseAddress + x.Length);
                    if (ccp_mapping != null)
                    {
                        shift = ccp_mapping.MapAddress - ccp_mapping.BaseAddress;
                        break;
                    }
                }
            }
            // The result is cast back to uint, so it wraps modulo 2^32.
            return (uint)(revert ? address - shift : address + shift);
        }
        #endregion

        #region IA2LDescription

        string IA2LDescription.DisplayName
        {
            get { return Type.ToString(); }
        }

        public string getDescriptionAndAnnotation(bool addUserObjects, int maxLines)
        {
            return getDescriptionAndAnnotation(Description, addUserObjects, maxLines);
        }
        #endregion

        #region IBuildAfterLoad
        /// <summary>
        /// Collects the formulas of FORM conversion methods, reporting an error and skipping those
        /// with a missing or empty formula. Nothing is registered when no formula remains.
        /// Otherwise the constants are added first, then the formulas, and the assembly is built
        /// with the full constant set.
        /// </summary>
        void IBuildAfterLoad.execute(A2LParser parser)
        {
            Dictionary<string, string> dependantConstants = [];
            List<A2LFORMULA> formulaConstants = [];
            foreach (A2LCOMPU_METHOD compuMethod in parser.Project.CompDict.Values)
            {
                if (compuMethod.ConversionType == CONVERSION_TYPE.FORM)
                {
                    A2LFORMULA formula = compuMethod.getNode<A2LFORMULA>();
                    if (formula == null)
                    {
                        parser.onParserMessage(new ParserEventArgs(compuMethod, MessageType.Error, Properties.Resources.strMissingFormula));
                        continue;
                    }
                    if (string.IsNullOrEmpty(formula.Formula))
                    {
                        parser.onParserMessage(new ParserEventArgs(compuMethod, MessageType.Error, Properties.Resources.strUndefinedFormula));
                        continue;
                    }
                    formulaConstants.Add(formula);
                    // check dependant mod_par constants inside formula
                    foreach (var constant in SystemConstants.Where(x => formula.Formula.Contains(x.Key)))
                    {
                        dependantConstants[constant.Key] = constant.Value;
                    }
                }
            }
            if (formulaConstants.Count == 0) return;
            foreach (var dependantConstant in dependantConstants)
            {
                parser.Project.FormulaDict.add(parser, dependantConstant.Key, dependantConstant.Value);
            }
            foreach (A2LFORMULA formula in formulaConstants)
            {
                parser.Project.FormulaDict.add(parser, formula);
            }
            parser.Project.FormulaDict.buildAssembly(parser, SystemConstants);
        }
        #endregion
    }

    /// <summary>
    /// Memory-segment node that reports the characteristics whose start address falls inside its
    /// range.
    /// </summary>
    public sealed class A2LMEMORY_SEGMENT : A2LNAMEDNODE, IA2LMemory, IA2LDescription
    {
        #region members

        /// <summary>
        /// Each instance gets its own copy of mDefaultOffsets, and the length of that array sets
        /// how many offset tokens are parsed.
        /// </summary>
        [Category("Data")]
        [DefaultValue(null)]
        public int[] Offsets { get; set; } = (int[])mDefaultOffsets.Clone();
        #endregion

        #region constructor

        internal A2LMEMORY_SEGMENT(int startLine)
            : base(startLine)
        {
        }
        #endregion

        #region properties

        [XmlAttribute]
        [Category("Data")]
        public string Description { get; set; }

        [XmlAttribute]
        [Category("Data")]
        public MEMORYPRG_TYPE PrgType { get; set; }

        [XmlAttribute]
        [Category("Data")]
        public MEMORY_TYPE MemoryType { get; set; }

        [XmlAttribute]
        [Category("Data")]
        public MEMORY_ATTRIBUTE MemoryAttribute { get; set; }

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        public uint Address { get; set; }

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        public uint Size { get; set; }
        #endregion

        #region internal

        /// <summary>
        /// Reads tokens in a fixed order: name, description, program type, memory type, attribute,
        /// address, size, then one integer for each Offsets element. Too few tokens makes the list
        /// indexer throw.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int i = startIndex;
            Name = parameterList[i++];
            Description = bravelia.ASAP2.Helpers.Extensions.unescapeStr(parameterList[i++]);
            PrgType = parameterList[i++].parseEnum<MEMORYPRG_TYPE>(parser, this, false);
            MemoryType = parameterList[i++].parseEnum<MEMORY_TYPE>(parser, this, false);
            MemoryAttribute = parameterList[i++].parseEnum<MEMORY_ATTRIBUTE>(parser, this, false);
            Address = (uint)parameterList[i++].parse2IntVal();
            Size = (uint)parameterList[i++].parse2IntVal();
            for (int j = 0; j < Offsets.Length; j++)
            {
                Offsets[j] = (int)parameterList[i++].parse2IntVal();
            }
            return true;
        }

        /// <summary>
        /// Only each characteristic's start address is tested against the half-open range, so a
        /// characteristic that starts inside but extends past the end is still included.
        /// </summary>
        public override IEnumerable<A2LNODE> getRefNodes()
        {
            uint max = Address + Size;
            return getParent<A2LPROJECT>().CharDict.Values.Where(x => x.Address >= Address && x.Address < max);
        }
        #endregion

        #region IA2LMemory

        string IA2LMemory.toUserDescriptrion()
        {
            return $"Memory segment {Name}{(string.IsNullOrEmpty(Description) ? string.Empty : $"\n{Description}")}\n\tType\t{PrgType}\n\tAddress\t0x{Address:X}\n\tSize\t0x{Size:X}";
        }

        bool IA2LMemory.contains(uint address)
        {
            // Half-open test: an address equal to Address + Size is outside the segment.
            return address >= Address && address < Address + Size;
        }

        /// <summary>
        /// DATA, CODE and CALIBRATION segments are writable; every other program type is read-only.
        /// </summary>
        bool IA2LMemory.IsReadOnly
        {
            get
            {
                switch (PrgType)
                {
                    case MEMORYPRG_TYPE.DATA:
                    case MEMORYPRG_TYPE.CODE:
                    case MEMORYPRG_TYPE.CALIBRATION:
                        return false;
                    default: return true;
                }
            }
        }
        #endregion

        #region IA2LDescription

        /// <summary>
        /// Appends the program, memory type and attribute, start and length after the description
        /// and annotation text.
        /// </summary>
        public string getDescriptionAndAnnotation(bool addUserObjects, int maxLines)
        {
            System.Text.StringBuilder sb = new(getDescriptionAndAnnotation(Description, addUserObjects, maxLines));
            sb.Append($"\n\nType:{PrgType}({MemoryType}/{MemoryAttribute})\nStart:0x{Address:X} Length:0x{Size:X}");
            return sb.ToString();
        }
        #endregion
    }
}
