/*
 * Reads an ELF object file into memory-mapped structures and matches its symbols against the
 * calibration addresses of an A2L project. open checks the header and picks the 32- or 64-bit
 * layouts, swapping byte order when the file's order differs from the host's. It then loads every
 * section header after the first, names the sections from the section-name string table, and fills
 * Symbols from each symbol table. analyzeDwarf can then run the DWARF parser with options it
 * stores on the instance. getValuesToSynchronize looks up each A2L address through searchSymbol,
 * which uses DWARF data when present and the ELF symbol table otherwise, and reports how each
 * address should be updated.
 */
namespace bravelia.Symbols.ELF
{
    #region References

    using bravelia.ASAP2;
    using bravelia.Helpers;
    using bravelia.Logging;
    using bravelia.Symbols.ELF.DWARF;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;

    #endregion References

    /// <summary>
    /// Holds the open reader for its whole life, so every section and symbol read after open goes
    /// through the same stream. Dispose closes it.
    /// </summary>
    public sealed class ELFFile : SymbolFile, IDisposable
    {
        #region Fields

        /// <summary>
        /// Compared with the first four file bytes read through BitConverter in host order. The
        /// check runs before any byte-order swap, since the magic bytes sit at the same place in
        /// every ELF file.
        /// </summary>
        private const uint MagicNo = 0x464C457F;

        /// <summary>
        /// Shared by all instances. open logs failures at Fatal level and analyzeDwarf logs at Info
        /// level.
        /// </summary>
        private static readonly ILog mLogger = LogManager.GetLogger(typeof(ELFFile));

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Only open calls this, once the header has been checked and swapped. The reader passed in
        /// is owned by the new instance from then on.
        /// </summary>
        private ELFFile(ELFHeader header, string path, BinaryReader br, bool changeEndianess) : base(null)
        {
            Header = header;
            SourceFile = path;
            Reader = br;
            ChangeEndianess = changeEndianess;
        }

        #endregion Constructors

        #region Properties

        public ELFHeader Header { get; }
        public BinaryReader Reader { get; }
        public SectionList Sections { get; } = new SectionList();
        public SymbolDict Symbols { get; } = new SymbolDict();
        /// <summary>
        /// Stays null unless the DWARF parser sets it. searchSymbol switches its whole lookup
        /// strategy on whether this is null.
        /// </summary>
        public DWARFInfo Dwarf { get; internal set; }

        /// <summary>
        /// Set by analyzeDwarf before the DWARF parser runs, as an option for that parser.
        /// </summary>
        internal bool CreateFlatArrays { get; set; }
        /// <summary>
        /// Set by analyzeDwarf. It becomes Int32.MaxValue whenever an A2L symbol set is supplied.
        /// </summary>
        internal int MaxVarDepth { get; set; }

        /// <summary>
        /// Set of A2L symbol names
        /// </summary>
        internal HashSet<string> A2lSymbols { get; private set; }

