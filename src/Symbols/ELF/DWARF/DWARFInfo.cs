/*
 * Parses the DWARF debug data of an already loaded ELF file into compilation units, a tree of
 * debugging entries and a symbol table. The constructor finds the .debug_* sections and walks
 * .debug_info one compilation unit at a time. For each unit it loads the matching abbreviation
 * table from .debug_abbrev and decodes that unit's entries. Every entry goes both into the unit's
 * tree and into a flat map keyed by its offset in .debug_info. Symbols are built from that map
 * only after all units are parsed, and the static helpers below read fixed-size and LEB128 numbers
 * for the whole parse.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace bravelia.Symbols.ELF.DWARF {
  public sealed class DWARFInfo {

    public List<CompilationUnitHeader> CompilationUnits { get; private set; } = new List<CompilationUnitHeader>();
    /// <summary>
    /// Keyed by each entry's offset from the start of .debug_info, the same value that the
    /// ref1/ref2/ref4/ref8/ref_udata forms produce, so references can be looked up here directly.
    /// </summary>
    public Dictionary<long, AbbrevEntry> AbbrevEntries { get; private set; } = new Dictionary<long, AbbrevEntry>();
    /// <summary>
    /// Filled concurrently by buildSymbolDict, which is why a ConcurrentDictionary is used.
    /// </summary>
    public ConcurrentDictionary<string, UpdaterSymbols> Symbols { get; private set; } = new ConcurrentDictionary<string, UpdaterSymbols>();

    private const string DEBUG_SECTION_START = ".debug_";
    private const string DEBUG_INFO = ".debug_info";
    private const string DEBUG_STR = ".debug_str";
    private const string DEBUG_TYPES = ".debug_types";
    private const string DEBUG_ABBREV = ".debug_abbrev";

    internal DWARFInfo(bool changeEndianess, ELFFile elfFile) {

      var dSections = new Dictionary<string, ELFFile.SectionValue>();
      // Only non-empty sections named .debug_* are kept; a later section with the same name
      // replaces an earlier one.
      foreach (var section in elfFile.Sections) {
        if (section.Name.StartsWith(DEBUG_SECTION_START) && section.Section.Size > 0)
          dSections[section.Name] = section;
      }

      // The indexer throws KeyNotFoundException when .debug_abbrev or .debug_info is missing or
      // empty, so both are required, while .debug_str is optional and stays null if absent.
      var debugAbbrev = dSections[DEBUG_ABBREV];
      var debugInfo = dSections[DEBUG_INFO];
      dSections.TryGetValue(DEBUG_STR, out ELFFile.SectionValue debugStr);

      var reader = elfFile.Reader;
      reader.BaseStream.Position = (long)debugInfo.Section.Ofs;

      int cuCnt = 0;
      while (reader.BaseStream.Position < (long)(debugInfo.Section.Ofs + debugInfo.Section.Size)) {
        int unitLen = 0;
        long cuOfs = reader.BaseStream.Position - (long)debugInfo.Section.Ofs;
        var cuh = new CompilationUnitHeader(reader, changeEndianess, ref unitLen);
        CompilationUnits.Add(cuh);
        long dieStart = reader.BaseStream.Position - (long)debugInfo.Section.Ofs;
        long dieStartIndex = reader.BaseStream.Position;
        // The entry data's length is the header's Length minus the unitLen reported back by the
        // header constructor.
        int dieLen = (int)cuh.Length - unitLen;
        // The next unit's position is fixed here because getAbbreviations and parseDIEs both move
        // the shared stream.
        long nextPos = reader.BaseStream.Position + dieLen;
        var cuAbbrevDict = getAbbreviations(debugAbbrev, reader, cuh.Offset);
        parseDIEs(reader, cuh, cuOfs, dieStart, dieStartIndex, dieLen, cuAbbrevDict, changeEndianess, debugStr);
        reader.BaseStream.Position = nextPos;
        cuCnt++;
      }

      // prepare parameter-dictionary
      elfFile.Dwarf = this;
      buildSymbolDict(elfFile);
    }

    private void buildSymbolDict(ELFFile elfFile) {
      // Keeps only variables flagged as symbols whose Location is not ulong.MaxValue; when
      // A2lSymbols is set, a variable also needs its name to be a prefix of at least one listed
      // name, e.g. "speed" matches "speed.max".
      Parallel.ForEach(AbbrevEntries.Values, new ParallelOptions() { MaxDegreeOfParallelism = Environment.ProcessorCount }, entry => {
        var varEntry = entry as AbbrevEntryVariable;
        if (varEntry == null || !varEntry.IsSymbol || varEntry.Location == ulong.MaxValue)
          return;
        if (elfFile.A2lSymbols != null) {
          bool found = false;
          var searchedSymbol = varEntry.Name;
          foreach (var symbolName in elfFile.A2lSymbols) {
            if (symbolName.StartsWith(searchedSymbol)) {
              found = true;
              break;
            }
          }
          if (!found)
            return;
        }
        varEntry.createSymbols(elfFile, Symbols);
      });
    }

    /// <summary>
    /// dieOfs turns a stream position into a .debug_info offset: with the entry data starting at
    /// section offset 0x10B, a DIE read 0x20 bytes in gets key 0x12B.
    /// </summary>
    private void parseDIEs(BinaryReader br, CompilationUnitHeader cuh, long cuOffset, long sectionOffset, long dieDataStart,
        long dieDataLength, Dictionary<ulong, AbbrevEntry> abbrevDict, bool changeEndianess, ELFFile.SectionValue debugStr) {

      br.BaseStream.Position = dieDataStart;
      // Holds the chain of open parents; an entry whose abbreviation has children is pushed, and
      // each zero code closes the most recently opened one.
      var stack = new Stack<AbbrevEntry>();
      while (br.BaseStream.Position < dieDataStart + dieDataLength) {

        long dieOfs = br.BaseStream.Position + sectionOffset - dieDataStart;
        ulong code = decodeLEB128(br);
        if (code == 0) {
          // A zero code with no open parent ends the unit, as does reaching dieDataStart +
          // dieDataLength.
          if (stack.Count == 0)
            break;
          stack.Pop();
          continue;
        }

        // Decoded values are written into the Attribute objects of the shared abbreviation, so
        // they describe this DIE only until the next DIE with the same code is read; the typed
        // entry below is built from them right away.
        var abbrevEntry = abbrevDict[code];
        foreach (var attr in abbrevEntry.Attributes.Values) {
          switch (attr.FORM) {
            case DW_FORM.ref_addr:
            case DW_FORM.addr:
              // Both ref_addr and addr are read with the unit's address size.
              attr.Value = readNum(br, (int)cuh.AddressSize, changeEndianess);
              break;
            case DW_FORM.sec_offset:
              // sec_offset is 8 bytes in 64-bit DWARF units and 4 bytes otherwise.
              attr.Value = readNum(br, cuh.Is64Bit ? 8 : 4, changeEndianess);
              break;
            case DW_FORM.block: {
                int size = (int)decodeLEB128(br);
                attr.Value = br.ReadBytes(size);
              }
              break;
            case DW_FORM.block1: {
                int size = (int)readNum(br, 1, changeEndianess);
                attr.Value = br.ReadBytes(size);
              }
              break;
            case DW_FORM.block2: {
                int size = (int)readNum(br, 2, changeEndianess);
                attr.Value = br.ReadBytes(size);
              }
              break;
            case DW_FORM.block4: {
                int size = (int)readNum(br, 4, changeEndianess);
                attr.Value = br.ReadBytes(size);
              }
              break;
            case DW_FORM.strng: {
                attr.Value = ELFFile.parseNullTerminatedUTF8String(br);
              }
              break;
            case DW_FORM.strp: {
                // strp holds an offset into .debug_str; without that section the value is null.
                ulong hdrOfs = (ulong)readNum(br, cuh.Is64Bit ? 8 : 4, changeEndianess);
                attr.Value = debugStr?.readUTF8String(br, hdrOfs);
              }
              break;
            case DW_FORM.flag_present:
              attr.Value = 1;
              break;
            case DW_FORM.data1:
            case DW_FORM.flag:
              attr.Value = (byte)readNum(br, 1, changeEndianess);
              break;
            case DW_FORM.ref1:
              // Unit-relative references get the unit's section offset added: a ref1 of 0x2B in a
              // unit starting at 0x100 becomes 0x12B, a key of AbbrevEntries.
              attr.Value = cuOffset + readNum(br, 1, changeEndianess);
              break;
            case DW_FORM.data2:
              attr.Value = (ushort)readNum(br, 2, changeEndianess);
              break;
            case DW_FORM.ref2:
              attr.Value = cuOffset + readNum(br, 2, changeEndianess);
              break;
            case DW_FORM.data4:
              attr.Value = (uint)readNum(br, 4, changeEndianess);
              break;
            case DW_FORM.ref4:
              attr.Value = cuOffset + readNum(br, 4, changeEndianess);
              break;
            case DW_FORM.ref8:
              if (!cuh.Is64Bit) throw new NotSupportedException("file format error!");
              attr.Value = cuOffset + readNum(br, 8, changeEndianess);
              break;
            case DW_FORM.ref_sig8:
              if (!cuh.Is64Bit) throw new NotSupportedException("file format error!");
              attr.Value = readNum(br, 8, changeEndianess);
              break;
            case DW_FORM.data8:
              attr.Value = (uint)readNum(br, 8, changeEndianess);
              break;
            case DW_FORM.sdata:
              attr.Value = decodeSLEB128(br);
              break;
            case DW_FORM.ref_udata:
              attr.Value = cuOffset + (long)decodeLEB128(br);
              break;
            case DW_FORM.exprloc: {
                int size = (int)decodeLEB128(br);
                attr.Value = br.ReadBytes(size);
              }
              break;
            case DW_FORM.udata:
              attr.Value = decodeLEB128(br);
              break;
            default:
              // Any form not listed stops the whole parse.
              throw new NotSupportedException(attr.FORM.ToString());
          }
        }

        var parent = stack.Count > 0 ? stack.Peek() : null;
        AbbrevEntry entry;
        // Only these tags get specialised entry types; every other tag becomes a plain
        // AbbrevEntry.
        switch (abbrevEntry.TAG) {
          case DW_TAG.compile_unit:
            entry = new AbbrevEntryCU(parent, dieOfs, abbrevEntry, cuh);
            break;
          case DW_TAG.variable:
            entry = new AbbrevEntryVariable(parent, dieOfs, abbrevEntry);
            break;
          case DW_TAG.array_type:
            entry = new AbbrevEntryArray(parent, dieOfs, abbrevEntry);
            break;
          case DW_TAG.member:
            entry = new AbbrevEntryMember(parent, dieOfs, abbrevEntry);
            break;
          case DW_TAG.structure_type:
          case DW_TAG.union_type:
            entry = new AbbrevEntryVarBase(parent, dieOfs, abbrevEntry);
            break;
          default:
            entry = new AbbrevEntry(parent, dieOfs, abbrevEntry);
            break;
        }

        // Entries with no open parent become roots of the unit, normally the compile_unit entry
        // itself.
        if (parent != null)
          parent.Childs.Add(entry);
        else
          cuh.RootEntries.Add(entry);

        AbbrevEntries[dieOfs] = entry;
        if (entry.HasChilds)
          stack.Push(entry);
      }

    }

    /// <summary>
    /// Reads abbreviation declarations from offset within .debug_abbrev into a map from
    /// abbreviation code to a template entry holding its tag, children flag and attribute forms.
    /// </summary>
    private static Dictionary<ulong, AbbrevEntry> getAbbreviations(ELFFile.SectionValue debugAbbrev, BinaryReader br, ulong offset) {

      var abbrevs = new Dictionary<ulong, AbbrevEntry>();
      br.BaseStream.Position = (long)(debugAbbrev.Section.Ofs + offset);
      var end = br.BaseStream.Position + (long)debugAbbrev.Section.Size;
      while (br.BaseStream.Position < end) {
        ulong abbrevCount = decodeLEB128(br);
        // A zero code marks the end of this unit's table.
        if (abbrevCount == 0)
          break;
        var tag = (DW_TAG)decodeLEB128(br);
        byte hasChilds = br.ReadByte();
        if (hasChilds > 1)
          throw new ArgumentOutOfRangeException(string.Format("children's value ({0}) out of range", hasChilds));
        var entry = new AbbrevEntry(tag, hasChilds > 0);

        while (true) {
          var attr = (DW_AT)decodeLEB128(br);
          // Each attribute spec is an attribute/form pair, and a zero attribute starts the
          // terminating pair.
          if (attr == 0)
            break;
          entry.Attributes[attr] = new Attribute(attr, (DW_FORM)(byte)decodeLEB128(br));
        }

        abbrevs[abbrevCount] = entry;
        br.ReadByte(); // skip 0-byte
      }
      return abbrevs;
    }

    #region Helpers

    /// <summary>
    /// BinaryReader reads little-endian, so changeEndianess must be true for big-endian files;
    /// 8-byte values above long.MaxValue come back negative.
    /// </summary>
    internal static long readNum(BinaryReader br, int size, bool changeEndianess) {
      switch (size) {
        case 1:
          return br.ReadByte();
        case 2: {
            ushort val = br.ReadUInt16();
            if (changeEndianess)
              val = Helpers.Extensions.changeEndianess(val);
            return val;
          }
        case 4: {
            uint val = br.ReadUInt32();
            if (changeEndianess)
              val = Helpers.Extensions.changeEndianess(val);
            return val;
          }
        case 8: {
            ulong val = br.ReadUInt64();
            if (changeEndianess)
              val = Helpers.Extensions.changeEndianess(val);
            return (long)val;
          }
        default:
          throw new ArgumentException(string.Format("Size {0} not supported", size));
      }
    }

    /// <summary>
    /// Same as the stream overload but reads at offset in data; BitConverter follows the machine's
    /// byte order, so changeEndianess swaps relative to it.
    /// </summary>
    internal static long readNum(byte[] data, int offset, int size, bool changeEndianess) {
      switch (size) {
        case 1:
          return data[offset];
        case 2: {
            ushort val = BitConverter.ToUInt16(data, offset);
            if (changeEndianess)
              val = Helpers.Extensions.changeEndianess(val);
            return val;
          }
        case 4: {
            uint val = BitConverter.ToUInt32(data, offset);
            if (changeEndianess)
              val = Helpers.Extensions.changeEndianess(val);
            return val;
          }
        case 8: {
            ulong val = BitConverter.ToUInt64(data, offset);
            if (changeEndianess)
              val = Helpers.Extensions.changeEndianess(val);
            return (long)val;
          }
        default:
          throw new ArgumentException(string.Format("Size {0} not supported", size));
      }
    }

    /// <summary>
    /// A 4-byte value of 0xFFFFFFFF is the 64-bit DWARF escape, so the real length follows in 8
    /// bytes and is64Bit is set.
    /// </summary>
    internal static long readAdrOrLen(BinaryReader br, bool changeEndianess, out bool is64Bit) {
      is64Bit = false;
      long length = DWARFInfo.readNum(br, 4, changeEndianess);
      if (length == 0xFFFFFFFF) {
        length = DWARFInfo.readNum(br, 8, changeEndianess);
        is64Bit = true;
      }
      return length;
    }

    /// <summary>
    /// Unsigned LEB128, seven bits per byte from least significant up, with the high bit meaning
    /// more bytes follow: E5 8E 26 gives 0x65 + (0x0E &lt;&lt; 7) + (0x26 &lt;&lt; 14) = 624485.
    /// </summary>
    internal static ulong decodeLEB128(BinaryReader br) {
      long result = 0;
      int shift = 0;
      while (true) {
        sbyte item = (sbyte)br.ReadByte();
        result |= ((long)(item & 0x7f) << shift);
        if ((item & 0x80) == 0)
          break;
        shift += 7;
      }
      return (ulong)result;
    }

    /// <summary>
    /// Same decoding as the stream overload; offset is advanced only locally, so the caller does
    /// not learn how many bytes were consumed.
    /// </summary>
    internal static ulong decodeLEB128(byte[] data, int offset) {
      long result = 0;
      int shift = 0;
      while (true) {
        sbyte item = (sbyte)data[offset++];
        result |= ((long)(item & 0x7f) << shift);
        if ((item & 0x80) == 0)
          break;
        shift += 7;
      }
      return (ulong)result;
    }

    /// <summary>
    /// Signed LEB128: after the last byte, a set 0x40 bit fills the bits above shift with ones, so
    /// the single byte 7F gives 127 | -(1 &lt;&lt; 7) = -1.
    /// </summary>
    private static long decodeSLEB128(BinaryReader br) {
      long result = 0;
      int shift = 0;
      sbyte item;
      do {
        item = (sbyte)br.ReadByte();
        result |= ((long)(item & 0x7f) << shift);
        shift += 7;
      }
      while ((item & 0x80) != 0);
      if ((item & 0x40) != 0 && shift < 64) result |= -(1L << shift);
      return result;
    }

    #endregion
  }
}
