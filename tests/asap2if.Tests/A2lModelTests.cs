/*
 * Parses one inline A2L text and checks the object model built from it. The checks cover name
 * lookup, deletion with its knock-on removals and ModelChanged events, byte sizes and memory
 * layout from record layouts and alignment, and raw-to-physical conversions. parse writes the text
 * into a fresh temporary directory, attaches a message handler before parsing so that every parser
 * message is kept, and deletes the directory afterwards. load also asserts that no message is an
 * error. Each test calls load and so gets its own project, which lets NavigateAndDelete delete
 * nodes without affecting the other tests.
 */
using bravelia.ASAP2;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace bravelia.Tests
{
	/// <summary>
	/// The A2L model on a parsed file: navigation and delete, sizes and memory layout,
	/// conversions (FORM compiled at run time).
	/// </summary>
	public class A2lModelTests
	{
		/// <summary>
		/// MOD_COMMON sets MSB_LAST and the alignments that record layouts fall back on. The system
		/// constant OFFS, value 10, is substituted into the Form formula. The memory segments,
		/// variant coding, functions and group feed the layout and delete checks.
		/// </summary>
		const string Text = @"ASAP2_VERSION 1 71
/begin PROJECT P """"
 /begin HEADER ""h"" VERSION ""1"" /end HEADER
 /begin MODULE M ""module""
  /begin MOD_PAR ""mp""
   SYSTEM_CONSTANT ""OFFS"" ""10""
   /begin MEMORY_SEGMENT Cal """" DATA FLASH INTERN 0x1000 0x100 -1 -1 -1 -1 -1 /end MEMORY_SEGMENT
   /begin MEMORY_SEGMENT Code """" CODE FLASH INTERN 0x1100 0x100 -1 -1 -1 -1 -1 /end MEMORY_SEGMENT
   /begin MEMORY_SEGMENT Ram """" DATA RAM INTERN 0x8000 0x100 -1 -1 -1 -1 -1 /end MEMORY_SEGMENT
  /end MOD_PAR
  /begin MOD_COMMON """" BYTE_ORDER MSB_LAST ALIGNMENT_BYTE 1 ALIGNMENT_WORD 2 ALIGNMENT_LONG 4 ALIGNMENT_FLOAT64_IEEE 8 /end MOD_COMMON
  /begin COMPU_METHOD Lin """" LINEAR ""%6.2"" ""km/h"" COEFFS_LINEAR 0.5 -10 /end COMPU_METHOD
  /begin COMPU_METHOD Rat """" RAT_FUNC ""%6.1"" ""V"" COEFFS 0 4 8 0 0 2 /end COMPU_METHOD
  /begin COMPU_METHOD Tab """" TAB_INTP ""%6.1"" """" COMPU_TAB_REF TabT /end COMPU_METHOD
  /begin COMPU_TAB TabT """" TAB_INTP 3 0 0 10 100 20 400 /end COMPU_TAB
  /begin COMPU_METHOD TabN """" TAB_NOINTP ""%6.1"" """" COMPU_TAB_REF TabNT /end COMPU_METHOD
  /begin COMPU_TAB TabNT """" TAB_NOINTP 2 1 11 2 22 DEFAULT_VALUE_NUMERIC -1 /end COMPU_TAB
  /begin COMPU_METHOD Verb """" TAB_VERB ""%4.0"" """" COMPU_TAB_REF VT /end COMPU_METHOD
  /begin COMPU_VTAB VT """" TAB_VERB 2 0 ""OFF"" 1 ""ON"" DEFAULT_VALUE ""ERR"" /end COMPU_VTAB
  /begin COMPU_METHOD VerbR """" TAB_VERB ""%4.0"" """" COMPU_TAB_REF VR /end COMPU_METHOD
  /begin COMPU_VTAB_RANGE VR """" 3 0 9 ""LOW"" 10 20 ""HIGH"" 250 255 ""LOW"" /end COMPU_VTAB_RANGE
  /begin COMPU_METHOD Form """" FORM ""%6.2"" """"
   /begin FORMULA ""$(OFFS) + X1 * 2"" FORMULA_INV ""(X1 - $(OFFS)) / 2"" /end FORMULA
  /end COMPU_METHOD
  /begin COMPU_METHOD Sq """" FORM ""%6.2"" """" /begin FORMULA ""sqrt(X1)"" /end FORMULA /end COMPU_METHOD
  /begin RECORD_LAYOUT RL_U8 FNC_VALUES 1 UBYTE ROW_DIR DIRECT /end RECORD_LAYOUT
  /begin RECORD_LAYOUT RL_U16 FNC_VALUES 1 UWORD ROW_DIR DIRECT /end RECORD_LAYOUT
  /begin RECORD_LAYOUT RL_CRV NO_AXIS_PTS_X 1 UBYTE AXIS_PTS_X 2 UWORD INDEX_INCR DIRECT FNC_VALUES 3 SWORD ROW_DIR DIRECT /end RECORD_LAYOUT
  /begin RECORD_LAYOUT RL_CRVP NO_AXIS_PTS_X 1 UBYTE AXIS_PTS_X 2 UWORD INDEX_INCR DIRECT FNC_VALUES 3 SWORD ROW_DIR DIRECT ALIGNMENT_WORD 1 /end RECORD_LAYOUT
  /begin RECORD_LAYOUT RL_MAP FNC_VALUES 1 ULONG COLUMN_DIR DIRECT /end RECORD_LAYOUT
  /begin RECORD_LAYOUT RL_AX AXIS_PTS_X 1 UWORD INDEX_INCR DIRECT /end RECORD_LAYOUT
  /begin RECORD_LAYOUT RL_RES RESERVED 1 BYTE FNC_VALUES 2 ULONG ROW_DIR DIRECT /end RECORD_LAYOUT
  /begin RECORD_LAYOUT RL_RES2 FNC_VALUES 1 ULONG ROW_DIR DIRECT RESERVED 2 BYTE /end RECORD_LAYOUT
  /begin RECORD_LAYOUT RL_F64 NO_AXIS_PTS_X 1 UWORD AXIS_PTS_X 2 ULONG INDEX_INCR DIRECT FNC_VALUES 3 FLOAT64_IEEE ROW_DIR DIRECT ALIGNMENT_LONG 2 /end RECORD_LAYOUT
  /begin CHARACTERISTIC Val """" VALUE 0x1000 RL_U8 0 Lin 0 100 EXTENDED_LIMITS -5 115 /end CHARACTERISTIC
  /begin CHARACTERISTIC Blk """" VAL_BLK 0x1001 RL_U16 0 NO_COMPU_METHOD 0 65535 NUMBER 3 /end CHARACTERISTIC
  /begin CHARACTERISTIC Str """" ASCII 0x1010 RL_U8 0 NO_COMPU_METHOD 0 255 NUMBER 8 /end CHARACTERISTIC
  /begin CHARACTERISTIC Crv """" CURVE 0x1018 RL_CRV 0 Lin -100 100
   /begin AXIS_DESCR STD_AXIS Speed Lin 4 0 100 /end AXIS_DESCR
  /end CHARACTERISTIC
  /begin CHARACTERISTIC CrvP """" CURVE 0x1040 RL_CRVP 0 Lin -100 100
   /begin AXIS_DESCR STD_AXIS NO_INPUT_QUANTITY Lin 4 0 100 /end AXIS_DESCR
  /end CHARACTERISTIC
  /begin CHARACTERISTIC Map """" MAP 0x1060 RL_MAP 0 NO_COMPU_METHOD 0 1000
   /begin AXIS_DESCR COM_AXIS Speed NO_COMPU_METHOD 3 0 10 AXIS_PTS_REF Ax /end AXIS_DESCR
   /begin AXIS_DESCR FIX_AXIS NO_INPUT_QUANTITY NO_COMPU_METHOD 2 0 1 FIX_AXIS_PAR_DIST 0 1 2 /end AXIS_DESCR
  /end CHARACTERISTIC
  /begin AXIS_PTS Ax """" 0x1078 Speed RL_AX 0 NO_COMPU_METHOD 3 0 10 /end AXIS_PTS
  /begin CHARACTERISTIC BlkR """" VAL_BLK 0x10B0 RL_RES 0 NO_COMPU_METHOD 0 100 NUMBER 3 /end CHARACTERISTIC
  /begin CHARACTERISTIC BlkR2 """" VAL_BLK 0x10C0 RL_RES2 0 NO_COMPU_METHOD 0 100 NUMBER 3 /end CHARACTERISTIC
  /begin CHARACTERISTIC CrvD """" CURVE 0x10D0 RL_F64 0 NO_COMPU_METHOD 0 100
   /begin AXIS_DESCR STD_AXIS NO_INPUT_QUANTITY NO_COMPU_METHOD 2 0 10 /end AXIS_DESCR
  /end CHARACTERISTIC
  /begin TYPEDEF_CHARACTERISTIC TD ""typedef"" VALUE RL_U16 0 Lin 0 100 /end TYPEDEF_CHARACTERISTIC
  /begin INSTANCE Inst """" TD 0x10A0 /end INSTANCE
  /begin MEASUREMENT Speed """" UWORD Lin 1 100 -10 32757.5 ECU_ADDRESS 0x8000 /end MEASUREMENT
  /begin MEASUREMENT Arr """" SLONG NO_COMPU_METHOD 1 100 0 100 ECU_ADDRESS 0x8010 MATRIX_DIM 2 3 /end MEASUREMENT
  /begin FUNCTION F """"
   /begin DEF_CHARACTERISTIC Val Crv /end DEF_CHARACTERISTIC
   /begin IN_MEASUREMENT Speed /end IN_MEASUREMENT
  /end FUNCTION
  /begin FUNCTION Top """" /begin SUB_FUNCTION F /end SUB_FUNCTION /end FUNCTION
  /begin GROUP G """" /begin REF_MEASUREMENT Speed Arr /end REF_MEASUREMENT /end GROUP
  /begin VARIANT_CODING
   /begin VAR_CRITERION Car """" Sedan Wagon /end VAR_CRITERION
   /begin VAR_CRITERION Eng """" Diesel Petrol Hybrid /end VAR_CRITERION
   /begin VAR_FORBIDDEN_COMB Car Wagon Eng Hybrid /end VAR_FORBIDDEN_COMB
   /begin VAR_CHARACTERISTIC Val Car Eng /begin VAR_ADDRESS 0x1200 0x1201 0x1202 0x1203 0x1204 /end VAR_ADDRESS /end VAR_CHARACTERISTIC
  /end VARIANT_CODING
 /end MODULE
/end PROJECT
";

		/// <summary>
		/// strict is passed to the parser constructor, and the returned parser and messages are
		/// used after the directory has been removed.
		/// </summary>
		static (A2LParser parser, List<ParserEventArgs> messages) parse(string text, bool strict = false)
		{
			string dir = Path.Combine(Path.GetTempPath(), "a2lmodel_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			try
			{
				string path = Path.Combine(dir, "t.a2l");
				File.WriteAllText(path, text);
				var parser = new A2LParser(strict);
				var messages = new List<ParserEventArgs>();
				parser.ParserMessage += (s, e) => messages.Add(e);
				parser.parse(path);
				return (parser, messages);
			}
			finally { Directory.Delete(dir, true); }
		}

		static A2LPROJECT load(out A2LMODULE module)
		{
			var (parser, messages) = parse(Text);
			Assert.DoesNotContain(messages, m => m.Type == MessageType.Error);
			// getNode<A2LMODULE>() gives module M under the project.
			module = parser.Project.getNode<A2LMODULE>();
			return parser.Project;
		}

		[Fact]
		public void NavigateAndDelete()
		{
			var prj = load(out var module);
			var speed = prj.MeasDict["Speed"];
			Assert.Same(speed, prj.findNode<A2LMEASUREMENT>("Speed"));
			// getContext joins the project, module and node names with the given separator.
			Assert.Equal("P/M/Speed", speed.getContext('/'));
			// The list keeps text order and ends with Inst, the characteristic made from the
			// INSTANCE. The AXIS_PTS Ax is not in it, although CharDict holds Ax too.
			Assert.Equal(new[] { "Val", "Blk", "Str", "Crv", "CrvP", "Map", "BlkR", "BlkR2", "CrvD", "Inst" }, module.getNodeList<A2LCHARACTERISTIC>().Select(x => x.Name));
			var lin = prj.CompDict["Lin"];
			// getRefNodes of a conversion lists the measurements and characteristics that use it.
			Assert.Contains(speed, lin.getRefNodes());
			Assert.Contains(prj.CharDict["Val"], lin.getRefNodes());
			// Ax is used only by Map's COM_AXIS, through AXIS_PTS_REF.
			Assert.Same(prj.CharDict["Map"], prj.CharDict["Ax"].getRefNodes().Single());
			// Crv is named in F's DEF_CHARACTERISTIC, so the lookup finds F.
			Assert.Same(prj.FuncDict["F"], ((A2LRECORD_LAYOUT_REF)prj.CharDict["Crv"]).getDefCharacteristicFunction());
			// lenient parsing: names compare without case
			Assert.True(prj.CharDict.ContainsKey("val"));

			// an INSTANCE of a TYPEDEF_CHARACTERISTIC becomes a characteristic with the typedef's data
			var inst = (A2LCHARACTERISTIC)prj.CharDict["Inst"];
			// The address comes from the INSTANCE, while the conversion and the description come
			// from TD; the instance's own description is empty.
			Assert.True(inst.IsInstanced);
			Assert.Same(lin, inst.RefCompuMethod);
			Assert.Equal(0x10A0u, inst.Address);
			Assert.Equal("typedef", inst.Description);
			Assert.Same(module, inst.Parent);

			// The handler is attached before any delete so that each Removed and Added event is
			// collected.
			var events = new List<A2LModelChangedEventArgs>();
			prj.ModelChanged += (s, e) => events.Add(e);
			var crvAxis = prj.CharDict["Crv"].getNode<A2LAXIS_DESCR>();
			// Reading RefMeasurement resolves this axis now, while the axes of Ax and Map stay
			// unresolved; the checks after the delete cover both cases.
			Assert.Same(speed, crvAxis.RefMeasurement);
			Assert.True(A2LNODE.deleteFromModel(speed));
			Assert.False(prj.MeasDict.ContainsKey("Speed"));
			// every input quantity naming it goes, whether resolved before or not
			Assert.Null(crvAxis.InputQuantity);
			Assert.Null(((A2LAXIS_PTS)prj.CharDict["Ax"]).InputQuantity);
			Assert.Null(prj.CharDict["Map"].getNode<A2LAXIS_DESCR>().InputQuantity);
			// The name lists in IN_MEASUREMENT and REF_MEASUREMENT lose the name, so the group
			// keeps only Arr.
			Assert.DoesNotContain("Speed", prj.FuncDict["F"].getNode<A2LIN_MEASUREMENT>().References);
			Assert.Equal(new[] { "Arr" }, prj.GroupDict["G"].getNode<A2LREF_MEASUREMENT>().References);
			Assert.Null(prj.findNode<A2LMEASUREMENT>("Speed"));
			Assert.Contains(events, e => e.ChangedType == A2LChangedType.Removed && e.Node == speed);

			// deleting axis points deletes the characteristics whose axis uses them
			var map = prj.CharDict["Map"];
			// Map's COM_AXIS points at Ax, so Map goes with it and leaves both the dictionary and
			// the module's children.
			Assert.True(A2LNODE.deleteFromModel(prj.CharDict["Ax"]));
			Assert.False(prj.CharDict.ContainsKey("Map"));
			Assert.DoesNotContain(map, module.Childs);
			Assert.Contains(events, e => e.ChangedType == A2LChangedType.Removed && e.Node == map);

			// the characteristic that defines a function loses its DEF_CHARACTERISTIC entry
			var val = prj.CharDict["Val"];
			Assert.True(A2LNODE.deleteFromModel(val));
			// DefFunctionDict is keyed by the characteristic node, and F's DEF_CHARACTERISTIC
			// keeps only Crv.
			Assert.False(prj.DefFunctionDict.ContainsKey(val));
			Assert.Equal(new[] { "Crv" }, prj.FuncDict["F"].getNode<A2LDEF_CHARACTERISTIC>().References);

			// a deleted function leaves its dictionary and the SUB_FUNCTION list of its parent
			Assert.True(A2LNODE.deleteFromModel(prj.FuncDict["F"]));
			Assert.False(prj.FuncDict.ContainsKey("F"));
			// Top's SUB_FUNCTION named only F, so its list is now empty.
			Assert.Empty(prj.FuncDict["Top"].getNode<A2LSUB_FUNCTION>().References);

			// addChild raises Added
			module.addChild(speed);
			// Adding the deleted measurement back raises Added for it.
			Assert.Contains(events, e => e.ChangedType == A2LChangedType.Added && e.Node == speed);
		}

		[Fact]
		public void SizesAndMemoryLayout()
		{
			var prj = load(out var module);
			int size(string name) => prj.CharDict[name].getSize();
			// Val is one UBYTE; Blk is 3 UWORD = 6; Str is ASCII with NUMBER 8 of UBYTE = 8.
			Assert.Equal(1, size("Val"));
			Assert.Equal(6, size("Blk"));
			Assert.Equal(8, size("Str"));
			// count UBYTE, pad to WORD, 4 UWORD axis points, 4 SWORD values
			Assert.Equal(18, size("Crv"));
			// the same without WORD alignment
			Assert.Equal(17, size("CrvP"));
			// FNC_VALUES of 3 x 2 ULONG, axis points in their own AXIS_PTS / fixed
			Assert.Equal(24, size("Map"));
			// Ax holds 3 UWORD axis points = 6.
			Assert.Equal(6, size("Ax"));
			// getMemorySize equals getSize for Map.
			Assert.Equal(24, prj.CharDict["Map"].getMemorySize());
			// a VAL_BLK repeats only its FNC_VALUES: 1 reserved byte, pad, 3 ULONG / 3 ULONG, 1 reserved byte
			Assert.Equal(16, size("BlkR"));
			Assert.Equal(13, size("BlkR2"));
			// the layout sets only ALIGNMENT_LONG 2, FLOAT64 aligns to 8 as MOD_COMMON says:
			// count UWORD, 2 ULONG axis points, pad to 16, 2 FLOAT64 values
			Assert.Equal(32, size("CrvD"));

			var arr = prj.MeasDict["Arr"];
			// MATRIX_DIM 2 3 gives 6 elements of 4-byte SLONG, which is 24 bytes. Element (1, 2)
			// is at (1 x 3 + 2) x 4 = 20, so the first index is the slower one.
			Assert.Equal(6, arr.getArraySize());
			Assert.Equal(24, arr.getMemorySize());
			Assert.Equal(20u, arr.getAddressOffset(1, 2));
			// Arr names no byte order of its own and takes MSB_LAST from MOD_COMMON.
			Assert.Equal(BYTEORDER_TYPE.MSB_LAST, arr.ByteOrder);

			// Each range has an exclusive end, and touching ranges merge. Val 0x1000+1 and Blk
			// 0x1001+6 end at 0x1007; Str 0x1010+8 and Crv 0x1018+18 end at 0x102A; Map 0x1060+24
			// and Ax 0x1078+6 end at 0x107E. The measurements at 0x8000 and 0x8010 do not appear.
			var ranges = module.getMemoryRanges().Select(r => (r.Start, r.Next)).ToList();
			Assert.Equal(new[] { (0x1000u, 0x1007u), (0x1010u, 0x102Au), (0x1040u, 0x1051u), (0x1060u, 0x107Eu), (0x10A0u, 0x10A2u), (0x10B0u, 0x10CDu), (0x10D0u, 0x10F0u) }, ranges);

			// Built from the MEMORY_SEGMENTs: Cal ends at 0x1100, where Code starts, yet the two
			// are not merged.
			var all = module.createInitialMemorySegments(false);
			// touching segments of other program types stay apart; data segments first
			Assert.Equal(new long[] { 0x1000, 0x8000, 0x1100 }, all.Select(s => s.Address));
			Assert.Equal(MEMORYPRG_TYPE.CODE, all[2].PrgType);
			// With true, the RAM segment at 0x8000 is left out.
			Assert.Equal(new long[] { 0x1000, 0x1100 }, module.createInitialMemorySegments(true).Select(s => s.Address));

			// the end address is exclusive: 4 bytes ending where a segment starts are not in it
			using (var lo = new MemorySegment(0x3FF00, 0x100, MEMORYPRG_TYPE.DATA))
			using (var hi = new MemorySegment(0x40000, 0x100, MEMORYPRG_TYPE.DATA))
			{
				var segs = new MemorySegmentList(new[] { lo, hi });
				// lo ends at 0x3FF00 + 0x100 = 0x40000, so 0x3FFFC..0x3FFFF lie inside it; with
				// only hi in the list there is no match.
				Assert.Same(lo, segs.findMemSeg(0x3FFFC, 4));
				Assert.Same(hi, segs.findMemSeg(0x40000, 4));
				Assert.Null(new MemorySegmentList(new[] { hi }).findMemSeg(0x3FFFC, 4));
			}

			// reduce sorts by start and bridges the gaps. [0,0x10) and [0x18,0x1C) are 8 bytes
			// apart, and [0x1C,0x20) leaves 4; both gaps are joined with 8 as the argument.
			var list = new MemoryRangeList { new MemoryRange(0x20, 0x30), new MemoryRange(0, 0x10), new MemoryRange(0x18, 0x1C) };
			list.reduce(8);
			Assert.Equal(new[] { (0u, 0x30u) }, list.Select(r => (r.Start, r.Next)));
			list = new MemoryRangeList { new MemoryRange(0, 100), new MemoryRange(10, 20), new MemoryRange(50, 60) };
			list.reduce(8); // a range after one nested in a larger range merges too
			Assert.Equal(new[] { (0u, 100u) }, list.Select(r => (r.Start, r.Next)));

			var val = prj.CharDict["Val"];
			// Without criterion values, the characteristic's own address is returned.
			Assert.Equal(0x1000u, val.getAddress());
			// Variant addresses follow Car then Eng in criterion order and skip the forbidden
			// Wagon and Hybrid pair: Sedan gives Diesel 0x1200, Petrol 0x1201 and Hybrid 0x1202,
			// and Wagon gives Diesel 0x1203 and Petrol 0x1204.
			Assert.Equal(0x1202u, val.getAddress(new[] { "Sedan", "Hybrid" }));
			Assert.Equal(0x1204u, val.getAddress(new[] { "Wagon", "Petrol" }));
			// A forbidden combination throws ArgumentException, and so does a list with fewer
			// values than there are criteria.
			Assert.Throws<ArgumentException>(() => val.getAddress(new[] { "Wagon", "Hybrid" }));
			Assert.Throws<ArgumentException>(() => val.getAddress(new[] { "Wagon" }));
		}

		[Fact]
		public void Conversions()
		{
			var prj = load(out _);
			var cm = prj.CompDict;
			// LINEAR 0.5 -10 gives 0.5 x 40 - 10 = 10, and toRaw inverts it.
			Assert.Equal(10, cm["Lin"].toPhysical(40));
			Assert.Equal(40, cm["Lin"].toRaw(10));
			// int = (4 p + 8) / 2
			Assert.Equal(3, cm["Rat"].toPhysical(10));
			Assert.Equal(10, cm["Rat"].toRaw(3));
			// TAB_INTP has the points (0,0), (10,100) and (20,400). Raw 15 lies halfway between
			// 100 and 400, giving 250, and toRaw interpolates back. Raw 30 lies past the table and
			// gives the last value, 400.
			Assert.Equal(250, cm["Tab"].toPhysical(15));
			Assert.Equal(15, cm["Tab"].toRaw(250));
			Assert.Equal(400, cm["Tab"].toPhysical(30));
			// TAB_NOINTP has entries for 1 and 2 only, so raw 5 takes DEFAULT_VALUE_NUMERIC -1.
			Assert.Equal(22, cm["TabN"].toPhysical(2));
			Assert.Equal(-1, cm["TabN"].toPhysical(5));
			Assert.Equal("ON", cm["Verb"].toStringValue(1));
			// 7 has no entry, so the DEFAULT_VALUE text ERR is used; an unknown text on the way
			// back throws.
			Assert.Equal("ERR", cm["Verb"].toStringValue(7));
			Assert.Equal(0, ((A2LCOMPU_VTAB)cm["Verb"].RefCompuTab).toRaw("OFF"));
			Assert.Throws<ArgumentException>(() => ((A2LCOMPU_VTAB)cm["Verb"].RefCompuTab).toRaw("x"));
			// 12 lies in the range 10..20, and toRaw returns that range's lower bound.
			Assert.Equal("HIGH", cm["VerbR"].toStringValue(12));
			Assert.Equal(10, ((A2LCOMPU_VTAB_RANGE)cm["VerbR"].RefCompuTab).toRaw("HIGH"));
			// a text may name several ranges
			Assert.Equal("LOW", cm["VerbR"].toStringValue(1));
			Assert.Equal("LOW", cm["VerbR"].toStringValue(252));
			// LOW names 0..9 and 250..255, and toRaw gives 0, the lower bound of its first range.
			Assert.Equal(0, ((A2LCOMPU_VTAB_RANGE)cm["VerbR"].RefCompuTab).toRaw("LOW"));
			// FORM with a system constant, compiled at load
			Assert.Equal(20, cm["Form"].toPhysical(5));
			Assert.Equal(5, cm["Form"].toRaw(20));
			Assert.Equal(3, cm["Sq"].toPhysical(9));
			// Sq has no FORMULA_INV, so toRaw yields NaN.
			Assert.True(double.IsNaN(cm["Sq"].toRaw(3)));

			var val = prj.CharDict["Val"];
			// The unit and the two decimals come from Lin's km/h and %6.2.
			Assert.Equal("km/h", val.Unit);
			Assert.Equal(2, val.DecimalCount);
			// phys 110: inside the extended limits, above the limits
			Assert.Equal("110.00", val.toStringValue(240, ValueObjectFormat.Physical, DATA_TYPE.UBYTE, out bool lo, out bool up, out bool loEx, out bool upEx));
			// Raw 240 gives 0.5 x 240 - 10 = 110, which is above the upper limit 100 but within
			// the extended limit 115.
			Assert.False(lo); Assert.True(up); Assert.False(loEx); Assert.False(upEx);
			// phys 117.5 violates both
			val.toStringValue(255, ValueObjectFormat.Physical, DATA_TYPE.UBYTE, out _, out up, out _, out upEx);
			Assert.True(up); Assert.True(upEx);
			// The Raw format prints the stored value unconverted.
			Assert.Equal("255", val.toStringValue(255, ValueObjectFormat.Raw, DATA_TYPE.UBYTE, out _, out _, out _, out _));
			// The static overload takes the conversion directly, and raw 0 through Verb reads OFF.
			Assert.Equal("OFF", A2LCONVERSION_REF.toStringValue(0, ValueObjectFormat.Physical, DATA_TYPE.UBYTE, cm["Verb"], 0, 0, 1, out _, out _));

			// no or an unknown conversion converts identically
			Assert.Equal(7, prj.CharDict["Blk"].RefCompuMethod.toPhysical(7));
		}

		[Fact]
		public void FormulaErrorsAreParserMessages()
		{
			// An unbalanced parenthesis stops Sq's formula from compiling.
			string text = Text.Replace("\"sqrt(X1)\"", "\"sqrt((X1)\"");
			var (parser, messages) = parse(text);
			var sq = parser.Project.CompDict["Sq"];
			// The failure is reported as an error message whose Source is the conversion, and
			// parsing still completes.
			Assert.Contains(messages, m => m.Type == MessageType.Error && m.Source == sq);
			// A formula that failed to compile yields NaN.
			Assert.True(double.IsNaN(sq.toPhysical(9)));
			// the other formulas still compile
			Assert.Equal(20, parser.Project.CompDict["Form"].toPhysical(5));

			// a compiler warning is no error
			(parser, messages) = parse(Text.Replace("\"sqrt(X1)\"", "\"X1 == X1 ? sqrt(X1) : 0\""));
			Assert.Equal(3, parser.Project.CompDict["Sq"].toPhysical(9));

			(parser, messages) = parse(Text.Replace("/begin FORMULA \"sqrt(X1)\" /end FORMULA", ""));
			// A FORM conversion without a FORMULA block is itself reported as an error on that
			// conversion.
			Assert.Contains(messages, m => m.Type == MessageType.Error && m.Source == parser.Project.CompDict["Sq"]);
		}
	}
}