        /// <summary>
        /// True when the file's byte order differs from the host's. Headers, sections and symbols
        /// are swapped with it while open parses them, and it is passed on to the DWARF parser.
        /// </summary>
        internal bool ChangeEndianess { get; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Open ELF file
        /// </summary>
        /// <param name="path">The path</param>
        /// <returns>ELF file object</returns>
        public static ELFFile open(string path, bool copyFileToMemory = true)
        {
            // Stays null until the header has been accepted. The finally block uses it as the
            // failure flag that decides whether the streams get closed.
            ELFFile target = null;

            FileStream fs = null;
            BinaryReader br = null;
            MemoryStream ms = null;
            try
            {
                // https ://pyelftools.readthedocs.io/en/latest/elfparsing.html
                // Parse ELF header
                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // A file too short for even the 32-bit header is rejected before any read. The
                // finally block still closes the file stream.
                if (fs.Length < ELFHeader32.StructSize)
                    return null;

                // -> Copy file completely to memory
                if (copyFileToMemory)
                {
                    // With copying on, the whole file is read into memory and the file handle is
                    // released at once. parseNullTerminatedUTF8String and readUTF8String then take
                    // their fast paths that scan the MemoryStream buffer directly.
                    ms = new MemoryStream();
                    fs.CopyTo(ms);
                    fs.Close();
                    ms.Position = 0;
                    // UTF-8 is given to the reader so that the character-by-character name loops
                    // decode multi-byte names.
                    br = new BinaryReader(ms, Encoding.UTF8);
                }
                else
                {
                    // Without copying, the reader keeps the file open with read sharing until
                    // Dispose.
                    br = new BinaryReader(fs, Encoding.UTF8);
                }

                // EI_MAG 4 bytes
                // EI_CLASS 0x01 (1 Byte)	Format(32 / 64 Bit)
                // EI_DATA 0x01 (1 Byte)
                // EI_VERSION 0x00 (1 Byte)
                // EI_OSABI 0x00 (1 Byte)
                byte[] arr = br.ReadBytes(5);
                // Only the first four of the five bytes read form the magic value. The fifth byte
                // is the class byte used next.
                uint magic = BitConverter.ToUInt32(arr, 0);
                // A non-ELF file returns null, not an exception.
                if (magic != MagicNo)
                    return null;

                // 32/64bit
                FormatType format = (FormatType)arr[4];

                // Read actual header
                br.BaseStream.Position = 0x0;
                ELFHeader header = null;
                // Any class byte other than the two known values leaves header null, and the
                // method returns null below.
                switch (format)
                {
                    case FormatType._32Bit:
                        arr = br.ReadBytes(ELFHeader32.StructSize);
                        // If the raw bytes can't be converted into the header class, header stays
                        // null and the file is rejected.
                        if (arr.convertToReference(out ELFHeader32 h32))
                            header = h32;
                        break;

                    case FormatType._64Bit:
                        arr = br.ReadBytes(ELFHeader64.StructSize);
                        if (arr.convertToReference(out ELFHeader64 h64))
                            header = h64;
                        break;
                }

                if (header == null)
                    return null;

                // If byte order to change
                var changeEndianess = (BitConverter.IsLittleEndian && header.Endianness == EndiannessType.BigEndian) ||
                                      (!BitConverter.IsLittleEndian && header.Endianness == EndiannessType.LittleEndian);
                // The header must be swapped before its size, section offset, entry size and entry
                // count are used below. Otherwise those values would be read in the wrong byte
                // order.
                if (changeEndianess)
                    header.changeEndianess();

                // The declared header size must equal one of the two struct sizes. Example: a
                // 64-bit file must state exactly ELFHeader64.StructSize.
                if (header.Size != ELFHeader32.StructSize && header.Size != ELFHeader64.StructSize)
                    return null;

                // Sections and Symbols are filled on this object from here on.
                target = new ELFFile(header, path, br, changeEndianess);

                // Section names
                ELFSection headerSectNames = null;

                // Read sections
                for (int i = 1; i < header.SectHdrEntryCount; i++)
                {
                    // Entry 0 is skipped, so Sections[k] holds section header k+1. Example:
                    // SectHdrOffs 0x1000, entry size 40, i 2 gives position 0x1050.
                    br.BaseStream.Position = (long)header.SectHdrOffs + (i * header.SectHdrEntrySize);
                    arr = br.ReadBytes(header.SectHdrEntrySize);

                    // A section that fails conversion is not added to Sections.
                    ELFSection section = null;
                    switch (header.Format)
                    {
                        case FormatType._32Bit:
                            if (arr.convertToReference(out ELFSection32 p32))
                                section = p32;
                            break;

                        case FormatType._64Bit:
                            if (arr.convertToReference(out ELFSection64 p64))
                                section = p64;
                            break;
                    }

                    // Each section is swapped before it is stored, so all later reads of offsets
                    // and sizes see host order.
                    if (section != null)
                    {
                        if (changeEndianess)
                            section.changeEndianess();

                        // The name starts as null. createNames fills it once all headers are
                        // loaded.
                        target.Sections.Add(new SectionValue(section));

                        // The header's section-name index picks out the string table that
                        // createNames reads every section name from.
                        if (header.SectHdrEntryIdxName == i)
                            headerSectNames = section;
                    }
                }

                // Section names
                target.Sections.createNames(headerSectNames, br);

                // Read symbols
                var symTabs = target.Sections.getSymTabs();
                // Each symbol table resolves names through its linked string table (sh_link).
                foreach (var sectVal in symTabs)
                {
                    // Each symbol table is checked against the stream length before it is walked.
                    ulong streamLength = (ulong)br.BaseStream.Length;
                    // A zero entry size would divide by zero in the loop bound, so such tables are
                    // skipped. Writing the end test as Size > length − Ofs keeps the check from
                    // overflowing when Ofs + Size would wrap. Tables that reach past the stream
                    // end are skipped as well.
                    if (sectVal.Section.EntSize == 0 || sectVal.Section.Ofs > streamLength || sectVal.Section.Size > streamLength - sectVal.Section.Ofs)
                        continue;

                    // Null symbol in each table. Skip it...
                    for (ulong i = 1; i < sectVal.Section.Size / sectVal.Section.EntSize; i++)
                    {
                        // Example: a table at offset 0x400 with 16-byte entries reads entry i 3
                        // from 0x430. The loop runs from 1 to Size / EntSize − 1, so a 160-byte
                        // table yields entries 1 to 9.
                        br.BaseStream.Position = (long)sectVal.Section.Ofs + (long)i * (long)sectVal.Section.EntSize;
                        arr = br.ReadBytes((int)sectVal.Section.EntSize);

                        ELFSymbol symbol = null;
                        switch (header.Format)
                        {
                            case FormatType._32Bit:
                                if (arr.convertToReference(out ELFSymbol32 p32))
                                    symbol = p32;
                                break;

                            case FormatType._64Bit:
                                if (arr.convertToReference(out ELFSymbol64 p64))
                                    symbol = p64;
                                break;
                        }

                        if (symbol != null)
                        {
                            // Symbols are swapped before their name offset is used to read the
                            // string table.
                            if (changeEndianess)
                                symbol.changeEndianess();

                            // The table's Link field holds the header index of its string table.
                            // Link − 1 turns that into the position in Sections, because the
                            // entry-0 header is absent.
                            var symVal = new SymbolValue(symbol, target.Sections[(int)sectVal.Section.Link - 1].Section, br);
                            // Symbols with empty names are dropped. A later symbol with the same
                            // name replaces the earlier one, including one from a later table.
                            if (!String.IsNullOrEmpty(symVal.Name))
                                target.Symbols[symVal.Name] = symVal;
                        }
                    }
                }

                // On success the reader stays open inside the returned object.
                return target;
            }
            catch (Exception ex)
            {
                // Any exception during parsing is logged and ends in the null return below, so
                // callers see only null.
                mLogger.Fatal("Caught exception opening ELFFile " + path, ex);
            }
            finally
            {
                // Close only on failure; on success the stream lives on in Reader and is released
                // by Dispose. A file copied to memory is closed once copied.
                if (target == null)
                {
                    // Closing the reader also closes the stream beneath it. The extra Close calls
                    // on fs and ms cover streams that exist without a reader yet.
                    if (br != null)
                        br.Close();

                    if (fs != null)
                        fs.Close();

                    if (ms != null)
                        ms.Close();
                }
            }

            // Reached only after an exception has been caught.
            return null;
        }

        /// <summary>
        /// Stores the options the DWARF parser reads from this instance, then runs the parser.
        /// </summary>
        public void analyzeDwarf(HashSet<string> a2lSymbols = null, bool createFlatArrays = true, int maxVarDepth = 1)
        {
            try
            {
                // A null set is stored as given. When a set is supplied, depth is unlimited and
                // maxVarDepth is ignored.
                A2lSymbols = a2lSymbols;
                // Example: maxVarDepth 3 with no A2L set gives depth 3. The same call with a set
                // gives Int32.MaxValue.
                MaxVarDepth = a2lSymbols == null ? maxVarDepth : Int32.MaxValue;
                // Stored before the parser is built, so the parser sees the values set for this
                // call.
                CreateFlatArrays = createFlatArrays;

                // Parse DWARF debug info
                new DWARFInfo(ChangeEndianess, this);
            }
            catch (Exception ex)
            {
                // Missing or unreadable debug info is logged at Info level and not raised. ELF
                // symbol-table lookups then keep working when Dwarf is null.
                mLogger.Info("DWARF Debug info not available or unknown.", ex);
            }
        }

        /// <summary>
        /// Maps a symbol's section index to its SectionValue and returns null when there is no
        /// matching stored section.
        /// </summary>
        public SectionValue getSection(ELFSymbol symbol)
        {
            // The index is reduced by one because Sections has no entry for the header-0 section.
            // Example: Shndx 0 gives −1 and returns null. Special indices larger than the count
            // also return null.
            int pos = symbol.Shndx - 1;
            if (pos < 0 || pos >= Sections.Count)
                return null;
            return Sections[pos];
        }

        /// <summary>
        /// Resolves the symbol named by an A2L address reference and returns it with the byte
        /// offset the reference adds to the symbol.
        /// </summary>
        private UpdaterSymbols searchSymbol(A2LADDRESS addressRef, out int offset)
        {
            // getSymbol gives both the referenced name and, through offset, the byte distance from
            // the symbol start that the caller adds to the symbol address.
            var rawSymbolName = addressRef.getSymbol(out offset);
            // If evaluateIndizes throws, symbolName keeps the name from getSymbol and the lookups
            // below use that.
            var symbolName = rawSymbolName;

            // Transform symbol-name to search in object table: replace indizes [x][y] with [*][*]
            try { symbolName = evaluateIndizes(ref rawSymbolName); } catch (Exception ex) { mLogger.Error("Caught exception while building the rawSymbolName.", ex); }

            // Search the sybol in DWARF?
            if (Dwarf != null)
            {
                // Data found
                if (Dwarf.Symbols.TryGetValue(rawSymbolName, out var value))
                {
                    // When DWARF data exists, only the DWARF dictionary is searched, keyed by
                    // rawSymbolName as evaluateIndizes left it through ref. A miss returns null
                    // even if the ELF symbol table holds the name.
                    return value;
                }
                // No data found
                return null;
            }

            // Search the sybol in ELF-SymTab
            else
            {
                // The ELF table is searched by the value evaluateIndizes returned, which can
                // differ from rawSymbolName.
                if (!Symbols.TryGetValue(symbolName, out var val))
                    return null;
                // Wraps the plain ELF symbol so both lookup paths return the same type to
                // getValuesToSynchronize.
                return new UpdaterSymbols(val);
            }
        }

        /// <summary>
        /// Builds one UpdateData per non-instanced A2L address, in module and child order,
        /// classified as not matched, matched, address mismatch or size-and-address mismatch. It
        /// also computes the data-segment span covered by record-layout symbols. A symbol of size
        /// zero gives no entry. INSTANCE-linked elements are then handled through
        /// syncFromUpdatedAddresses.
        /// </summary>
        public override IList<UpdateData> getValuesToSynchronize(A2LParser parser, out ulong dataSegStart, out ulong dataSegLen)
        {
            // UInt64.MaxValue and 0 mean that no segment has been seen yet. The values come back
            // unchanged when no record-layout reference matches a sized symbol.
            dataSegStart = UInt64.MaxValue;
            dataSegLen = 0;

            var list = new List<UpdateData>();
            // Keyed by each mismatched element's current A2L address, for the INSTANCE pass at the
            // end.
            var updaterAddrRefs = new Dictionary<ulong, UpdateData>();

            foreach (var mod in parser.Project.getNodeList<A2LMODULE>())
            {
                // A first pass over the children counts them, so the second pass can print a
                // progress fraction.
                int size = 0;
                foreach (var _ in mod.enumChildNodes<A2LADDRESS>())
                    size++;
                var si = 0;
                foreach (var addressRef in mod.enumChildNodes<A2LADDRESS>())
                {
                    si++;
                    // Example: the third of four addresses prints 0.75 with two decimals, in the
                    // current culture's number format.
                    Console.WriteLine(addressRef.DisplayName + ":Percent:" + ((double)si / size).ToString("f2"));
                    // Instanzed objects are children of other objects. And they are synced over the parents
                    if (!addressRef.IsInstanced)
                    {
                        // It's a ref without INSTANCE
                        if (addressRef is A2LRECORD_LAYOUT_REF recLayRef && recLayRef.RefRecordLayout == null)
                            continue;

                        // Search symbol in list. In case of an existsing variable update if necessary
                        var updSymbol = searchSymbol(addressRef, out var offset);
                        // An unknown symbol is still listed, as NotMatched with address
                        // UInt64.MaxValue and size 0.
                        if (updSymbol == null)
                        {
                            list.Add(new UpdateData(addressRef, UpdateType.NotMatched, UInt64.MaxValue, 0));
                            continue;
                        }
                        // A symbol of size 0 gives no list entry at all.
                        if (updSymbol.Size == 0)
                            continue;
                        // Only record-layout references widen the data segment. Other kinds of
                        // reference are matched without affecting it.
                        if (addressRef is A2LRECORD_LAYOUT_REF)
                        {
                            // The running end is the larger of the current end and this symbol's
                            // end. A zero length means no end yet. Example: first symbol 0x1002
                            // with 6 bytes gives start 0x1002 and length 6. A second symbol 0x0FF0
                            // with 4 bytes keeps end 0x1008, so start becomes 0x0FF0 and length
                            // 0x18.
                            var end = Math.Max(dataSegLen == 0 ? 0 : dataSegStart + dataSegLen, updSymbol.Address + updSymbol.ByteSize);
                            dataSegStart = Math.Min(dataSegStart, updSymbol.Address);
                            dataSegLen = end - dataSegStart;
                        }

                        // Create sync object for A2L-file (synchronizer). This object contains infos to update the A2L-element later on
                        var asapSize = addressRef.getMemorySize();
                        // Matched only if both the calibration address equals the symbol's address plus
                        // offset and the byte size equals the symbol's. Example: symbol at 0x1000,
                        // offset 4, address 0x1004 with the same size gives Matched.
                        if ((long)(ulong)addressRef.Address == (long)updSymbol.Address + offset && asapSize == (long)updSymbol.ByteSize)
                        {
                            // A matched entry carries the address and size the A2L element already
                            // has.
                            list.Add(new UpdateData(addressRef, UpdateType.Matched, (ulong)addressRef.Address, (ulong)asapSize));
                            continue;
                        }

                        // Address or Size changed
                        var type = asapSize != (long)updSymbol.ByteSize ? UpdateType.SizeAndAddrMismatch : UpdateType.AddrMismatch;
                        // Example: symbol at 0x2000, offset 8, A2L address 0x1008 with equal size
                        // gives AddrMismatch with new address 0x2008. A different size gives
                        // SizeAndAddrMismatch with the symbol's byte size.
                        var addrUpdater = new UpdateData(addressRef, type, updSymbol.Address + (ulong)offset, updSymbol.ByteSize);
                        // If two elements share the same current address, the later one replaces
                        // the earlier in this lookup.
                        updaterAddrRefs[addressRef.Address] = addrUpdater;
                        list.Add(addrUpdater);
                        // Add this address to dictionary for elements, that are linked to this address (INSTANCEs)
                    }
                }
            }

            // Aligned down to 4, the length grown by the bytes the start moves down.
            if (dataSegStart != UInt64.MaxValue)
            {
                // Example: start 0x1002 and length 6 become start 0x1000 and length 8, so the
                // original end 0x1008 is still covered.
                dataSegLen += dataSegStart & 3;
                dataSegStart &= ~3ul;
            }

            // Fix Address-Sync objects with INSTANCEs
            syncFromUpdatedAddresses(list, updaterAddrRefs);

            return list;
        }

        /// <summary>
        /// Closes the reader and with it the file or memory stream that open set up.
        /// </summary>
        public void Dispose()
        {
            if (Reader != null)
                Reader.Close();
        }

        /// <summary>
        /// Clamps a read count to the bytes left after offset and to Int32.MaxValue, as
        /// BinaryReader.ReadBytes takes an int. Example: stream length 100, offset 90, count 20
        /// returns 10. An offset at or beyond the end returns 0.
        /// </summary>
        private static int getReadableCount(BinaryReader br, ulong offset, ulong count)
        {
            ulong length = (ulong)br.BaseStream.Length;
            ulong available = offset < length ? length - offset : 0;
            return (int)Math.Min(Math.Min(count, available), (ulong)Int32.MaxValue);
        }

        /// <summary>
        /// Parse a null-terminated UTF8 string from current position of the binary reader
        /// </summary>
        /// <param name="br"></param>
        /// <returns></returns>
        internal static string parseNullTerminatedUTF8String(BinaryReader br)
        {
            // The fast path works only when the reader sits on a MemoryStream, which is the case
            // when open copies the file into memory.
            if (br.BaseStream is MemoryStream ms)
            {
                // GetBuffer returns the stream's backing array without copying. Positions in the
                // stream therefore index straight into it.
                byte[] buffer = ms.GetBuffer();
                int pos = (int)br.BaseStream.Position;
                // The length runs from the current position to the first zero byte.
                int len = Array.IndexOf(buffer, (byte)0, pos) - pos;
                var str = Encoding.UTF8.GetString(buffer, pos, len);
                // The position moves past the terminating zero, so the next read starts after the
                // string.
                br.BaseStream.Position += len + 1;
                return str;
            }

            // The fallback decodes with the reader's encoding one character at a time until a zero
            // character, which consumes the terminator.
            var sb = new StringBuilder();
            char c;
            while ((c = br.ReadChar()) != 0)
                sb.Append(c);
            return sb.ToString();
        }

        #endregion Methods

        #region Structs

        /// <summary>
        /// Maps the first, shared part of an ELF header byte for byte with no padding. The derived
        /// classes add the fields whose width depends on the class byte. The base properties throw
        /// NotSupportedException, so only ELFHeader32 or ELFHeader64 instances can be used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public abstract class ELFHeader
        {
            #region Fields

            /// <summary>
            /// Not swapped by changeEndianess. open checks it before any swap.
            /// </summary>
            public uint MagicNumber;
            public FormatType Format;
            public EndiannessType Endianness;
            public VersionType Version;
            public OSType OS;
            public Byte OSVersion;

            /// <summary>
            /// Fills the identification bytes after the OS version, so that Type lands at the right
            /// offset.
            /// </summary>
            private Byte Unused1;
            private ushort Unused2;
            private uint Unused3;

            public TypeType Type;
            public MachineType Machine;
            public uint VersionNo;

            #endregion Fields

            #region Properties

            /// <summary>
            /// Overridden in each layout to widen 32-bit fields to the shared 64-bit or ushort
            /// types.
            /// </summary>
            public virtual ushort Size { get { throw new NotSupportedException(); } }
            public virtual UInt64 ProcAddress { get { throw new NotSupportedException(); } }
            public virtual UInt64 ProgHdrOffs { get { throw new NotSupportedException(); } }
            public virtual UInt64 SectHdrOffs { get { throw new NotSupportedException(); } }
            public virtual ushort SectHdrEntryCount { get { throw new NotSupportedException(); } }
            public virtual ushort SectHdrEntrySize { get { throw new NotSupportedException(); } }
            public virtual ushort SectHdrEntryIdxName { get { throw new NotSupportedException(); } }

            #endregion Properties

            #region Methods

            /// <summary>
            /// Swaps only the multi-byte base fields. The single identification bytes need no swap.
            /// Derived classes call this first, then swap their own fields.
            /// </summary>
            internal virtual void changeEndianess()
            {
                Type = (TypeType)((ushort)Type).changeEndianess();
                Machine = (MachineType)((ushort)Machine).changeEndianess();
                VersionNo = VersionNo.changeEndianess();
            }

            #endregion Methods
        }

        /// <summary>
        /// Field order after the base part follows the 32-bit on-disk header. Addresses and offsets
        /// are four bytes wide.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal sealed class ELFHeader32 : ELFHeader
        {
            #region Fields

            /// <summary>
            /// Marshal.SizeOf of the packed layout. open uses it as both the read length and the
            /// expected header Size value.
            /// </summary>
            internal static readonly int StructSize = Marshal.SizeOf(typeof(ELFHeader32));
            private uint mProcAddress;
            private uint mProgHdrOffs;
            private uint mSectHdrOffs;
            public uint Flags;
            private ushort mSize;
            public ushort ProgHdrEntrySize;
            public ushort ProgHdrEntryCount;
            private ushort mSectHdrEntrySize;
            private ushort mSectHdrEntryCount;
            public ushort mSectHdrEntryIdxName;

            #endregion Fields

            #region Properties

            public override ushort Size => mSize;
            public override ushort SectHdrEntryCount => mSectHdrEntryCount;
            public override ushort SectHdrEntrySize => mSectHdrEntrySize;
            public override ushort SectHdrEntryIdxName => mSectHdrEntryIdxName;
            public override UInt64 ProcAddress => mProcAddress;
            public override UInt64 ProgHdrOffs => mProgHdrOffs;
            public override UInt64 SectHdrOffs => mSectHdrOffs;

            #endregion Properties

            #region Methods

            /// <summary>
            /// Each field is swapped once. Reading through SectHdrEntrySize and SectHdrEntryCount
            /// gives the same values as the backing fields, since those properties return them
            /// directly.
            /// </summary>
            internal override void changeEndianess()
            {
                base.changeEndianess();
                mProcAddress = mProcAddress.changeEndianess();
                mProgHdrOffs = mProgHdrOffs.changeEndianess();
                mSectHdrOffs = mSectHdrOffs.changeEndianess();
                Flags = Flags.changeEndianess();
                mSize = mSize.changeEndianess();
                ProgHdrEntrySize = ProgHdrEntrySize.changeEndianess();
                ProgHdrEntryCount = ProgHdrEntryCount.changeEndianess();
                mSectHdrEntrySize = SectHdrEntrySize.changeEndianess();
                mSectHdrEntryCount = SectHdrEntryCount.changeEndianess();
                mSectHdrEntryIdxName = mSectHdrEntryIdxName.changeEndianess();
            }

            #endregion Methods
        }

        /// <summary>
        /// Same field order as the 32-bit layout, but the address and offset fields are eight bytes
        /// wide.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal sealed class ELFHeader64 : ELFHeader
        {
            #region Fields

            /// <summary>
            /// Used by open as the read length and as one of the two allowed header Size values.
            /// </summary>
            internal static readonly int StructSize = Marshal.SizeOf(typeof(ELFHeader64));
            private ulong mProcAddress;
            private ulong mProgHdrOffs;
            private ulong mSectHdrOffs;
            public uint Flags;
            private ushort mSize;
            public ushort ProgHdrEntrySize;
            public ushort ProgHdrEntryCount;
            private ushort mSectHdrEntrySize;
            private ushort mSectHdrEntryCount;
            private ushort mSectHdrEntryIdxName;

            #endregion Fields

            #region Properties

            public override ushort Size => mSize;
            public override ushort SectHdrEntryCount => mSectHdrEntryCount;
            public override ushort SectHdrEntrySize => mSectHdrEntrySize;
            public override ushort SectHdrEntryIdxName => mSectHdrEntryIdxName;
            public override UInt64 ProcAddress => mProcAddress;
            public override UInt64 ProgHdrOffs => mProgHdrOffs;
            public override UInt64 SectHdrOffs => mSectHdrOffs;

            #endregion Properties

            #region Methods

            internal override void changeEndianess()
            {
                base.changeEndianess();
                mProcAddress = mProcAddress.changeEndianess();
                mProgHdrOffs = mProgHdrOffs.changeEndianess();
                mSectHdrOffs = mSectHdrOffs.changeEndianess();
                Flags = Flags.changeEndianess();
                mSize = mSize.changeEndianess();
                ProgHdrEntrySize = ProgHdrEntrySize.changeEndianess();
                ProgHdrEntryCount = ProgHdrEntryCount.changeEndianess();
                mSectHdrEntrySize = mSectHdrEntrySize.changeEndianess();
                mSectHdrEntryCount = mSectHdrEntryCount.changeEndianess();
                mSectHdrEntryIdxName = mSectHdrEntryIdxName.changeEndianess();
            }

            #endregion Methods
        }

        /// <summary>
        /// Shared start of a section header: the name offset into the section-name string table,
        /// and the type. Width-dependent fields come in the derived layouts, and the base
        /// properties throw.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public abstract class ELFSection
        {
            #region Fields

            public uint Name;
            public SectionType Type;

            #endregion Fields

            #region Properties

            public virtual FlagsType Flags { get { throw new NotSupportedException(); } }
            public virtual UInt64 Adr { get { throw new NotSupportedException(); } }
            public virtual UInt64 Ofs { get { throw new NotSupportedException(); } }
            public virtual UInt64 Size { get { throw new NotSupportedException(); } }
            public virtual UInt64 AdrAlign { get { throw new NotSupportedException(); } }
            public virtual UInt64 EntSize { get { throw new NotSupportedException(); } }
            public virtual uint Link { get { throw new NotSupportedException(); } }
            public virtual uint Info { get { throw new NotSupportedException(); } }

            #endregion Properties

            #region Methods

            /// <summary>
            /// Swaps the two base fields. The derived layouts add their own fields after calling
            /// this.
            /// </summary>
            internal virtual void changeEndianess()
            {
                Name = Name.changeEndianess();
                Type = (SectionType)((uint)Type).changeEndianess();
            }

            #endregion Methods
        }

        /// <summary>
        /// 32-bit section header layout. Flags are stored as a uint and widened through the
        /// property.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal sealed class ELFSection32 : ELFSection
        {
            #region Fields

            internal static readonly int StructSize = Marshal.SizeOf(typeof(ELFSection32));
            private uint mFlags;
            private uint mAdr;
            private uint mOfs;
            private uint mSize;
            private uint mLink;
            private uint mInfo;
            private uint mAdrAlign;
            private uint mEntSize;

            #endregion Fields

            #region Properties

            /// <summary>
            /// The four-byte flags are cast to the 64-bit FlagsType, so flag tests read the same
            /// for both layouts.
            /// </summary>
            public override FlagsType Flags => (FlagsType)mFlags;
            public override UInt64 Adr => mAdr;
            public override UInt64 Ofs => mOfs;
            public override UInt64 Size => mSize;
            public override UInt64 AdrAlign => mAdrAlign;
            public override UInt64 EntSize => mEntSize;
            public override uint Link => mLink;
            public override uint Info => mInfo;

            #endregion Properties

            #region Methods

            internal override void changeEndianess()
            {
                base.changeEndianess();
                mFlags = mFlags.changeEndianess();
                mAdr = mAdr.changeEndianess();
                mOfs = mOfs.changeEndianess();
                mSize = mSize.changeEndianess();
                mLink = mLink.changeEndianess();
                mInfo = mInfo.changeEndianess();
                mAdrAlign = mAdrAlign.changeEndianess();
                mEntSize = mEntSize.changeEndianess();
            }

            #endregion Methods
        }

        /// <summary>
        /// 64-bit layout. Link and Info stay four bytes wide between the eight-byte fields,
        /// matching the on-disk order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal sealed class ELFSection64 : ELFSection
        {
            #region Fields

            internal static readonly int StructSize = Marshal.SizeOf(typeof(ELFSection64));
            /// <summary>
            /// FlagsType is UInt64-based, so the eight-byte flags field maps to it directly.
            /// </summary>
            private FlagsType mFlags;
            private ulong mAdr;
            private ulong mOfs;
            private ulong mSize;
            private uint mLink;
            private uint mInfo;
            private ulong mAdrAlign;
            private ulong mEntSize;

            #endregion Fields

            #region Properties

            public override FlagsType Flags => mFlags;
            public override UInt64 Adr => mAdr;
            public override UInt64 Ofs => mOfs;
            public override UInt64 Size => mSize;
            public override UInt64 AdrAlign => mAdrAlign;
            public override UInt64 EntSize => mEntSize;
            public override uint Link => mLink;
            public override uint Info => mInfo;

            #endregion Properties

            #region Methods

            internal override void changeEndianess()
            {
                base.changeEndianess();
                // The flags are cast to UInt64 for the swap and back again, since the swap helper
                // works on integers.
                mFlags = (FlagsType)((UInt64)mFlags).changeEndianess();
                mAdr = mAdr.changeEndianess();
                mOfs = mOfs.changeEndianess();
                mSize = mSize.changeEndianess();
                mLink = mLink.changeEndianess();
                mInfo = mInfo.changeEndianess();
                mAdrAlign = mAdrAlign.changeEndianess();
                mEntSize = mEntSize.changeEndianess();
            }

            #endregion Methods
        }

        /// <summary>
        /// Pairs a parsed section header with its name. The name is filled by
        /// SectionList.createNames after all headers are read.
        /// </summary>
        public sealed class SectionValue
        {
            #region Constructors

            internal SectionValue(ELFSection section)
            {
                Section = section;
                Name = null;
            }

            #endregion Constructors

            #region Properties

            public ELFSection Section { get; }
            public string Name { get; internal set; }

            #endregion Properties

            #region Methods

            /// <summary>
            /// Returns the section's file bytes: an empty array for a zero size, and a zero-filled
            /// array for NOBITS, which has no file content. Otherwise it reads from the file
            /// offset, clamped to the stream. A truncated file yields fewer bytes than Size.
            /// </summary>
            public byte[] getData(BinaryReader br)
            {
                if (Section.Size == 0)
                    return new byte[0];

                if (Section.Type == SectionType.NOBITS)
                {
                    // The array length is an int, so a NOBITS size above Int32.MaxValue throws
                    // instead of overflowing.
                    if (Section.Size > (ulong)Int32.MaxValue)
                        throw new InvalidDataException("Section size exceeds the supported range.");
                    return new byte[(int)Section.Size];
                }

                // Moves the shared reader. Callers must not rely on its earlier position.
                br.BaseStream.Position = (long)Section.Ofs;
                return br.ReadBytes(getReadableCount(br, Section.Ofs, Section.Size));
            }

            /// <summary>
            /// Reads a zero-terminated string at offset bytes into this section. The MemoryStream
            /// path leaves the reader position untouched, and the stream path restores it
            /// afterwards.
            /// </summary>
            public string readUTF8String(BinaryReader br, ulong offset)
            {
                if (br.BaseStream is MemoryStream ms)
                {
                    byte[] buffer = ms.GetBuffer();
                    // The section file offset plus the string offset gives an index into the
                    // stream's backing array.
                    int pos = (int)(Section.Ofs + offset);
                    int len = Array.IndexOf(buffer, (byte)0, pos) - pos;
                    return Encoding.UTF8.GetString(buffer, pos, len);
                }

                // Saved so the fallback path leaves the shared reader where it was.
                long curPos = br.BaseStream.Position;
                var sb = new StringBuilder();
                char c;
                br.BaseStream.Position = (long)(Section.Ofs + offset);
                while ((c = br.ReadChar()) != 0)
                    sb.Append(c);
                br.BaseStream.Position = curPos;
                return sb.ToString();
            }

            #endregion Methods
        }

        /// <summary>
        /// Holds section headers in file order starting at header 1. Position k holds header k+1,
        /// which getSection and the symbol loading in open depend on.
        /// </summary>
        public sealed class SectionList : List<SectionValue>
        {
            #region Fields

            private const string BSS = ".bss";
            private const string SHSTRTAB = ".shstrtab";

            #endregion Fields

            #region Methods

            /// <summary>
            /// Must run before getStrTab and before getData's .bss test, since both read Name. Each
            /// name is read from the name table's offset plus the section's Name offset.
            /// </summary>
            internal void createNames(ELFSection headerSectNames, BinaryReader br)
            {
                foreach (var s in this)
                {
                    var sect = s.Section;
                    // Example: name table at 0x3000 and Name 0x1B gives a read at 0x301B.
                    br.BaseStream.Position = (long)headerSectNames.Ofs + (long)sect.Name;
                    var sb = new StringBuilder();
                    char c;
                    // Reads with the reader's encoding up to the zero character and ignores the
                    // MemoryStream fast path.
                    while ((c = br.ReadChar()) != 0)
                        sb.Append(c);
                    s.Name = sb.ToString();
                }
            }

            /// <summary>
            /// Returns the writable, allocated sections with file content, in list order.
            /// </summary>
            public SectionValue[] getDataSections()
            {
                var list = new List<SectionValue>();
                foreach (var s in this)
                {
                    var sect = s.Section;
                    // Contains data, has size, is allocated, is writeable
                    if (sect.Type == SectionType.PROGBITS && sect.Size > 0 && (((ulong)sect.Flags & (ulong)FlagsType.WRITE) > 0) && (((ulong)sect.Flags & (ulong)FlagsType.ALLOC) > 0))
                        list.Add(s);
                }
                return list.ToArray();
            }

            /// <summary>
            /// Returns the static and dynamic symbol tables that have entries. Sections of zero
            /// size are skipped before the type test.
            /// </summary>
            public SectionValue[] getSymTabs()
            {
                var list = new List<SectionValue>();
                foreach (var s in this)
                {
                    var sect = s.Section;
                    if (sect.Size == 0)
                        continue;
                    switch (sect.Type)
                    {
                        case SectionType.SYMTAB:
                        case SectionType.DYNSYM:
                            list.Add(s);
                            break;
                    }
                }
                return list.ToArray();
            }

            /// <summary>
            /// Returns the first non-empty string table that isn't the section-name table, or null.
            /// The name test ignores case and needs the names from createNames.
            /// </summary>
            public SectionValue getStrTab()
            {
                foreach (var s in this)
                {
                    var sect = s.Section;
                    if (sect.Type == SectionType.STRTAB && sect.Size > 0 && !s.Name.Equals(SHSTRTAB, StringComparison.OrdinalIgnoreCase))
                        return s;
                }
                return null;
            }

            /// <summary>
            /// Read array of bytes from ELF-File
            /// </summary>
            /// <param name="address">Start-address</param>
            /// <param name="size">Number of bytes to read</param>
            /// <returns></returns>
            public bool getData(BinaryReader br, UInt64 address, UInt64 size, out byte[] data)
            {
                data = null;
                if (address == 0 || size == 0) return false;

                SectionValue vsect = null;
                for (int i = 0; i < Count; i++)
                {
                    var vs = this[i];
                    // Sections at address 0 or with size 0 never match. Testing Adr + Size − 1
                    // keeps the last byte inside the range. Example: Adr 0x2000 and Size 0x100
                    // cover 0x2000 to 0x20FF.
                    if (vs.Section.Adr != 0 && vs.Section.Size != 0 && vs.Section.Adr <= address && (vs.Section.Adr + (vs.Section.Size - 1)) >= address)
                    {
                        vsect = vs;
                        break;
                    }
                }
                if (vsect == null)
                    return false;

                // A .bss match, found by name with case ignored, returns zeros of the requested
                // size without touching the file.
                if (vsect.Name.Equals(BSS, StringComparison.OrdinalIgnoreCase))
                {
                    data = new byte[size];
                }
                else
                {
                    // The address's distance into the section is added to the section's file
                    // offset. Example: Adr 0x2000, Ofs 0x800, address 0x2010 reads from 0x810.
                    long diff = (long)(address - vsect.Section.Adr);
                    br.BaseStream.Position = (long)vsect.Section.Ofs + diff;
                    // The count is clamped only to the stream end and to Int32.MaxValue, not to
                    // the section end.
                    data = br.ReadBytes(getReadableCount(br, (ulong)br.BaseStream.Position, size));
                }

                return true;
            }

            #endregion Methods
        }

        /// <summary>
        /// Base of the two symbol layouts. Only the name offset is common to both positions, so the
        /// other fields live in the derived classes and the base properties throw.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ELFSymbol
        {
            #region Fields

            public uint Name;

            #endregion Fields

            #region Properties

            public virtual UInt64 Size { get { throw new NotSupportedException(); } }
            public virtual UInt64 Value { get { throw new NotSupportedException(); } }
            public virtual ushort Shndx { get { throw new NotSupportedException(); } }
            internal virtual Byte Info { get { throw new NotSupportedException(); } }
            /// <summary>
            /// The type is the low four bits of Info and the binding is the high four bits.
            /// Example: Info 0x12 gives Bind Global (1) and Type Function (2).
            /// </summary>
            public SymbolType Type => (SymbolType)(this.Info & 0xF);
            public SymbolBindType Bind => (SymbolBindType)(this.Info >> 4);

            #endregion Properties

            #region Methods

            /// <summary>
            /// Swaps the name offset. Info and the other single-byte fields need no swap.
            /// </summary>
            internal virtual void changeEndianess()
            {
                Name = Name.changeEndianess();
            }

            #endregion Methods
        }

        /// <summary>
        /// 32-bit symbol order: value, size, then the info bytes and section index.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal sealed class ELFSymbol32 : ELFSymbol
        {
            #region Fields

            private uint mValue;
            private uint mSize;
            public Byte mInfo;
            private Byte Other;
            public ushort mShndx;

            #endregion Fields

            #region Properties

            internal override byte Info => mInfo;
            public override UInt64 Size => mSize;
            public override UInt64 Value => mValue;
            public override ushort Shndx => mShndx;

            #endregion Properties

            #region Methods

            internal override void changeEndianess()
            {
                base.changeEndianess();
                mValue = mValue.changeEndianess();
                mSize = mSize.changeEndianess();
                mShndx = mShndx.changeEndianess();
            }

            #endregion Methods
        }

        /// <summary>
        /// The 64-bit symbol places the info bytes and section index before value and size,
        /// following the on-disk 64-bit order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal sealed class ELFSymbol64 : ELFSymbol
        {
            #region Fields

            private Byte mInfo;
            private Byte Other;
            public ushort mShndx;
            private UInt64 mValue;
            private UInt64 mSize;

            #endregion Fields

            #region Properties

            internal override byte Info => mInfo;
            public override UInt64 Size => mSize;
            public override UInt64 Value => mValue;
            public override ushort Shndx => mShndx;

            #endregion Properties

            #region Methods

            internal override void changeEndianess()
            {
                base.changeEndianess();
                // Swaps every multi-byte field. The Info and Other bytes are left as they are.
                mShndx = mShndx.changeEndianess();
                mValue = mValue.changeEndianess();
                mSize = mSize.changeEndianess();
            }

            #endregion Methods
        }

        /// <summary>
        /// Pairs a parsed symbol with its name, read from the given string table when the value is
        /// built.
        /// </summary>
        public sealed class SymbolValue
        {
            #region Constructors

            internal SymbolValue(ELFSymbol symbol, ELFSection strTab, BinaryReader br)
            {
                Symbol = symbol;
                Name = null;

                // The symbol's Name field is an offset into the linked string table. The reader is
                // left just after the name's terminator.
                br.BaseStream.Position = (long)strTab.Ofs + symbol.Name;
                Name = parseNullTerminatedUTF8String(br);
            }

            #endregion Constructors

            #region Properties

            public string Name { get; private set; }
            public ELFSymbol Symbol { get; private set; }

            #endregion Properties
        }

        /// <summary>
        /// Maps symbol names to symbols. open fills it, and later symbols with the same name
        /// replace earlier ones.
        /// </summary>
        public sealed class SymbolDict : Dictionary<string, SymbolValue>
        {
        }

        #endregion Structs

        #region Enums

        /// <summary>
        /// Section flag bits, combined bitwise. Values for bits not listed can still occur in
        /// parsed headers.
        /// </summary>
        [Flags, Obfuscation(Feature = "renaming", ApplyToMembers = true)]
        public enum FlagsType : UInt64
        {
            WRITE = 1,
            ALLOC = 2,
            EXECINSTR = 4,
            MERGE = 16,
            STRINGS = 32,
            INFO_LINK = 64,
            LINK_ORDER = 128,
            OS_NONCONFORMING = 256,
            GROUP = 512,
            TLS = 1024,
            COMPRESSED = 2048
        }

        /// <summary>
        /// Values match the file's data-encoding byte. open compares it with the host order to
        /// decide on swapping.
        /// </summary>
        public enum EndiannessType : byte
        {
            [Description("Little Endian")]
            LittleEndian = 1,

            [Description("Big Endian")]
            BigEndian = 2
        }

        /// <summary>
        /// Values match the file's class byte. open only handles these two.
        /// </summary>
        public enum FormatType : byte
        {
            [Description("32 Bit")]
            _32Bit = 1,

            [Description("64 Bit")]
            _64Bit = 2
        }

        /// <summary>
        /// The Description texts serve as display names. A parsed header can hold any ushort,
        /// including values not listed here.
        /// </summary>
        public enum MachineType : ushort
        {
            [Description("No machine")]
            NONE = 0,

            [Description("AT&T WE 32100")]
            M32 = 1,
            SPARC = 2,

            [Description("Intel 80386")]
            _386 = 3,

            [Description("Motorola 68000")]
            _68K = 4,

            [Description("Motorola 88000")]
            _88K = 5,

            [Description("Intel MCU")]
            IAMCU = 6,

            [Description("Intel 80860")]
            __860 = 7,

            [Description("MIPS I Architecture")]
            MIPS = 8,

            [Description("IBM System/370 Processor")]
            S370 = 9,

            [Description("MIPS RS3000 Little-endian")]
            MIPS_RS3_LE = 10,

            [Description("Hewlett-Packard PA-RISC")]
            PARISC = 15,

            [Description("Fujitsu VPP500")]
            VPP500 = 17,

            [Description("Enhanced instruction set SPARC")]
            SPARC32PLUS = 18,

            [Description("Intel 80960")]
            _960 = 19,

            [Description("PowerPC")]
            PPC = 20,

            [Description("64-bit PowerPC")]
            PPC64 = 21,

            [Description("IBM System/390 Processor")]
            S390 = 22,

            [Description("IBM SPU/SPC")]
            SPU = 23,

            [Description("NEC V800")]
            V800 = 36,

            [Description("Fujitsu FR20")]
            FR20 = 37,

            [Description("TRW RH-32")]
            RH32 = 38,

            [Description("Motorola RCE")]
            RCE = 39,

            [Description("ARM 32-bit architecture (AARCH32)")]
            ARM = 40,

            [Description("Digital Alpha")]
            ALPHA = 41,

            [Description("Hitachi SH")]
            SH = 42,

            [Description("SPARC Version 9")]
            SPARCV9 = 43,

            [Description("Siemens Tricore embedded processor")]
            TRICORE = 44,

            [Description("Argonaut RISC Core, Argonaut Technologies Inc.")]
            ARC = 45,

            [Description("Hitachi H8/300")]
            H8_300 = 46,

            [Description("Hitachi H8/300H")]
            H8_300H = 47,

            [Description("Hitachi H8S")]
            H8S = 48,

            [Description("Hitachi H8/500")]
            H8_500 = 49,

            [Description("Intel IA-64 processor architecture")]
            IA_64 = 50,

            [Description("Stanford MIPS-X")]
            MIPS_X = 51,

            [Description("Motorola ColdFire")]
            COLDFIRE = 52,

            [Description("Motorola M68HC12")]
            _68HC12 = 53,

            [Description("Fujitsu MMA Multimedia Accelerator")]
            MMA = 54,

            [Description("Siemens PCP")]
            PCP = 55,

            [Description("Sony nCPU embedded RISC processor")]
            NCPU = 56,

            [Description("Denso NDR1 microprocessor")]
            NDR1 = 57,

            [Description("Motorola Star*Core processor")]
            STARCORE = 58,

            [Description("Toyota ME16 processor")]
            ME16 = 59,

            [Description("STMicroelectronics ST100 processor")]
            ST100 = 60,

            [Description("Advanced Logic Corp. TinyJ embedded processor family")]
            TINYJ = 61,

            [Description("AMD x86-64 architecture")]
            X86_64 = 62,

            [Description("Sony DSP Processor")]
            PDSP = 63,

            [Description("Digital Equipment Corp. PDP-10")]
            PDP10 = 64,

            [Description("Digital Equipment Corp. PDP-11")]
            PDP11 = 65,

            [Description("Siemens FX66 microcontroller")]
            FX66 = 66,

            [Description("STMicroelectronics ST9+ 8/16 bit microcontroller")]
            ST9PLUS = 67,

            [Description("STMicroelectronics ST7 8-bit microcontroller")]
            ST7 = 68,

            [Description("Motorola MC68HC16 Microcontroller")]
            _68HC16 = 69,

            [Description("Motorola MC68HC11 Microcontroller")]
            _68HC11 = 70,

            [Description("Motorola MC68HC08 Microcontroller")]
            _68HC08 = 71,

            [Description("Motorola MC68HC08 Microcontroller")]
            _68HC05 = 72,

            [Description("Silicon Graphics SVx")]
            SVX = 73,

            [Description("STMicroelectronics ST19 8-bit microcontroller")]
            ST19 = 74,

            [Description("Digital VAX")]
            VAX = 75,

            [Description("Axis Communications 32-bit embedded processor")]
            CRIS = 76,

            [Description("Infineon Technologies 32-bit embedded processor")]
            JAVELIN = 77,

            [Description("Element 14 64-bit DSP Processor")]
            FIREPATH = 78,

            [Description("LSI Logic 16-bit DSP Processor")]
            ZSP = 79,

            [Description("Donald Knuth's educational 64-bit processor")]
            MMIX = 80,

            [Description("Harvard University machine-independent object files")]
            HUANY = 81,

            [Description("SiTera Prism")]
            PRISM = 82,

            [Description("Atmel AVR 8-bit microcontroller")]
            AVR = 83,

            [Description("Fujitsu FR30")]
            FR30 = 84,

            [Description("Mitsubishi D10V")]
            D10V = 85,

            [Description("Mitsubishi D30V")]
            D30V = 86,

            [Description("NEC v850")]
            V850 = 87,

            [Description("Mitsubishi M32R")]
            M32R = 88,

            [Description("Matsushita MN10300")]
            MN10300 = 89,

            [Description("Matsushita MN10200")]
            MN10200 = 90,

            [Description("picoJava")]
            PJ = 91,

            [Description("OpenRISC 32-bit embedded processor")]
            OPENRISC = 92,

            [Description("ARC International ARCompact processor")]
            ARC_COMPACT = 93,

            [Description("Tensilica Xtensa Architecture")]
            XTENSA = 94,

            [Description("Alphamosaic VideoCore processor")]
            VIDEOCORE = 95,

            [Description("Thompson Multimedia General Purpose Processor")]
            TMM_GPP = 96,

            [Description("National Semiconductor 32000 series")]
            NS32K = 97,

            [Description("Tenor Network TPC processor")]
            TPC = 98,

            [Description("Trebia SNP 1000 processor")]
            SNP1K = 99,

            [Description("STMicroelectronics ST200 microcontroller")]
            ST200 = 100,

            [Description("Ubicom IP2xxx microcontroller family")]
            IP2K = 101,

            [Description("MAX Processor")]
            MAX = 102,

            [Description("National Semiconductor CompactRISC microprocessor")]
            CR = 103,

            [Description("Fujitsu F2MC16")]
            F2MC16 = 104,

            [Description("Texas Instruments embedded microcontroller msp430")]
            MSP430 = 105,

            [Description("Analog Devices Blackfin (DSP) processor")]
            BLACKFIN = 106,

            [Description("S1C33 Family of Seiko Epson processors")]
            SE_C33 = 107,

            [Description("Sharp embedded microprocessor")]
            SEP = 108,

            [Description("Arca RISC Microprocessor")]
            ARCA = 109,

            [Description("Microprocessor series from PKU-Unity Ltd.")]
            UNICORE = 110,

            [Description("eXcess: 16/32/64-bit configurable embedded CPU")]
            EXCESS = 111,

            [Description("Icera Semiconductor Inc. Deep Execution Processor")]
            DXP = 112,

            [Description("Altera Nios II soft-core processor")]
            ALTERA_NIOS2 = 113,

            [Description("National Semiconductor CompactRISC CRX microprocessor")]
            CRX = 114,

            [Description("Motorola XGATE embedded processor")]
            XGATE = 115,

            [Description("Infineon C16x/XC16x processor")]
            C166 = 116,

            [Description("Renesas M16C series microprocessors")]
            M16C = 117,

            [Description("Microchip Technology dsPIC30F Digital Signal Controller")]
            DSPIC30F = 118,

            [Description("Freescale Communication Engine RISC core")]
            CE = 119,

            [Description("Renesas M32C series microprocessors")]
            M32C = 120,

            [Description("Altium TSK3000 core")]
            TSK3000 = 131,

            [Description("Freescale RS08 embedded processor")]
            RS08 = 132,

            [Description("Analog Devices SHARC family of 32-bit DSP processors")]
            SHARC = 133,

            [Description("Cyan Technology eCOG2 microprocessor")]
            ECOG2 = 134,

            [Description("Sunplus S+core7 RISC processor")]
            SCORE7 = 135,

            [Description("New Japan Radio (NJR) 24-bit DSP Processor")]
            DSP24 = 136,

            [Description("Broadcom VideoCore III processor")]
            VIDEOCORE3 = 137,

            [Description("RISC processor for Lattice FPGA architecture")]
            LATTICEMICO32 = 138,

            [Description("Seiko Epson C17 family")]
            SE_C17 = 139,

            [Description("The Texas Instruments TMS320C6000 DSP family")]
            C6000 = 140,

            [Description("The Texas Instruments TMS320C2000 DSP family")]
            C2000 = 141,

            [Description("The Texas Instruments TMS320C55x DSP family")]
            C5500 = 142,

            [Description("Texas Instruments Application Specific RISC Processor, 32bit fetch")]
            ARP32 = 143,

            [Description("Texas Instruments Programmable Realtime Unit")]
            PRU = 144,

            [Description("STMicroelectronics 64bit VLIW Data Signal Processor")]
            MMDSP_PLUS = 160,

            [Description("Cypress M8C microprocessor")]
            CYPRESS_M8C = 161,

            [Description("Renesas R32C series microprocessors")]
            R32C = 162,

            [Description("NXP Semiconductors TriMedia architecture family")]
            TRIMEDIA = 163,

            [Description("QUALCOMM DSP6 Processor")]
            QDSP6 = 164,

            [Description("Intel 8051 and variants")]
            _8051 = 165,

            [Description("STMicroelectronics STxP7x family of configurable and extensible RISC processors")]
            STXP7X = 166,

            [Description("Andes Technology compact code size embedded RISC processor family")]
            NDS32 = 167,

            [Description("Cyan Technology eCOG1X family")]
            ECOG1 = 168,

            [Description("Dallas Semiconductor MAXQ30 Core Micro-controllers")]
            MAXQ30 = 169,

            [Description("New Japan Radio (NJR) 16-bit DSP Processor")]
            XIMO16 = 170,

            [Description("M2000 Reconfigurable RISC Microprocessor")]
            MANIK = 171,

            [Description("Cray Inc. NV2 vector architecture")]
            CRAYNV2 = 172,

            [Description("Renesas RX family")]
            RX = 173,

            [Description("Imagination Technologies META processor architecture")]
            METAG = 174,

            [Description("MCST Elbrus general purpose hardware architecture")]
            MCST_ELBRUS = 175,

            [Description("Cyan Technology eCOG16 family")]
            ECOG16 = 176,

            [Description("National Semiconductor CompactRISC CR16 16-bit microprocessor")]
            CR16 = 177,

            [Description("Freescale Extended Time Processing Unit")]
            ETPU = 178,

            [Description("Infineon Technologies SLE9X core")]
            SLE9X = 179,

            [Description("Intel L10M")]
            L10M = 180,

            [Description("Intel K10M")]
            K10M = 181,

            [Description("ARM 64-bit architecture (AARCH64)")]
            AARCH64 = 183,

            [Description("Atmel Corporation 32-bit microprocessor family")]
            AVR32 = 185,

            [Description("STMicroeletronics STM8 8-bit microcontroller")]
            STM8 = 186,

            [Description("Tilera TILE64 multicore architecture family")]
            TILE64 = 187,

            [Description("Tilera TILEPro multicore architecture family")]
            TILEPRO = 188,

            [Description("Xilinx MicroBlaze 32-bit RISC soft processor core")]
            MICROBLAZE = 189,

            [Description("NVIDIA CUDA architecture")]
            CUDA = 190,

            [Description("Tilera TILE-Gx multicore architecture family")]
            TILEGX = 191,

            [Description("CloudShield architecture family")]
            CLOUDSHIELD = 192,

            [Description("KIPO-KAIST Core-A 1st generation processor family")]
            COREA_1ST = 193,

            [Description("KIPO-KAIST Core-A 2nd generation processor family")]
            COREA_2ST = 194,

            [Description("Synopsys ARCompact V2")]
            ARC_COMPACT2 = 195,

            [Description("Open8 8-bit RISC soft processor core")]
            OPEN8 = 196,

            [Description("Renesas RL78 family")]
            RL78 = 197,

            [Description("Broadcom VideoCore V processor")]
            VIDEOCORE5 = 198,

            [Description("Renesas 78KOR family")]
            _78KOR = 199,

            [Description("Freescale 56800EX Digital Signal Controller (DSC)")]
            _56800EX = 200,

            [Description("Beyond BA1 CPU architecture")]
            BA1 = 201,

            [Description("Beyond BA2 CPU architecture")]
            BA2 = 202,

            [Description("XMOS xCORE processor family")]
            XCORE = 203,

            [Description("Microchip 8-bit PIC(r) family")]
            MCHP_PIC = 204,

            [Description("Reserved by Intel")]
            _205 = 205,

            [Description("Reserved by Intel")]
            _206 = 206,

            [Description("Reserved by Intel")]
            _207 = 207,

            [Description("Reserved by Intel")]
            _208 = 208,

            [Description("Reserved by Intel")]
            _209 = 209,

            [Description("KM211 KM32 32-bit processor")]
            KM32 = 210,

            [Description("KM211 KMX32 32-bit processor")]
            KMX32 = 211,

            [Description("KM211 KMX16 16-bit processor")]
            KMX16 = 212,

            [Description("KM211 KMX8 8-bit processor")]
            KMX8 = 213,

            [Description("KM211 KVARC processor")]
            KVARC = 214,

            [Description("Paneve CDP architecture family")]
            CDP = 215,

            [Description("Cognitive Smart Memory Processor")]
            COGE = 216,

            [Description("Bluechip Systems CoolEngine")]
            COOL = 217,

            [Description("Nanoradio Optimized RISC")]
            NORC = 218,

            [Description("CSR Kalimba architecture family")]
            CSR_KALIMBA = 219,

            [Description("Zilog Z80")]
            Z80 = 220,

            [Description("Controls and Data Services VISIUMcore processor")]
            VISIUM = 221,

            [Description("FTDI Chip FT32 high performance 32-bit RISC architecture")]
            FT32 = 222,

            [Description("Moxie processor family")]
            MOXIE = 223,

            [Description("AMD GPU architecture")]
            AMDGPU = 224,

            [Description("RISC-V")]
            RISCV = 243,

            [Description("Lanai 32-bit processor")]
            EM_LANAI = 244,

            [Description(" Linux kernel bpf virtual machine")]
            EM_BPF = 247
        }

        /// <summary>
        /// Values of the OS identification byte in the header. Other byte values can still be
        /// parsed.
        /// </summary>
        public enum OSType : byte
        {
            SystemV = 0x00,
            HPUX = 0x01,
            NetBSD = 0x02,
            Linux = 0x03,
            Solaris = 0x06,
            AIX = 0x07,
            IRIX = 0x08,
            FreeBSD = 0x09,
            OpenBSD = 0x0C
        }

        /// <summary>
        /// Section type codes. getDataSections, getSymTabs, getStrTab and SectionValue.getData
        /// choose by these values.
        /// </summary>
        public enum SectionType : UInt32
        {
            NULL = 0,
            PROGBITS = 1,
            SYMTAB = 2,
            STRTAB = 3,
            RELA = 4,
            HASH = 5,
            DYNAMIC = 6,
            NOTE = 7,
            NOBITS = 8,
            REL = 9,
            SHLIB = 10,
            DYNSYM = 11,
            INIT_ARRAY = 14,
            FINI_ARRAY = 15,
            PREINIT_ARRAY = 16,
            GROUP = 17,
            SYMTAB_SHNDX = 18,
            SHT_RELR = 19
        }

        /// <summary>
        /// Decoded from the high four bits of a symbol's Info byte.
        /// </summary>
        public enum SymbolBindType
        {
            Local = 0,
            Global = 1,
            Weak = 2,

            LoProc = 13,
            HiProc = 15
        }

        /// <summary>
        /// Decoded from the low four bits of a symbol's Info byte.
        /// </summary>
        public enum SymbolType
        {
            None = 0,
            Object = 1,
            Function = 2,
            Section = 3,
            File = 4,
            Common = 5,
            TLS = 6,

            LoProc = 13,
            HiProc = 15
        }

        /// <summary>
        /// Object file types held in the header's two-byte type field, which is swapped with the
        /// header.
        /// </summary>
        public enum TypeType : ushort
        {
            None = 0x00,
            Relocatable = 0x01,
            Executable = 0x02,
            Shared = 0x03,
            Core = 0x04
        }

        /// <summary>
        /// Value of the header's version byte.
        /// </summary>
        public enum VersionType : byte
        {
            Original = 0x01
        }

        #endregion Enums
    }
}
