/*
 * Round-trip tests for the MDF writer and reader in both MDF 3 and MDF 4 form. Each test writes
 * measurement files into its own temporary directory, some with channels built from parsed A2L
 * measurements, then reopens them with MDFReader. It checks metadata, conversions and physical
 * values against numbers derived from the written raw bytes. Several MDF 4 tests patch the saved
 * bytes directly, following block links from the header at offset 0x40, to build chained data
 * lists, events, hierarchies and a virtual master. The write helper, payload and expected describe
 * one six-channel record together, so a change to one needs matching changes in the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using bravelia.ASAP2;
using bravelia.Helpers;
using bravelia.MDF;
using bravelia.MDF.V3;
using bravelia.MDF.V4;
using Xunit;

namespace bravelia.Tests
{
    /// <summary>
    /// Implements IDisposable so that xUnit, which creates a new instance for each test, deletes
    /// that test's directory afterwards.
    /// </summary>
    public class MdfTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps tests from sharing files, even though helpers reuse
        /// fixed file names inside it.
        /// </summary>
        private readonly string mDir = Path.Combine(Path.GetTempPath(), "mdft_" + Guid.NewGuid().ToString("N"));

        public MdfTests() => Directory.CreateDirectory(mDir);

        /// <summary>
        /// Recursive delete removes every file the test wrote.
        /// </summary>
        public void Dispose() => Directory.Delete(mDir, true);

        // record: time(8) | UWORD linear | SWORD rational | UBYTE text table | UBYTE text range | SLONG big endian | FLOAT32
        private static byte[] payload(int i)
        {
            // Fourteen bytes per record in BitConverter's machine order, except the SLONG, whose
            // bytes are reversed to match its MSB_FIRST channel; the time is passed separately to
            // addDataEntry. For i = 2: lin 20, rat 8, txt 0, rng 2, big -246912, flt 3.0.
            var d = new List<byte>();
            d.AddRange(BitConverter.GetBytes((ushort)(10 * i)));
            d.AddRange(BitConverter.GetBytes((short)(4 + 2 * i)));
            d.Add((byte)(i % 2));
            d.Add((byte)i);
            d.AddRange(Enumerable.Reverse(BitConverter.GetBytes(-123456 * i)));
            d.AddRange(BitConverter.GetBytes(1.5f * i));
            return d.ToArray();
        }

        /// <summary>
        /// Physical values of payload(i): lin is 1 + 0.5·10i, and rat inverts raw = 2·phys + 4,
        /// giving (4 + 2i − 4)/2 = i; the other four keep their raw values. For i = 2: {11, 2, 0,
        /// 2, -246912, 3}.
        /// </summary>
        private static double[] expected(int i) => new[] { 1 + 5.0 * i, i, i % 2, i, -123456.0 * i, 1.5 * i };

        /// <summary>
        /// Writes n records at times 100, 100.125, 100.25 and so on, checking at each add that the
        /// writer's read-back values equal expected(i). The file name depends only on type and
        /// compress, so equal arguments overwrite the same file.
        /// </summary>
        private string write(MDFType type, bool compress, int n, bool annotate = true)
        {
            var path = Path.Combine(mDir, $"{type}{compress}.mf4");
            using (var w = new MDFWriter("Me", "Org", "Proj", "Subj", "Hello", type, compress))
            {
                int h = w.createChannelGroup("group");
                // The coefficients act as offset 1 and factor 0.5, as expected() shows: raw 20
                // gives 11.
                w.addMeasurement(h, "lin", "km/h", 0, 1000, DATA_TYPE.UWORD, BYTEORDER_TYPE.MSB_LAST, "linear", new[] { 1d, 0.5 });
                // A2L RAT_FUNC: raw = 2·phys + 4
                w.addMeasurement(h, "rat", "V", -100, 100, DATA_TYPE.SWORD, BYTEORDER_TYPE.MSB_LAST, "rational", new[] { 0d, 2, 4, 0, 0, 1 });
                // Raw 0 and 1 map to texts; the reader looks these up by the double key.
                w.addMeasurement(h, "txt", "", 0, 1, DATA_TYPE.UBYTE, BYTEORDER_TYPE.MSB_LAST, new Dictionary<double, string> { { 0, "off" }, { 1, "on" } });
                // Range 0..9 is stored under key 1, with "none" as the default text; the reader
                // keys it by the string "1".
                w.addMeasurement(h, "rng", "", 0, 255, DATA_TYPE.UBYTE, BYTEORDER_TYPE.MSB_LAST,
                    new Dictionary<double, sRange> { { 1, new sRange { Min = 0, Max = 9 } } }, "none");
                // Only this channel is big-endian, which is why payload reverses these four bytes.
                w.addMeasurement(h, "big", "", double.NaN, double.NaN, DATA_TYPE.SLONG, BYTEORDER_TYPE.MSB_FIRST);
                w.addMeasurement(h, "flt", "", double.NaN, double.NaN, DATA_TYPE.FLOAT32_IEEE, BYTEORDER_TYPE.MSB_LAST);
                var readBack = new List<double>();
                for (int i = 0; i < n; i++)
                {
                    // Each call refills readBack with six physical values, one per channel, with
                    // no time value.
                    Assert.True(w.addDataEntry(h, 100 + i * 0.125, payload(i), readBack));
                    Assert.Equal(expected(i), readBack);
                }
                // 100.25 is the time of record 2; the reader reports it relative to the first
                // record, as 0.25.
                if (annotate)
                    w.addAnnotation(100.25, "marker");
                Assert.True(w.save(path));
            }
            return path;
        }

        [Theory]
        [InlineData(MDFType.V3, false)]
        [InlineData(MDFType.V4, false)]
        [InlineData(MDFType.V4, true)]
        public void WriteThenRead(MDFType type, bool compress)
        {
            // Records 0..39 span 39 · 0.125 = 4.875 seconds.
            const int N = 40;
            var progress = new List<int>();
            var path = write(type, compress, N);
            // The handler collects every progress percentage, and the last one must be 100.
            using (var r = MDFReader.open(path, (s, e) => progress.Add(e.Percent)))
            {
                Assert.Equal(type, r.ID.Type);
                Assert.Equal(100, progress.Last());
                // MDF 3 has a project field in the header, while MDF 4 carries it inside the XML
                // comment.
                if (type == MDFType.V3)
                    Assert.Equal("Proj", ((HDBLOCK)r.Header).Project);
                else
                    Assert.Contains(">Proj</e>", ((HDBLOCKV4)r.Header).Comment);

                // Picks the measurement group by its seven channels (master plus six), which
                // separates it from the annotation group; Single fails if more than one group
                // matches.
                var cg = r.Header.DGBlocks.SelectMany(x => x.CGBlocks).Single(x => x.CNBlocks.Count == 7);
                // With compression on, the first data block must be a DZ block.
                if (compress)
                    Assert.IsType<DZBLOCKV4>(((DGBLOCKV4)cg.DGBlock).Blocks[0]);
                Assert.Equal((ulong)N, cg.RecordCount);
                // Index 0 is the master, asserted next, so only the six data channels are keyed by
                // name.
                var ch = cg.CNBlocks.Skip(1).ToDictionary(x => x.Name);
                Assert.Equal(ChannelType.Master, cg.CNBlocks[0].ChannelType);

                Assert.Equal("km/h", ch["lin"].Unit);
                Assert.Equal(ConversionType.ParametricLinear, ch["lin"].CCBlock.ConversionType);
                Assert.Equal("on", ch["txt"].CCBlock.KeyValuePairs[1d]);
                Assert.Equal(ConversionType.TextRange, ch["rng"].CCBlock.ConversionType);
                Assert.Equal(9d, ((sRange)ch["rng"].CCBlock.KeyValuePairs["1"]).Max);
                Assert.Equal("none", ch["rng"].CCBlock.DefaultText);

                var names = new[] { "lin", "rat", "txt", "rng", "big", "flt" };
                // Checks records 0, 13, 26 and 39, so both the first and the last record are
                // covered; for i = 13, lin raw is 130 and its physical value is 66.
                for (int i = 0; i < N; i += 13)
                {
                    Assert.Equal(expected(i), names.Select(x => r.getData(ValueObjectFormat.Physical, ch[x], i)));
                    Assert.Equal(10.0 * i, r.getData(ValueObjectFormat.Raw, ch["lin"], i));
                }

                // time window 1.0 .. 2.0 s: records 8 .. 16
                var samples = r.enumSamples(ch["lin"], ValueObjectFormat.Physical, 1.0, 2.0).ToArray();
                // Record k lies 0.125·k after the first, so 1.0 is record 8 (lin 1 + 5·8 = 41) and
                // 2.0 is record 16; both bounds are included.
                Assert.Equal(new[] { 1.0, 1 + 5.0 * 8 }, new[] { samples[0].X, samples[0].Y });
                Assert.Equal(2.0, samples.Last().X);
                // Length is the last time minus the first: 39 · 0.125 = 4.875.
                Assert.Equal(N * 0.125 - 0.125, r.getLength());

                // f[0] holds the float channel's points, so point 2 is time 0.25 with value 1.5 ·
                // 2 = 3.
                r.getDataF(new[] { ch["flt"] }, out var f);
                Assert.Equal(new DataPointF(0.25f, 3f), f[0][2]);
                // Records 1 and 2 fall inside 0.125..0.25, so raw[1] is record 2, the reversed
                // bytes of -123456 · 2.
                Assert.True(r.getRawData(0.125, 0.25, ch["big"], out var raw, out var lx));
                Assert.Equal(Enumerable.Reverse(BitConverter.GetBytes(-246912)), raw[1].Data); // second to last channel: its own 4 bytes
                Assert.Equal(new DataLimits(0.125, 0.25), lx);

                // unmanaged buffers: the second channel of the group takes the x values of the first
                var chans = new[] { ch["lin"], ch["rat"] };
                // On return max holds the number of points each buffer received; the cases below
                // show it also caps how many are written.
                var max = new uint[] { 5, 5 };
                // Five DataPoint slots per channel, freed in the finally block even when an
                // assertion throws.
                var pts = chans.Select(x => Marshal.AllocHGlobal(5 * DataPoint.Size)).ToArray();
                try
                {
                    // From 0.25 onward the window covers records 2..39, but each buffer stops at
                    // five points: records 2..6, at times 0.25..0.75.
                    Assert.True(r.getData(ValueObjectFormat.Physical, 0.25, double.MaxValue, chans, max, pts, out var limX, out var limY));
                    Assert.Equal(5u, max[1]);
                    var p = MDFReader.getDatafromMemory(pts[1], 4);
                    // Point 4 is record 6: time 0.75, with rat equal to 6.
                    Assert.Equal(new[] { 0.75, 6.0 }, new[] { p.X, p.Y });
                    // Lin over records 2..6 runs from 1 + 5·2 = 11 to 1 + 5·6 = 31.
                    Assert.Equal(new DataLimits(11, 31), limY[0]);
                    Assert.Equal(new DataLimits(0.25, 0.75), limX[1]);
                    // a second channel with room for fewer points takes no more x values than it holds
                    Marshal.Copy(new[] { -1.0 }, 0, IntPtr.Add(pts[1], 2 * DataPoint.Size), 1);
                    // The -1 just written into point 2's X must survive, because with room for two
                    // points channel 1 fills only points 0 and 1.
                    max = new uint[] { 5, 2 };
                    Assert.True(r.getData(ValueObjectFormat.Physical, 0.25, double.MaxValue, chans, max, pts, out limX, out limY));
                    Assert.Equal(-1.0, MDFReader.getDatafromMemory(pts[1], 2).X);
                    // one with room for more reads its own x values past those it takes
                    Marshal.Copy(new[] { -1.0 }, 0, IntPtr.Add(pts[1], 4 * DataPoint.Size), 1);
                    // A -1 now sits in point 4's X; afterwards it reads 0.75 again, so channel 1
                    // filled all five points even though channel 0 stopped at two.
                    max = new uint[] { 2, 5 };
                    Assert.True(r.getData(ValueObjectFormat.Physical, 0.25, double.MaxValue, chans, max, pts, out limX, out limY));
                    p = MDFReader.getDatafromMemory(pts[1], 4);
                    Assert.Equal(new[] { 0.75, 6.0 }, new[] { p.X, p.Y });
                }
                finally
                {
                    foreach (var x in pts)
                        Marshal.FreeHGlobal(x);
                }

                // The single annotation comes back with its time relative to the first record:
                // 100.25 − 100.
                var a = Assert.Single(r.getAnnotations());
                Assert.Equal(("marker", 0.25), (a.Text, a.Timestamp));

                // a channel and a data group read from the file, each written as the last of its chain, link to no next block;
                // the channel keeps its own limits beside a conversion without any
                if (type == MDFType.V4)
                {
                    // Sets limits on the channel read from the file before writing it back.
                    var big = (CNBLOCKV4)ch["big"];
                    (big.Min, big.Max) = (-5, 5);
                    foreach (var b in new[] { (IMDFBlock)big, (IMDFBlock)r.Header.DGBlocks[0] })
                        using (var ms = new MemoryStream())
                        {
                            // Each block is written alone, so every offset checked is relative to
                            // the block's start.
                            b.writeBlock(new BinaryWriter(ms), true);
                            var bytes = ms.ToArray();
                            // Bytes 24..31 are the first link after the 24-byte header.
                            Assert.Equal(0, BitConverter.ToInt64(bytes, 24));
                            // Skips the header and the link list, whose count sits at offset 16,
                            // then 40 bytes into the data section, where the two doubles just set
                            // are expected.
                            var at = 24 + 8 * BitConverter.ToInt32(bytes, 16) + 40;
                            if (b == big)
                                Assert.Equal((-5.0, 5.0), (BitConverter.ToDouble(bytes, at), BitConverter.ToDouble(bytes, at + 8)));
                        }
                }
            }

            // the comment channel made UTF-16 LE, with its text in that encoding
            if (type == MDFType.V4)
            {
                // The HD block starts at 0x40, right after the ID block, and its first link at +24
                // is the first data group.
                var bytes = File.ReadAllBytes(path);
                var dg = BitConverter.ToInt64(bytes, 0x40 + 24); // the annotation group comes first
                // dg + 32 is the group's second link, its first channel group; cg + 32 likewise
                // leads to the first channel, whose first link at +24 is the next channel.
                var cg = BitConverter.ToInt64(bytes, (int)dg + 32);
                var cn = BitConverter.ToInt64(bytes, (int)BitConverter.ToInt64(bytes, (int)cg + 32) + 24); // the comment follows the time channel
                // Offset 2 of the channel's data section, past the header and links, is the data
                // type byte, set here to UTF-16 LE.
                bytes[cn + 24 + 8 * BitConverter.ToInt64(bytes, (int)cn + 16) + 2] = (byte)SignalType.STRING_UTF16_LE;
                // ASCII decoding yields one char per byte, so the string index equals the byte
                // offset; the six bytes of UTF-16 "ma" plus a null overwrite "marker" in place,
                // leaving the file length unchanged.
                Array.Copy(System.Text.Encoding.Unicode.GetBytes("ma\0"), 0, bytes, System.Text.Encoding.ASCII.GetString(bytes).IndexOf("marker"), 6);
                File.WriteAllBytes(path, bytes);
                // Reading yields "ma", the text before the UTF-16 null.
                using (var r = MDFReader.open(path))
                    Assert.Equal("ma", Assert.Single(r.getAnnotations()).Text);
            }
        }

        [Fact]
        public void TextBlocksUseTheMdf4Header()
        {
            // One record and no annotation.
            var bytes = File.ReadAllBytes(write(MDFType.V4, false, 1, false));
            var text = System.Text.Encoding.ASCII.GetString(bytes);
            int i = text.IndexOf("##TX");
            Assert.True(i > 0);
            // The text starts after the 24-byte header, and its terminating zero must be the
            // block's last byte. With 4 characters at i + 24, the zero is at i + 28 and the length
            // is 29.
            int end = Array.IndexOf(bytes, (byte)0, i + 24);
            Assert.Equal(end + 1 - i, BitConverter.ToInt64(bytes, i + 8));
        }

        [Theory]
        [InlineData(MDFType.V3)]
        [InlineData(MDFType.V4)]
        public void ToCSV(MDFType type)
        {
            var path = Path.Combine(mDir, "csv" + type);
            using (var w = new MDFWriter(type: type))
            {
                int h = w.createChannelGroup();
                // Speed raws 0, 10 and 20 convert as 1 + 0.5·raw to 1, 6 and 11.
                w.addMeasurement(h, "Speed", "km/h", 0, 100, DATA_TYPE.UBYTE, BYTEORDER_TYPE.MSB_LAST, null, new[] { 1d, 0.5 });
                w.addMeasurement(h, "Gear", "", 0, 9, DATA_TYPE.UBYTE, BYTEORDER_TYPE.MSB_LAST);
                for (int i = 0; i < 3; i++)
                    w.addDataEntry(h, 5 + i * 0.25, new[] { (byte)(10 * i), (byte)i });
                w.save(path);
            }
            using (var r = MDFReader.open(path))
            {
                var csv = Path.Combine(mDir, "out.csv");
                // With 1 as the second argument, the expected rows show times relative to the
                // first record at one decimal, 0.25 appearing as "0.2".
                Assert.True(r.ToCSV(csv, 1, r.OpenChannels.Where(x => x.Name == "Speed").ToList()));
                Assert.Equal(new[] { "\"VlsdSize\"(),\"Speed\"(km/h)", "0,1", "0.2,6", "0.5,11" }, File.ReadAllLines(csv));
                // Without a channel list, Gear also appears in the header.
                Assert.True(r.ToCSV(csv, 2));
                Assert.Equal("\"VlsdSize\"(),\"Gear\"(),\"Speed\"(km/h)", File.ReadLines(csv).First());
            }
        }

        /// <summary>
        /// Speed is linear (0.5·raw − 10) and Temp a formula (2·X1 + 1). Lvl interpolates 0→0,
        /// 100→50, Sw is a verbal table, and Rng has verbal ranges with default "none". Rat has raw
        /// = 2·phys + 4, and Arr is a three-element SWORD array without conversion.
        /// </summary>
        private const string A2l = @"ASAP2_VERSION 1 71
/begin PROJECT P """"
 /begin MODULE M """"
  /begin MOD_COMMON """" BYTE_ORDER MSB_LAST /end MOD_COMMON
  /begin COMPU_METHOD Lin """" LINEAR ""%6.2"" ""km/h"" COEFFS_LINEAR 0.5 -10 /end COMPU_METHOD
  /begin COMPU_METHOD Form """" FORM ""%6.2"" """" /begin FORMULA ""X1 * 2 + 1"" /end FORMULA /end COMPU_METHOD
  /begin COMPU_METHOD Tab """" TAB_INTP ""%6.1"" """" COMPU_TAB_REF TabT /end COMPU_METHOD
  /begin COMPU_TAB TabT """" TAB_INTP 2 0 0 100 50 /end COMPU_TAB
  /begin COMPU_METHOD Verb """" TAB_VERB ""%4.0"" """" COMPU_TAB_REF VT /end COMPU_METHOD
  /begin COMPU_VTAB VT """" TAB_VERB 2 0 ""off"" 1 ""on"" /end COMPU_VTAB
  /begin COMPU_METHOD VerbR """" TAB_VERB ""%4.0"" """" COMPU_TAB_REF VR /end COMPU_METHOD
  /begin COMPU_VTAB_RANGE VR """" 2 0 9 ""low"" 10 255 ""high"" DEFAULT_VALUE ""none"" /end COMPU_VTAB_RANGE
  /begin MEASUREMENT Speed """" UWORD Lin 1 100 -10 32757.5 ECU_ADDRESS 0x8000 /end MEASUREMENT
  /begin MEASUREMENT Temp """" SBYTE Form 1 100 -300 300 ECU_ADDRESS 0x8002 /end MEASUREMENT
  /begin MEASUREMENT Lvl """" UBYTE Tab 1 100 0 50 ECU_ADDRESS 0x8003 /end MEASUREMENT
  /begin MEASUREMENT Sw """" UBYTE Verb 1 100 0 1 ECU_ADDRESS 0x8004 /end MEASUREMENT
  /begin MEASUREMENT Rng """" UBYTE VerbR 1 100 0 255 ECU_ADDRESS 0x8005 /end MEASUREMENT
  /begin COMPU_METHOD Rat """" RAT_FUNC ""%6.2"" """" COEFFS 0 2 4 0 0 1 /end COMPU_METHOD
  /begin MEASUREMENT Rat """" UBYTE Rat 1 100 -2 125 ECU_ADDRESS 0x8006 /end MEASUREMENT
  /begin MEASUREMENT Arr """" SWORD NO_COMPU_METHOD 1 100 -100 100 ECU_ADDRESS 0x8010 MATRIX_DIM 3 /end MEASUREMENT
 /end MODULE
/end PROJECT
";

        [Theory]
        [InlineData(MDFType.V3)]
        [InlineData(MDFType.V4)]
        public void RecordA2LMeasurements(MDFType type)
        {
            var a2l = Path.Combine(mDir, "m.a2l");
            File.WriteAllText(a2l, A2l);
            var parser = new A2LParser();
            Assert.True(parser.parse(a2l));
            var m = parser.Project.MeasDict;
            var path = Path.Combine(mDir, "a2l.mdf");
            using (var w = new MDFWriter(type: type))
            {
                // The returned handle equals the first argument, as asserted below.
                int h = w.addMeasurements(2, new A2LCONVERSION_REF[] { m["Speed"], m["Temp"], m["Lvl"], m["Sw"], m["Rng"], m["Rat"] });
                int h2 = w.addMeasurements(0, new[] { new DAQMeasurement(m["Arr"], 2) }, 1);
                Assert.Equal((2, 0), (h, h2));
                if (type == MDFType.V4)
                    w.addSourceInformation(h, SourceType.ECU, BusType.CAN, "ECU1");
                for (int i = 0; i < 3; i++)
                {
                    // Seven bytes in measurement order: Speed as a UWORD with low byte 100·i and a
                    // zero high byte, then one byte each for Temp (−i as SBYTE), Lvl, Sw, Rng and
                    // Rat.
                    Assert.True(w.addDataEntry(h, i, new byte[] { (byte)(100 * i), 0, (byte)(sbyte)(-i), (byte)(40 * i), (byte)(i % 2), (byte)(20 * i), (byte)(24 * i) }));
                    // Each Arr record carries a single SWORD, −i.
                    Assert.True(w.addDataEntry(h2, i, BitConverter.GetBytes((short)-i)));
                }
                Assert.True(w.save(path));
            }
            using (var r = MDFReader.open(path))
            {
                var ch = r.OpenChannels.Where(x => x.ChannelType == ChannelType.Data).ToDictionary(x => x.Name);
                // Record 2: Speed 0.5·200 − 10 = 90 and Temp 2·(−2) + 1 = −3. Lvl raw 80
                // interpolates to 40, Sw is 0, Rng keeps raw 40, and Rat is (48 − 4)/2 = 22.
                Assert.Equal(new[] { 90.0, -3, 40, 0, 40, 22 }, new[] { "Speed", "Temp", "Lvl", "Sw", "Rng", "Rat" }.Select(x => r.getData(ValueObjectFormat.Physical, ch[x], 2)));
                // The recorded Arr element reads back under the name "Arr[3]" as raw −2, since it
                // has no conversion.
                Assert.Equal(-2, r.getData(ValueObjectFormat.Physical, ch["Arr[3]"], 2));
                Assert.Equal("on", ch["Sw"].CCBlock.KeyValuePairs[1d]);
                // The range entries are keyed by their text, so "high" holds Min 10.
                Assert.Equal(10d, ((sRange)ch["Rng"].CCBlock.KeyValuePairs["high"]).Min);
                Assert.Equal("none", ch["Rng"].CCBlock.DefaultText);
                // Source information is added only for MDF 4, so only there is it checked.
                if (type == MDFType.V4)
                    Assert.Equal("ECU1", ((CGBLOCKV4)ch["Speed"].CGBlock).AcquisitionSource.Name);
            }
        }

        /// <summary>
        /// Wraps A2L elements in a fixed project and module with MSB_LAST byte order, writes them
        /// to t.a2l (overwritten on each call) and fails the test if parsing fails.
        /// </summary>
        private A2LParser parse(string body)
        {
            var a2l = Path.Combine(mDir, "t.a2l");
            File.WriteAllText(a2l, "ASAP2_VERSION 1 71 /begin PROJECT P \"\" /begin MODULE M \"\" /begin MOD_COMMON \"\" BYTE_ORDER MSB_LAST /end MOD_COMMON\n"
                + body + "\n/end MODULE /end PROJECT");
            var parser = new A2LParser();
            Assert.True(parser.parse(a2l));
            return parser;
        }

        // three measurements sharing bytes through BIT_MASK, each recorded in a slot of its data type
        [Theory]
        [InlineData(MDFType.V3)]
        [InlineData(MDFType.V4)]
        public void MaskedChannelsReadTheirBits(MDFType type)
        {
            var m = parse(@"
  /begin MEASUREMENT Hi """" UBYTE NO_COMPU_METHOD 1 100 0 15 ECU_ADDRESS 0x8000 BIT_MASK 0xF0 /end MEASUREMENT
  /begin MEASUREMENT Lo """" UBYTE NO_COMPU_METHOD 1 100 0 15 ECU_ADDRESS 0x8000 BIT_MASK 0x0F /end MEASUREMENT
  /begin MEASUREMENT Mid """" UWORD NO_COMPU_METHOD 1 100 0 15 ECU_ADDRESS 0x8000 BIT_MASK 0x0F00 /end MEASUREMENT").Project.MeasDict;
            var path = Path.Combine(mDir, "mask.mdf");
            var readBack = new List<double>();
            using (var w = new MDFWriter(type: type))
            {
                // All three share address 0x8000 yet get their own slots of their own types: byte,
                // byte, word, four bytes in all.
                int h = w.addMeasurements(0, new A2LCONVERSION_REF[] { m["Hi"], m["Lo"], m["Mid"] });
                // Mid also goes alone into a second group.
                int h2 = w.addMeasurements(1, new[] { new DAQMeasurement(m["Mid"]) });
                // Hi = (0x5A & 0xF0) >> 4 = 5 and Lo = 0x5A & 0x0F = 10. Mid reads bytes 00 0A in
                // MSB_LAST order as 0x0A00, which masked and shifted by 8 gives 10.
                Assert.True(w.addDataEntry(h, 0, new byte[] { 0x5A, 0x5A, 0x00, 0x0A }, readBack));
                Assert.True(w.addDataEntry(h2, 0, new byte[] { 0x00, 0x0A }));
                Assert.True(w.save(path));
            }
            Assert.Equal(new[] { 5.0, 10, 10 }, readBack);
            using (var r = MDFReader.open(path))
                Assert.Equal(new[] { 5.0, 10, 10, 10 }, r.OpenChannels.Where(x => x.ChannelType == ChannelType.Data).OrderBy(x => x.Name).Select(x => r.getData(ValueObjectFormat.Physical, x, 0)));
        }

        // TAB_NOINTP gives the A2L's own table value between keys; a FORM channel reads back while writing
        [Theory]
        [InlineData(MDFType.V3)]
        [InlineData(MDFType.V4)]
        public void ConversionsFollowTheA2L(MDFType type)
        {
            var m = parse(@"
  /begin COMPU_METHOD Tab """" TAB_NOINTP ""%6.1"" """" COMPU_TAB_REF TabT /end COMPU_METHOD
  /begin COMPU_TAB TabT """" TAB_NOINTP 3 0 0 20 100 50 200 /end COMPU_TAB
  /begin COMPU_METHOD Form """" FORM ""%6.2"" """" /begin FORMULA ""X1 * 2 + 1"" /end FORMULA /end COMPU_METHOD
  /begin MEASUREMENT T """" UBYTE Tab 1 100 0 200 ECU_ADDRESS 0x8000 /end MEASUREMENT
  /begin MEASUREMENT F """" UBYTE Form 1 100 0 600 ECU_ADDRESS 0x8001 /end MEASUREMENT").Project.MeasDict;
            var raws = new byte[] { 20, 30, 35, 40, 60 };
            // Reference values come from the A2L's own method, before any file exists.
            var tab = raws.Select(x => m["T"].RefCompuMethod.toPhysical(x)).ToArray();
            // Keys 0, 20 and 50 map to 0, 100 and 200. Raws 30 and 35 give 100, while 40 and 60
            // give 200, so 35, exactly halfway between 20 and 50, takes the lower key's value.
            Assert.Equal(new[] { 100.0, 100, 100, 200, 200 }, tab);
            var path = Path.Combine(mDir, "conv.mdf");
            using (var w = new MDFWriter(type: type))
            {
                int h = w.addMeasurements(0, new A2LCONVERSION_REF[] { m["T"], m["F"] });
                var readBack = new List<double>();
                for (int i = 0; i < raws.Length; i++)
                {
                    Assert.True(w.addDataEntry(h, i, new[] { raws[i], raws[i] }, readBack));
                    // F follows 2·raw + 1; for example, raw 20 gives 41.
                    Assert.Equal(new[] { tab[i], raws[i] * 2 + 1 }, readBack);
                }
                Assert.Equal((ulong)raws.Length, w[h].RecordCount);
                Assert.True(w.save(path));
            }
            using (var r = MDFReader.open(path))
                Assert.Equal(tab, raws.Select((x, i) => r.getData(ValueObjectFormat.Physical, r.OpenChannels.Single(c => c.Name == "T"), i)));
        }

        // uncompressed records in a chain of two data lists, the second list starting inside a record
        [Fact]
        public void Mdf4DataListChain()
        {
            // Eight records and no annotation, so the header's first data group is the measurement
            // group.
            var path = write(MDFType.V4, false, 8, false);
            var bytes = File.ReadAllBytes(path);
            int dg = (int)BitConverter.ToInt64(bytes, 0x40 + 24);
            // dg + 40 is the group's third link, its data block.
            int dt = (int)BitConverter.ToInt64(bytes, dg + 24 + 16);
            // Takes the body of the DT block: its length at +8 minus the 24-byte header.
            var data = bytes.Skip(dt + 24).Take((int)BitConverter.ToInt64(bytes, dt + 8) - 24).ToArray();
            var file = new MemoryStream();
            // After the copy the stream position is at the end, so each new block is appended
            // after the original file.
            file.Write(bytes, 0, bytes.Length);
            var bw = new BinaryWriter(file);
            // Appends a block made of the 4-character id padded to 8 bytes, the total length, the
            // link count, the links and the body, and returns the block's offset.
            long block(string id, long[] links, byte[] body)
            {
                long pos = file.Position;
                bw.Write(System.Text.Encoding.ASCII.GetBytes(id + "\0\0\0\0"));
                bw.Write(24L + 8 * links.Length + body.Length);
                bw.Write((long)links.Length);
                foreach (var l in links)
                    bw.Write(l);
                bw.Write(body);
                return pos;
            }
            // The records are split into a first block of 100 bytes and a second holding the rest.
            long a = block("##DT", new long[0], data.Take(100).ToArray()), b = block("##DT", new long[0], data.Skip(100).ToArray());
            var list = new byte[16]; // flags, reference count, reserved, one data block, equal length
            // Byte 4 is the low byte of the block count; everything else stays zero.
            list[4] = 1;
            // The inner list, evaluated first, has no next list and points at b; the outer list
            // links to it and to a, so reading follows a and then b.
            long dl1 = block("##DL", new[] { block("##DL", new[] { 0L, b }, list), a }, list);
            bytes = file.ToArray();
            // Points the group's data link at the outer list; the original DT block stays in the
            // file.
            Array.Copy(BitConverter.GetBytes(dl1), 0, bytes, dg + 24 + 16, 8);
            File.WriteAllBytes(path, bytes);
            using (var r = MDFReader.open(path))
            {
                // Skip(1) drops the master, leaving the six data channels.
                var ch = r.OpenChannels.Skip(1).ToDictionary(x => x.Name);
                for (int i = 0; i < 8; i++)
                    Assert.Equal(expected(i), new[] { "lin", "rat", "txt", "rng", "big", "flt" }.Select(x => r.getData(ValueObjectFormat.Physical, ch[x], i)));
            }
        }

        // the MDF4 HD block has a reserved byte after hd_flags; its XML comment, organization included, is an MD block
        [Fact]
        public void Mdf4HeaderLayout()
        {
            var path = Path.Combine(mDir, "hd.mf4");
            // No type is given, and the file is read below as MDF 4.
            using (var w = new MDFWriter("Me", "Org", "Proj"))
            {
                int h = w.createChannelGroup();
                // Two empty records at 0 and 0.5, so only the time channel carries values.
                w.addDataEntry(h, 0, new byte[0]);
                w.addDataEntry(h, 0.5, new byte[0]);
                Assert.True(w.save(path));
            }
            // the ID block alone is 64 bytes; the header follows it
            using (var ms = new MemoryStream())
            {
                var id = new IDBLOCKV4("Me");
                id.writeBlock(new BinaryWriter(ms));
                Assert.Equal(id.BlockSize, ms.Length);
            }
            var bytes = File.ReadAllBytes(path);
            // HD links start at 0x40 + 24: link 5 is the comment, link 4 the first event and link
            // 2 the first hierarchy, all used below.
            var md = (int)BitConverter.ToInt64(bytes, 0x40 + 24 + 5 * 8);
            Assert.Equal("##MD", System.Text.Encoding.ASCII.GetString(bytes, md, 4));
            // The MD length at +8 bounds the decoded text.
            Assert.Contains(">Org</e>", System.Text.Encoding.UTF8.GetString(bytes, md, (int)BitConverter.ToInt64(bytes, md + 8)));

            // start angle and distance as another tool writes them: flags at HD+86, values at HD+88 and HD+96
            bytes[0x40 + 86] = 3;
            // With the flags set to 3 just above, both values are expected back.
            Array.Copy(BitConverter.GetBytes(1.5), 0, bytes, 0x40 + 88, 8);
            Array.Copy(BitConverter.GetBytes(250.0), 0, bytes, 0x40 + 96, 8);
            // the time channel made a virtual master without bits: its values are the record indices
            var cg = BitConverter.ToInt64(bytes, (int)BitConverter.ToInt64(bytes, 0x40 + 24) + 32);
            // The first link at cg + 32 is the group's first channel, the time channel; the next
            // line moves past its header and links to its data section.
            var cn = (int)BitConverter.ToInt64(bytes, (int)cg + 32);
            cn += 24 + 8 * (int)BitConverter.ToInt64(bytes, cn + 16);
            bytes[cn] = (byte)ChannelType.VirtualMaster;
            // Sets to zero the four bytes 8 bytes into the data section, the bit count.
            Array.Copy(BitConverter.GetBytes(0), 0, bytes, cn + 8, 4);
            bytes[cg + 72] = 7; // record id
            // an event named by a TX block, appended and linked from the header
            var ev = new MemoryStream();
            using (var bw = new BinaryWriter(ev))
            {
                bw.Write(System.Text.Encoding.ASCII.GetBytes("##EV\0\0\0\0"));
                foreach (var l in new[] { 96L, 5, 0, 0, 0, bytes.Length + 96, 0, 0, 0, 0, 0 })
                    bw.Write(l);
                bw.Write(System.Text.Encoding.ASCII.GetBytes("##TX\0\0\0\0"));
                // 24 header bytes plus "Start" and its null make 30.
                bw.Write(30L);
                bw.Write(0L);
                bw.Write(System.Text.Encoding.ASCII.GetBytes("Start\0"));
            }
            // HD link 4, the first event, points at the old end of the file, where the EV block is
            // appended next.
            Array.Copy(BitConverter.GetBytes((long)bytes.Length), 0, bytes, 0x40 + 24 + 4 * 8, 8);
            bytes = bytes.Concat(ev.ToArray()).ToArray();
            // a hierarchy of two elements, the first naming no channel: each element keeps its three links
            var dg = BitConverter.ToInt64(bytes, 0x40 + 24);
            // A CH block with ten links: four zero links, then two triples of group, channel group
            // and channel, the first with no channel and the second naming the time channel; then
            // an element count of 2 and a zero word.
            var ch = new MemoryStream();
            using (var bw = new BinaryWriter(ch))
            {
                bw.Write(System.Text.Encoding.ASCII.GetBytes("##CH\0\0\0\0"));
                foreach (var l in new[] { 104L, 10, 0, 0, 0, 0, dg, cg, 0, dg, cg, BitConverter.ToInt64(bytes, (int)cg + 32) })
                    bw.Write(l);
                bw.Write(2);
                bw.Write(0);
            }
            // HD link 2, the first hierarchy, points at the current end, where the CH block is
            // appended.
            Array.Copy(BitConverter.GetBytes((long)bytes.Length), 0, bytes, 0x40 + 24 + 2 * 8, 8);
            bytes = bytes.Concat(ch.ToArray()).ToArray();
            File.WriteAllBytes(path, bytes);
            using (var r = MDFReader.open(path))
            {
                var hd = (HDBLOCKV4)r.Header;
                Assert.Equal((1.5, 250.0), (hd.StartAngle, hd.StartDistance));
                Assert.Contains(">Proj</e>", hd.Comment);
                Assert.Equal("Start", Assert.Single(hd.EVBlocks).Name);
                // Only one dependency is expected, and its channel must be the very instance read
                // as the group's first channel.
                Assert.Same(hd.DGBlocks[0].CGBlocks[0].CNBlocks[0], Assert.Single(Assert.Single(hd.CHBlocks).Dependencies).Channel);
                r.getDataF(r.OpenChannels.ToList(), out var f);
                // As a virtual master the time channel yields X values 0 and 1, the record
                // indices, not the times 0 and 0.5.
                Assert.Equal(new[] { 0f, 1 }, f[0].Select(x => x.X));
                // written back, the group keeps its record id
                using (var ms = new MemoryStream())
                {
                    ((IMDFBlock)hd.DGBlocks[0].CGBlocks[0]).writeBlock(new BinaryWriter(ms));
                    // The record id set earlier at offset 72 must come back unchanged.
                    Assert.Equal(7, BitConverter.ToInt64(ms.ToArray(), 72));
                }
            }
        }

        [Fact]
        public void OpenReturnsNullForOtherFiles()
        {
            var path = Path.Combine(mDir, "x.mf4");
            File.WriteAllText(path, "no measurement data");
            // A file without MDF identification must yield null, and any exception fails the test.
            Assert.Null(MDFReader.open(path));
        }
    }
}
