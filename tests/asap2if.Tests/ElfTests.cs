/*
 * Builds small ELF executables from the C source with an external C compiler and checks the ELF
 * reader against them. The checks cover symbol values and sizes against readelf output, section
 * data, and DWARF-derived variables, struct members and array elements. They also cover how
 * getValuesToSynchronize matches A2L addresses with those symbols. Each Lazy compiles once, on
 * first use, into its own temporary directory, and the tests then reopen that file; A2L files are
 * written beside it. Tests that call analyzeDwarf match through DWARF names, and the others
 * through the symbol table.
 */
using bravelia.ASAP2;
using bravelia.Symbols;
using bravelia.Symbols.ELF;
using bravelia.Symbols.ELF.DWARF;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace bravelia.Tests
{
	/// <summary>
	/// ELF symbols, DWARF 2 and 4 variables and A2L address matching on an ELF that gcc builds from a small C file.
	/// </summary>
	public class ElfTests
	{
		/// <summary>
		/// Layout traced by the checks: In holds char c at 0 and float f at 4, 8 bytes in all. In
		/// gS, int a is at 0, in at 4 with its f at 8, and counterVal at 12. gCal2 is initialized
		/// and gMeas is not, and _start exists because the build links without the C library.
		/// </summary>
		const string Source = @"
struct In { char c; float f; };
struct S { int a; struct In in; short counterVal; };
struct T { unsigned char counterVal; };
struct S gS = { 1, { 2, 3.5f }, 4 };
struct T gT;
int gArr[8] = { 10, 11, 12, 13 };
short gMat[2][3];
volatile unsigned short gCal1 = 7;
unsigned int gCal2 = 0x12345678;
double gMeas;
struct S *gPtr;
char *gNames[3];
enum E { NEG = -5 } gE;
void _start(void) { }
";
		// counterVal is named twice, so gcc puts it into .debug_str (DW_FORM_strp)
		static readonly Lazy<string> Elf = new Lazy<string>(() => build("-g -gdwarf-2 -gstrict-dwarf -fno-merge-debug-strings"));
		/// <summary>
		/// -Wl,-Tdata=0x90000000 puts .data at that address; the plain -g build is the one expected
		/// to carry DWARF 5.
		/// </summary>
		static readonly Lazy<string> Elf4 = new Lazy<string>(() => build("-gdwarf-4 -Wl,-Tdata=0x90000000"));
		static readonly Lazy<string> Elf5 = new Lazy<string>(() => build("-g"));

		/// <summary>
		/// -nostdlib links no start files or C library, so the source's _start is the only code.
		/// The directory is kept so that later steps can run readelf and write A2L files there.
		/// </summary>
		static string build(string flags)
		{
			var dir = Path.Combine(Path.GetTempPath(), "elftest_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "t.c"), Source);
			run("gcc", flags + " -nostdlib -o t t.c", dir);
			return Path.Combine(dir, "t");
		}

		/// <summary>
		/// Both output streams are read asynchronously before waiting, so a full pipe cannot stall
		/// the child. A run longer than 60 seconds, or a nonzero exit, fails with the error output.
		/// </summary>
		static string run(string file, string args, string dir)
		{
			var psi = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			using (var p = Process.Start(psi))
			{
				var output = p.StandardOutput.ReadToEndAsync();
				var err = p.StandardError.ReadToEndAsync();
				Assert.True(p.WaitForExit(60000), file + " timed out");
				Assert.True(p.ExitCode == 0, file + ": " + err.Result);
				return output.Result;
			}
		}

		/// <summary>
		/// Value from the ELF symbol table, used as the reference for DWARF addresses.
		/// </summary>
		static ulong addr(ELFFile elf, string name) => elf.Symbols[name].Symbol.Value;

		[Fact]
		public void OpenReadsSectionsAndSymbolsAsReadelf()
		{
			using (var elf = ELFFile.open(Elf.Value, false))
			{
				// every symbol with a unique name has the value and size readelf -s shows
				var rows = run("readelf", "-sW t", Path.GetDirectoryName(Elf.Value)).Split('\n')
					.Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
					.Where(p => p.Length == 8 && p[0].EndsWith(":") && p[3] != "SECTION").ToList();
				// readelf rows have eight columns: Num:, Value, Size, Type, Bind, Vis, Ndx and
				// Name. Names that occur more than once are dropped because the dictionary is
				// looked up by name.
				var unique = rows.GroupBy(p => p[7]).Where(g => g.Count() == 1).Select(g => g.First()).ToList();
				Assert.Contains(unique, p => p[7] == "gS");
				foreach (var p in unique)
				{
					var sym = elf.Symbols[p[7]].Symbol;
					Assert.Equal(Convert.ToUInt64(p[1], 16), sym.Value);
					// readelf prints large sizes in hex with 0x and small ones in decimal.
					Assert.Equal(p[2].StartsWith("0x") ? Convert.ToUInt64(p[2], 16) : ulong.Parse(p[2]), sym.Size);
				}
				// gCal2 is initialized, so it sits in .data.
				Assert.Equal(".data", elf.getSection(elf.Symbols["gCal2"].Symbol).Name);
				Assert.True(elf.Sections.getData(elf.Reader, addr(elf, "gCal2"), 4, out var data));
				Assert.Equal(0x12345678u, BitConverter.ToUInt32(data, 0));
				Assert.True(elf.Sections.getData(elf.Reader, addr(elf, "gMeas"), 8, out data));
				// gMeas is uninitialized and reads as eight zero bytes.
				Assert.Equal(new byte[8], data);
			}
			var notElf = Path.Combine(Path.GetDirectoryName(Elf.Value), "t.c");
			// A file that is not ELF gives null.
			Assert.Null(ELFFile.open(notElf));
		}

		[Fact]
		public void DwarfGivesMembersAndArrayElements()
		{
			using (var elf = ELFFile.open(Elf.Value))
			{
				// No name filter, flat array indices and member depth 3.
				elf.analyzeDwarf(null, true, 3);
				var s = elf.Dwarf.Symbols;
				ulong gS = addr(elf, "gS"), gArr = addr(elf, "gArr"), gMat = addr(elf, "gMat");
				// a is at 0 and in at 4, and in.f is 4 bytes further: gS + 8.
				Assert.Equal(gS + 8, s["gS.in.f"].Address);
				Assert.Equal(4ul, s["gS.in.f"].ByteSize);
				Assert.Equal("float ", s["gS.in.f"].Entry.getTypeStr(elf));
				// name read from .debug_str
				Assert.Equal(gS + 12, s["gS.counterVal"].Address);
				// Size is in bits: 16 for a short, 32 for an int element, and 8 x 32 = 256 for all
				// of gArr, while ByteSize gave 4 bytes for the float.
				Assert.Equal(16ul, s["gS.counterVal"].Size);
				// Element 3 of int gArr is 3 x 4 = 12 bytes in.
				Assert.Equal(gArr + 12, s["gArr[3]"].Address);
				Assert.Equal(32ul, s["gArr[3]"].Size);
				Assert.Equal(256ul, s["gArr"].Size);
				Assert.Equal("int []", s["gArr"].Entry.getTypeStr(elf));
				// Flat index 5 of short gMat[2][3] is row 1, column 2, at 5 x 2 = 10 bytes.
				Assert.Equal(gMat + 10, s["gMat[5]"].Address);
				// Type strings keep their qualifiers and end in a space.
				Assert.Equal("volatile short unsigned int ", s["gCal1"].Entry.getTypeStr(elf));
				Assert.Equal(addr(elf, "gCal1"), s["gCal1"].Address);
				// a pointer has the pointer's size, and what it points to is not laid out at its address
				Assert.Equal((ulong)IntPtr.Size * 8, s["gPtr"].Size);
				Assert.False(s.ContainsKey("gPtr.a"));
				// gNames[2] lies two pointers past the start of the array.
				Assert.Equal(addr(elf, "gNames") + 2 * (ulong)IntPtr.Size, s["gNames[2]"].Address);
				// a signed LEB128 constant keeps its sign
				Assert.Equal(-5L, elf.Dwarf.AbbrevEntries.Values.Single(e => e.TAG == DW_TAG.enumerator).Attributes[DW_AT.const_value].Value);
				// the copy in memory leaves the file free
				using (File.Open(Elf.Value, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }

				// depth 1 stops at the first member level; non-flat arrays count every dimension
				elf.analyzeDwarf(null, false, 1);
				Assert.True(elf.Dwarf.Symbols.ContainsKey("gS.in"));
				Assert.False(elf.Dwarf.Symbols.ContainsKey("gS.in.f"));
				// gMat[1][2] is (1 x 3 + 2) x 2 = 10 bytes in, the same place as flat index 5.
				Assert.Equal(gMat + 10, elf.Dwarf.Symbols["gMat[1][2]"].Address);

				// with A2L names only their variables are read, at any depth
				elf.analyzeDwarf(new HashSet<string> { "gS.in.f" });
				// With names given, gS.in.f is produced and gArr is not.
				Assert.True(elf.Dwarf.Symbols.ContainsKey("gS.in.f"));
				Assert.False(elf.Dwarf.Symbols.ContainsKey("gArr"));
			}
		}

		static A2LParser parse(string text)
		{
			// The A2L file goes next to the ELF under a unique name, and the parse must succeed.
			var path = Path.Combine(Path.GetDirectoryName(Elf.Value), Guid.NewGuid().ToString("N") + ".a2l");
			File.WriteAllText(path, text);
			var parser = new A2LParser();
			Assert.True(parser.parse(path));
			return parser;
		}

		/// <summary>
		/// Wraps a body in a module with the layouts RL16, one UWORD, and RL32, one ULONG.
		/// </summary>
		static string a2l(string body) => @"ASAP2_VERSION 1 71
/begin PROJECT P """"
 /begin MODULE M """"
  /begin RECORD_LAYOUT RL16 FNC_VALUES 1 UWORD ROW_DIR DIRECT /end RECORD_LAYOUT
  /begin RECORD_LAYOUT RL32 FNC_VALUES 1 ULONG ROW_DIR DIRECT /end RECORD_LAYOUT
" + body + @"
 /end MODULE
/end PROJECT
";

		/// <summary>
		/// Single fails unless exactly one entry has the name, so the two gT entries are picked out
		/// separately.
		/// </summary>
		static UpdateData result(IList<UpdateData> list, string name) => list.Single(u => u.AddressRef.Name == name);

		[Fact]
		public void SynchronizeComparesA2LAddressesWithSymbols()
		{
			// analyzeDwarf is not called, so matching goes through the ELF symbol table.
			using (var elf = ELFFile.open(Elf.Value))
			{
				ulong cal1 = addr(elf, "gCal1"), cal2 = addr(elf, "gCal2"), meas = addr(elf, "gMeas");
				// Cal1 matches through SYMBOL_LINK at the right address, and gCal2 is found by
				// name but given 0x100 too high. gMeas is a 2-byte UWORD for an 8-byte double,
				// Missing names no symbol, and INSTANCE gT sits at 0x40.
				var parser = parse(a2l(string.Format(@"
  /begin CHARACTERISTIC Cal1 """" VALUE 0x{0:X} RL16 0 NO_COMPU_METHOD 0 100 SYMBOL_LINK ""gCal1"" 0 /end CHARACTERISTIC
  /begin CHARACTERISTIC gCal2 """" VALUE 0x{1:X} RL32 0 NO_COMPU_METHOD 0 100 /end CHARACTERISTIC
  /begin MEASUREMENT gMeas """" UWORD NO_COMPU_METHOD 1 100 0 100 ECU_ADDRESS 0x{2:X} /end MEASUREMENT
  /begin MEASUREMENT Missing """" UBYTE NO_COMPU_METHOD 1 100 0 100 ECU_ADDRESS 0x1234 /end MEASUREMENT
  /begin TYPEDEF_CHARACTERISTIC TD """" VALUE RL16 0 NO_COMPU_METHOD 0 100 /end TYPEDEF_CHARACTERISTIC
  /begin INSTANCE gT """" TD 0x40 /end INSTANCE", cal1, cal2 + 0x100, meas)));

				var list = elf.getValuesToSynchronize(parser, out var start, out var len);
				Assert.Equal(UpdateType.Matched, result(list, "Cal1").Type);
				var u = result(list, "gCal2");
				Assert.Equal(UpdateType.AddrMismatch, u.Type);
				// The reported address is the symbol's.
				Assert.Equal(cal2, u.Address);
				u = result(list, "gMeas");
				Assert.Equal(UpdateType.SizeAndAddrMismatch, u.Type);
				// The size is the double's 8 bytes.
				Assert.Equal(Tuple.Create(meas, 8ul), Tuple.Create(u.Address, u.Size));
				Assert.Equal(UpdateType.NotMatched, result(list, "Missing").Type);
				// the characteristic created by the INSTANCE follows the instance
				var inst = list.Where(x => x.AddressRef.Name == "gT").ToList();
				// The INSTANCE and the characteristic made from it each get an entry.
				Assert.Equal(2, inst.Count);
				Assert.All(inst, x => Assert.Equal(addr(elf, "gT"), x.Address));
				Assert.Contains(inst, x => x.AddressRef is A2LCHARACTERISTIC && x.AddressRef.IsInstanced);
				// span of the characteristics' symbols
				Assert.Equal(cal1 & ~3ul, start);
				// The start is cal1 rounded down to a multiple of 4, and the length runs from cal1
				// to the end of gCal2's 4 bytes.
				Assert.Equal(cal2 + 4 - cal1, len);
			}
		}

		[Fact]
		public void SynchronizeWithDwarfUsesMembersAndElements()
		{
			using (var elf = ELFFile.open(Elf.Value))
			{
				// With DWARF loaded, A2L names are looked up among members and elements.
				elf.analyzeDwarf(null, true, 3);
				ulong gS = addr(elf, "gS"), gArr = addr(elf, "gArr");
				// F links gS.in.f at its correct address, E links gArr[3] but gives gArr's start,
				// and _start is named after the function.
				var parser = parse(a2l(string.Format(@"
  /begin MEASUREMENT F """" FLOAT32_IEEE NO_COMPU_METHOD 1 100 0 100 ECU_ADDRESS 0x{0:X} SYMBOL_LINK ""gS.in.f"" 0 /end MEASUREMENT
  /begin MEASUREMENT E """" SLONG NO_COMPU_METHOD 1 100 0 100 ECU_ADDRESS 0x{1:X} SYMBOL_LINK ""gArr[3]"" 0 /end MEASUREMENT
  /begin MEASUREMENT _start """" ULONG NO_COMPU_METHOD 1 100 0 100 ECU_ADDRESS 0x{0:X} /end MEASUREMENT", gS + 8, gArr)));

				var list = elf.getValuesToSynchronize(parser, out var start, out var len);
				Assert.Equal(UpdateType.Matched, result(list, "F").Type);
				Assert.Equal(UpdateType.AddrMismatch, result(list, "E").Type);
				// The address is corrected to gArr + 3 x 4.
				Assert.Equal(gArr + 12, result(list, "E").Address);
				// under DWARF the symbol table is not searched: the function _start is no variable
				Assert.Equal(UpdateType.NotMatched, result(list, "_start").Type);
				// no characteristics: no range
				Assert.Equal(Tuple.Create(UInt64.MaxValue, 0ul), Tuple.Create(start, len));
			}
		}

		[Fact]
		public void DwarfFourIsReadAndFiveLeftUnset()
		{
			using (var elf = ELFFile.open(Elf4.Value))
			{
				elf.analyzeDwarf(null, true, 3);
				// DWARF 4 units give the same member and element offsets as DWARF 2.
				Assert.Equal(addr(elf, "gS") + 8, elf.Dwarf.Symbols["gS.in.f"].Address);
				Assert.Equal(addr(elf, "gMat") + 10, elf.Dwarf.Symbols["gMat[5]"].Address);
			}
			// DWARF 5's unit header is not read: Dwarf stays unset, so the symbol table is searched
			using (var elf = ELFFile.open(Elf5.Value))
			{
				elf.analyzeDwarf();
				Assert.Null(elf.Dwarf);
			}
		}

		[Fact]
		public void SynchronizeAddsSymbolLinkOffsetAndCoversWholeObjects()
		{
			using (var elf = ELFFile.open(Elf4.Value))
			{
				elf.analyzeDwarf(null, true, 3);
				ulong gArr = addr(elf, "gArr"), gMat = addr(elf, "gMat");
				// The SYMBOL_LINK offset 4 is added to gArr[0]'s address, so A, given gArr + 4,
				// matches. B at 0x1234 is reported at gArr + 4. C is a 2-byte value at flat
				// element 5 of gMat.
				var parser = parse(a2l(string.Format(@"
  /begin MEASUREMENT A """" ULONG NO_COMPU_METHOD 1 100 0 100 ECU_ADDRESS 0x{0:X} SYMBOL_LINK ""gArr[0]"" 4 /end MEASUREMENT
  /begin MEASUREMENT B """" ULONG NO_COMPU_METHOD 1 100 0 100 ECU_ADDRESS 0x1234 SYMBOL_LINK ""gArr[0]"" 4 /end MEASUREMENT
  /begin CHARACTERISTIC C """" VALUE 0x{1:X} RL16 0 NO_COMPU_METHOD 0 100 SYMBOL_LINK ""gMat[5]"" 0 /end CHARACTERISTIC", gArr + 4, gMat + 10)));

				var list = elf.getValuesToSynchronize(parser, out var start, out var len);
				Assert.Equal(UpdateType.Matched, result(list, "A").Type);
				Assert.Equal(UpdateType.AddrMismatch, result(list, "B").Type);
				Assert.Equal(gArr + 4, result(list, "B").Address);
				// .data lies at 0x90000000; the start is aligned down to 4 and the range still ends after gMat[5]
				Assert.Equal(0x90000000ul, gArr & 0xF0000000ul);
				// gMat + 10 rounded down to 4 is gMat + 8, since gMat lies on a 4-byte boundary
				// here; 4 bytes from there cover C's 2 bytes at gMat + 10.
				Assert.Equal(Tuple.Create(gMat + 8, 4ul), Tuple.Create(start, len));
			}
		}
	}
}
