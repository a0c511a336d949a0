/*
 * Writes calibration values from an in-memory image into a CDF file and reads them back against a
 * small A2L description. Each test parses the A2L text through a temporary file, fills the image
 * with known raw bytes, saves it with CDFFile.save and reopens the file with
 * DataConservation.open. The first test compares every reopened value with one decoded straight
 * from the image. The second parses an altered A2L that no longer fits the saved file and checks
 * which values are skipped. Each test instance gets its own temporary directory, created in the
 * constructor and deleted with its files in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using Xunit;

namespace bravelia.Tests
{
    public class CdfTests : IDisposable
    {
        /// <summary>
        /// A new directory name per instance; xUnit builds one instance per test, so tests never
        /// share files.
        /// </summary>
        private readonly string mDir = Path.Combine(Path.GetTempPath(), "cdf_" + Guid.NewGuid().ToString("N"));

        public CdfTests() => Directory.CreateDirectory(mDir);

        public void Dispose() => Directory.Delete(mDir, true);

        /// <summary>A memory image of one data segment at 0x1000.</summary>
        private sealed class Image : IDataFile
        {
            /// <summary>
            /// The image's only segment: 0x100 bytes from 0x1000. It covers every characteristic
            /// address in the A2L except Out at 0x3000.
            /// </summary>
            public readonly MemorySegment Seg = new(0x1000, 0x100, MEMORYPRG_TYPE.DATA);
            public bool IsDirty { get; set; }
            public string SourceFilename => "t.hex";
            /// <summary>
            /// Returns the segment only when all len bytes from address lie in it, and null
            /// otherwise; Out falls in the null case.
            /// </summary>
            public MemorySegment findMemSeg(uint address, int len = 1) => Seg.isMemoryIn(address, len) ? Seg : null;
        }

        /// <summary>
        /// MAXPTS is a placeholder that each test replaces with Crv's maximum axis point count, so
        /// one text serves both the saving A2L and a stricter one.
        /// </summary>
        private const string A2L = @"/begin PROJECT P """"
 /begin MODULE M """"
  /begin MOD_PAR """" EPK ""E1"" /begin MEMORY_SEGMENT Cal """" DATA FLASH INTERN 0x1000 0x100 -1 -1 -1 -1 -1 /end MEMORY_SEGMENT /end MOD_PAR
  /begin MOD_COMMON """" BYTE_ORDER MSB_FIRST /end MOD_COMMON
  /begin COMPU_METHOD CM_LIN """" LINEAR ""%6.2"" ""V"" COEFFS_LINEAR 0.5 1 /end COMPU_METHOD
  /begin COMPU_METHOD CM_VT """" TAB_VERB ""%3.0"" """" COMPU_TAB_REF VT /end COMPU_METHOD
  /begin COMPU_VTAB VT """" TAB_VERB 2 0 ""off"" 1 ""on"" /end COMPU_VTAB
  /begin RECORD_LAYOUT RL_W FNC_VALUES 1 UWORD ROW_DIR DIRECT /end RECORD_LAYOUT
  /begin RECORD_LAYOUT RL_B FNC_VALUES 1 UBYTE ROW_DIR DIRECT /end RECORD_LAYOUT
  /begin RECORD_LAYOUT RL_CRV NO_AXIS_PTS_X 1 UBYTE AXIS_PTS_X 2 UBYTE INDEX_INCR DIRECT FNC_VALUES 3 UBYTE COLUMN_DIR DIRECT /end RECORD_LAYOUT
  /begin RECORD_LAYOUT RL_MAP AXIS_PTS_X 1 UBYTE INDEX_INCR DIRECT FNC_VALUES 2 UBYTE COLUMN_DIR DIRECT /end RECORD_LAYOUT
  /begin RECORD_LAYOUT RL_AX NO_AXIS_PTS_X 1 UBYTE AXIS_PTS_X 2 UBYTE INDEX_INCR DIRECT /end RECORD_LAYOUT
  /begin CHARACTERISTIC Val ""gain"" VALUE 0x1000 RL_W 0 CM_LIN 0 100 /end CHARACTERISTIC
  /begin CHARACTERISTIC Sw """" VALUE 0x1002 RL_B 0 CM_VT 0 1 /end CHARACTERISTIC
  /begin CHARACTERISTIC Blk """" VAL_BLK 0x1004 RL_B 0 NO_COMPU_METHOD 0 255 NUMBER 3 /end CHARACTERISTIC
  /begin CHARACTERISTIC Txt """" ASCII 0x1008 RL_B 0 NO_COMPU_METHOD 0 255 NUMBER 6 /end CHARACTERISTIC
  /begin CHARACTERISTIC Out """" VALUE 0x3000 RL_B 0 NO_COMPU_METHOD 0 255 /end CHARACTERISTIC
  /begin CHARACTERISTIC Crv """" CURVE 0x1010 RL_CRV 0 NO_COMPU_METHOD 0 255
   /begin AXIS_DESCR STD_AXIS NO_INPUT_QUANTITY CM_LIN MAXPTS 0 255 /end AXIS_DESCR /end CHARACTERISTIC
  /begin CHARACTERISTIC Map """" MAP 0x1020 RL_MAP 0 NO_COMPU_METHOD 0 255
   /begin AXIS_DESCR STD_AXIS NO_INPUT_QUANTITY NO_COMPU_METHOD 2 0 255 /end AXIS_DESCR
   /begin AXIS_DESCR COM_AXIS NO_INPUT_QUANTITY NO_COMPU_METHOD 3 0 255 AXIS_PTS_REF AxY /end AXIS_DESCR /end CHARACTERISTIC
  /begin AXIS_PTS AxY """" 0x1040 NO_INPUT_QUANTITY RL_AX 0 NO_COMPU_METHOD 3 0 255 /end AXIS_PTS
  /begin CHARACTERISTIC Cub """" CUBOID 0x1050 RL_B 0 NO_COMPU_METHOD 0 255
   /begin AXIS_DESCR FIX_AXIS NO_INPUT_QUANTITY NO_COMPU_METHOD 2 0 1 FIX_AXIS_PAR_DIST 0 1 2 /end AXIS_DESCR
   /begin AXIS_DESCR FIX_AXIS NO_INPUT_QUANTITY NO_COMPU_METHOD 2 0 1 FIX_AXIS_PAR_DIST 0 1 2 /end AXIS_DESCR
   /begin AXIS_DESCR FIX_AXIS NO_INPUT_QUANTITY NO_COMPU_METHOD 2 0 1 FIX_AXIS_PAR_DIST 0 1 2 /end AXIS_DESCR /end CHARACTERISTIC
  /begin FUNCTION F """" /begin DEF_CHARACTERISTIC Val /end DEF_CHARACTERISTIC /end FUNCTION
 /end MODULE
/end PROJECT
";

        private A2LMODULE parse(string text)
        {
            // Each call writes a new, uniquely named file, so one test can parse two A2L texts.
            string fn = Path.Combine(mDir, Guid.NewGuid().ToString("N") + ".a2l");
            File.WriteAllText(fn, text);
            var parser = new A2LParser();
            Assert.True(parser.parse(fn));
            return parser.Project.getNode<A2LMODULE>();
        }

        /// <summary>Saves the values of a memory image and returns the CDF file.</summary>
        private string save(A2LMODULE module, Image image)
        {
            // Addresses are absolute, and subtracting the segment base 0x1000 turns them into
            // offsets: set(0x1002, 1) writes offset 2. Val's raw 10 goes through CM_LIN's
            // coefficients 0.5 and 1 as 0.5 * 10 + 1 = 6.
            void set(int addr, params byte[] b) => image.Seg.setDataBytes(addr - 0x1000, b);
            set(0x1000, 0, 10);                                // Val raw 10 (MSB_FIRST) -> 6 V
            set(0x1002, 1);                                    // Sw "on"
            set(0x1004, 1, 2, 3);                              // Blk
            set(0x1008, (byte)'H', (byte)'i', 0, 0, 0, 0);     // Txt
            set(0x1010, 3, 10, 20, 30, 0, 1, 2, 3);            // Crv: 3 of 4 points
            set(0x1020, 1, 2, 10, 20, 11, 21, 12, 22);         // Map: X points, values X fastest
            set(0x1040, 3, 5, 6, 7);                           // AxY (Map's Y axis)
            set(0x1050, 1, 2, 3, 4, 5, 6, 7, 8);               // Cub
            string path = Path.Combine(mDir, "v.cdfx");
            // The count returned by save must be 9 for this A2L and image, so the test stops here
            // rather than reading a partial file.
            Assert.Equal(9, CDFFile.save("t.a2l", image, module, path, "test", true));
            return path;
        }

        [Fact]
        public void SavedValuesOpenToTheSameValues()
        {
            // With MAXPTS 4, Crv's eight bytes are the count 3, four axis slots 10, 20, 30, 0 and
            // then the values 1, 2, 3.
            var module = parse(A2L.Replace("MAXPTS", "4"));
            var image = new Image();
            string path = save(module, image);
            string xml = File.ReadAllText(path);
            // The raw XML is checked first: the document type, Sw written as its verbal value "on"
            // instead of 1, and function F listing Val as a feature reference.
            Assert.Contains("<!DOCTYPE MSRSW PUBLIC", xml);
            Assert.Contains("<VT>on</VT>", xml);
            Assert.Contains("<SW-FEATURE-REF>F</SW-FEATURE-REF>", xml);

            var file = DataConservation.open(path, module);
            Assert.Empty(file.SkippedValues);
            // Out lies in no segment: it is left out of the file
            var values = file.Values.ToDictionary(x => x.Characteristic.Name);
            // The keys are sorted, so the check does not depend on the order in which the file
            // lists its values.
            Assert.Equal(new[] { "Blk", "Crv", "Cub", "Map", "Sw", "Txt", "Val" }, values.Keys.OrderBy(x => x));
            foreach (var value in file.Values)
            {
                // The reference is decoded straight from the image, so any change in how the file
                // writes or reads a value shows up as a mismatch.
                var expected = CharacteristicValue.createValue(image, value.Characteristic);
                Assert.Equal(expected.Value, value.Value);
                Assert.Equal(expected.AxisValue, value.AxisValue);
            }

            Assert.Equal(6.0, values["Val"].Value);
            Assert.Equal(1.0, values["Sw"].Value);
            Assert.Equal("Hi", values["Txt"].Value);
            // Crv's raw axis 10, 20, 30 passes through CM_LIN: 0.5 * 10 + 1 = 6, then 11 and 16.
            Assert.Equal(new[] { 6.0, 11, 16 }, values["Crv"].AxisValue[0]);
            Assert.Equal(new[] { 1.0, 2, 3 }, values["Crv"].Value);
            // Map is indexed [x, y]. For each y, the bytes 10, 20, 11, 21, 12, 22 fill x = 0 and
            // then x = 1, giving rows 10, 11, 12 and 20, 21, 22.
            Assert.Equal(new double[,] { { 10, 11, 12 }, { 20, 21, 22 } }, values["Map"].Value);
            // Map's Y axis comes from the shared axis AxY at 0x1040, whose count byte 3 is
            // followed by 5, 6, 7.
            Assert.Equal(new[] { 5.0, 6, 7 }, values["Map"].AxisValue[1]);
            var cub = (double[,,])values["Cub"].Value;
            Assert.Equal(8.0, cub[1, 1, 1]);
            Assert.Equal(2.0, cub[0, 1, 0]); // ROW_DIR: Y fastest
            // Each FIX_AXIS_PAR_DIST 0 1 2 yields two points starting at 0 with step 1, so every
            // Cub axis is 0, 1.
            Assert.Equal(new[] { 0.0, 1 }, values["Cub"].AxisValue[2]);
        }

        [Fact]
        public void UnknownAndMismatchingValuesAreSkipped()
        {
            string path = save(parse(A2L.Replace("MAXPTS", "4")), new Image());
            // another A2L: Val renamed, Crv takes at most 2 points
            var other = parse(A2L.Replace("MAXPTS", "2").Replace("Val \"gain\"", "Val2 \"gain\"").Replace("DEF_CHARACTERISTIC Val ", "DEF_CHARACTERISTIC Val2 "));
            var file = DataConservation.open(path, other);
            // Each skipped value prints as its name and reason. Crv was saved with 3 points, but
            // this A2L now allows at most 2.
            Assert.Equal(new[] { "Crv: XAxisInvalid", "Val: NotFound" }, file.SkippedValues.Select(x => x.ToString()).OrderBy(x => x));
            // Of the 7 saved values, 5 remain once Val and Crv are skipped.
            Assert.Equal(5, file.Values.Count);
        }
    }
}
