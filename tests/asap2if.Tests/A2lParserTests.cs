/*
 * Tests for A2LParser that write A2L text into a temporary directory, parse it from disk, and
 * check the resulting model, its reference wiring and the parser messages. The parse helper is the
 * only route into the parser. It subscribes to ParserMessage before parsing, so every warning and
 * error comes back together with the result. One test covers a full file with an /include, comment
 * and quoting traps, and XCP IF_DATA. Two others check that a missing /end or a malformed number
 * fails the parse and reports a line number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using bravelia.ASAP2;
using bravelia.ASAP2.XCP;
using bravelia.Helpers;
using Xunit;

namespace bravelia.Tests
{
    public class A2lParserTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own directory. The
        /// constructor creates it and Dispose deletes it with its contents.
        /// </summary>
        private readonly string mDir = Path.Combine(Path.GetTempPath(), "a2lp_" + Guid.NewGuid().ToString("N"));

        public A2lParserTests() => Directory.CreateDirectory(mDir);

        public void Dispose() => Directory.Delete(mDir, true);

        /// <summary>
        /// The file goes into mDir, the same directory where ParsesA2LFileIntoModel writes inc.a2l
        /// for Sample's /include.
        /// </summary>
        private (A2LParser parser, bool ok, List<ParserEventArgs> msgs) parse(string text, string name = "t.a2l")
        {
            string fn = Path.Combine(mDir, name);
            File.WriteAllText(fn, text);
            var parser = new A2LParser();
            var msgs = new List<ParserEventArgs>();
            parser.ParserMessage += (s, e) => msgs.Add(e);
            bool ok = parser.parse(fn);
            return (parser, ok, msgs);
        }

        /// <summary>
        /// Sample places end keywords where they must not count: inside a block comment and inside
        /// a // comment in the A2ML block. It also puts escaped quotes in the project description.
        /// Reading any of these as tokens would close PROJECT or MODULE early.
        /// </summary>
        private const string Sample = @"ASAP2_VERSION 1 71 /* comment /end PROJECT */
/begin PROJECT P ""project \""one\""""
  /begin HEADER ""hdr"" VERSION ""V1"" PROJECT_NO P1 /end HEADER
  /begin MODULE M ""module""
    /begin A2ML
      block ""IF_DATA"" taggedunion if_data { ""XCP"" struct { uint; }; };  // /end MODULE
    /end A2ML
    /begin MOD_PAR ""modpar""
      EPK ""E1"" ADDR_EPK 0x1000 MEMORY_LAYOUT PRG_DATA 0x1000 0x400 -1 -1 -1 -1 -1
      /begin MEMORY_SEGMENT Cal """" DATA FLASH INTERN 0x1000 0x100 -1 -1 -1 -1 -1 /end MEMORY_SEGMENT
      /begin MEMORY_SEGMENT Code """" CODE FLASH INTERN 0x8000 0x100 -1 -1 -1 -1 -1 /end MEMORY_SEGMENT
      SYSTEM_CONSTANT ""K"" ""3""
    /end MOD_PAR
    /begin MOD_COMMON """" BYTE_ORDER MSB_FIRST ALIGNMENT_BYTE 1 /end MOD_COMMON
    /begin COMPU_METHOD CM_LIN """" LINEAR ""%6.2"" ""V"" COEFFS_LINEAR 0.5 1 /end COMPU_METHOD
    /begin COMPU_METHOD CM_VT """" TAB_VERB ""%3.0"" """" COMPU_TAB_REF VT /end COMPU_METHOD
    /begin COMPU_VTAB VT """" TAB_VERB 2 0 ""off"" 1 ""on"" DEFAULT_VALUE ""?"" /end COMPU_VTAB
    /begin COMPU_METHOD CM_TAB """" TAB_INTP ""%6.1"" """" COMPU_TAB_REF TAB /end COMPU_METHOD
    /begin COMPU_TAB TAB """" TAB_INTP 2 0 0 100 50 /end COMPU_TAB
    /begin COMPU_METHOD CM_FORM """" FORM ""%6.1"" """" /begin FORMULA ""X1*2+$(K)"" /end FORMULA /end COMPU_METHOD
    /begin RECORD_LAYOUT RL_U8 FNC_VALUES 1 UBYTE ROW_DIR DIRECT /end RECORD_LAYOUT
    /begin RECORD_LAYOUT RL_AX AXIS_PTS_X 1 UBYTE INDEX_INCR DIRECT /end RECORD_LAYOUT
    /begin MEASUREMENT Speed """" UBYTE CM_LIN 0 0 0 127.5 ECU_ADDRESS 0x2000 /end MEASUREMENT
    /begin MEASUREMENT State """" UBYTE CM_VT 0 0 0 1 ECU_ADDRESS 0x2001 /end MEASUREMENT
    /include ""inc.a2l""
    /begin CHARACTERISTIC Gain ""g"" VALUE 0x1000 RL_U8 0 CM_FORM 0 600 /end CHARACTERISTIC
    /begin AXIS_PTS AX """" 0x1010 Speed RL_AX 0 CM_LIN 4 0 127.5 /end AXIS_PTS
    /begin CHARACTERISTIC Curve """" CURVE 0x1020 RL_U8 0 CM_TAB 0 50
      /begin AXIS_DESCR COM_AXIS Speed CM_LIN 4 0 127.5 AXIS_PTS_REF AX /end AXIS_DESCR
      FORMAT ""%5.1""
    /end CHARACTERISTIC
    /begin FUNCTION F """" /begin DEF_CHARACTERISTIC Gain Curve /end DEF_CHARACTERISTIC /begin OUT_MEASUREMENT Speed /end OUT_MEASUREMENT /end FUNCTION
    /begin GROUP G """" ROOT /begin REF_CHARACTERISTIC Gain /end REF_CHARACTERISTIC /end GROUP
    /begin IF_DATA XCP
      /begin XCP_ON_CAN 0x0100 CAN_ID_MASTER 0x7E0 CAN_ID_SLAVE 0x7E8 BAUDRATE 500000 /end XCP_ON_CAN
    /end IF_DATA
  /end MODULE
/end PROJECT
";

        [Fact]
        public void ParsesA2LFileIntoModel()
        {
            File.WriteAllText(Path.Combine(mDir, "inc.a2l"), "\n/begin MEASUREMENT Incl \"\" UWORD NO_COMPU_METHOD 0 0 0 65535 ECU_ADDRESS 0x2002 /end MEASUREMENT\n");
            var (parser, ok, msgs) = parse(Sample);
            Assert.True(ok, string.Join("\n", msgs.Select(m => m.Message)));
            // Besides ok, only Info messages are accepted, so any warning about the sample fails
            // the test.
            Assert.DoesNotContain(msgs, m => m.Type != MessageType.Info);

            A2LPROJECT prj = parser.Project;
            Assert.Equal("P", prj.Name);
            Assert.Equal("project \"one\"", prj.Description);
            Assert.Equal("V1", prj.getNode<A2LHEADER>().Version);
            A2LMODULE mod = prj.getNode<A2LMODULE>();
            Assert.Equal("module", mod.Description);
            Assert.Equal(4, mod.StartLine);
            Assert.Equal(37, mod.EndLine);
            Assert.NotNull(mod.getNode<A2LA2ML>());

            // MOD_PAR, MOD_COMMON wired by setRefs
            Assert.Equal("3", mod.RefModPar.SystemConstants["K"]);
            Assert.Equal(2, mod.RefModPar.getNodeList<A2LMEMORY_SEGMENT>().Count);
            // a MEMORY_LAYOUT line, outside the standard, is read in lenient parsing
            var layout = Assert.Single(mod.RefModPar.getNodeList<A2LMEMORY_LAYOUT>());
            Assert.Equal((A2LType.MEMORY_LAYOUT, 0x1000u, 0x400u), (layout.Type, layout.Address, layout.Size));
            Assert.Equal(BYTEORDER_TYPE.MSB_FIRST, mod.RefModCommon.BYTE_ORDER);

            // dictionaries; the included measurement keeps its own line
            Assert.Equal(new[] { "Incl", "Speed", "State" }, prj.MeasDict.Keys.OrderBy(k => k));
            Assert.Equal(2, prj.MeasDict["Incl"].StartLine);
            // AXIS_PTS AX shares this dictionary with the two CHARACTERISTIC blocks.
            Assert.Equal(new[] { "AX", "Curve", "Gain" }, prj.CharDict.Keys.OrderBy(k => k));
            // The four are CM_LIN, CM_VT, CM_TAB and CM_FORM; COMPU_VTAB and COMPU_TAB do not
            // count here.
            Assert.Equal(4, prj.CompDict.Count);
            Assert.Equal(2, prj.RecLayDict.Count);
            // DefFunctionDict maps Gain to F because F lists Gain under DEF_CHARACTERISTIC.
            Assert.Same(prj.FuncDict["F"], prj.DefFunctionDict[prj.CharDict["Gain"]]);
            Assert.True(prj.GroupDict.ContainsKey("G"));

            // nodes read their own tokens (keywords after a nested block too), references resolve
            var curve = (A2LCHARACTERISTIC)prj.CharDict["Curve"];
            Assert.Equal(0x1020u, curve.Address);
            // FORMAT comes after the nested AXIS_DESCR block and must still reach the
            // characteristic.
            Assert.Equal("%5.1", curve.Format);
            A2LAXIS_DESCR axis = curve.getNode<A2LAXIS_DESCR>();
            Assert.Same(prj.CharDict["AX"], axis.RefAxisPtsRef);
            Assert.Same(prj.MeasDict["Speed"], axis.RefMeasurement);
            // CM_VT refers to VT, whose pair 1 "on" gives the text for raw value 1.
            Assert.Equal("on", prj.MeasDict["State"].RefCompuMethod.toStringValue(1));
            // TAB_INTP with pairs (0,0) and (100,50): raw 50 lies halfway, so the result is 25.
            Assert.Equal(25.0, curve.RefCompuMethod.toPhysical(50));

            // FORM compiled after load (system constant included)
            Assert.Equal(13.0, prj.CharDict["Gain"].RefCompuMethod.toPhysical(5));

            // IF_DATA: its name selects the XCP nodes
            var ifData = mod.getNode<A2LIF_DATA>();
            Assert.Equal("XCP", ifData.Name);
            // Only the XCP_ON_CAN block counts as an interface; its CAN_ID_MASTER 0x7E0 becomes
            // CANIDCmd.
            var can = Assert.IsType<A2LXCP_ON_CAN>(Assert.Single(mod.getXCPInterfaces()));
            Assert.Equal(0x7E0u, can.CANIDCmd);
            Assert.Equal(500000u, can.Baudrate);
        }

        [Fact]
        public void MissingEndIsReportedWithLine()
        {
            // MEASUREMENT A has no /end. The parse fails with exactly one error, whose message
            // must contain 13, yet A still reaches MeasDict.
            var (parser, ok, msgs) = parse("/begin PROJECT P \"\"\n/begin MODULE M \"\"\n\n\n\n\n\n\n\n\n\n\n/begin MEASUREMENT A \"\" UBYTE NO_COMPU_METHOD 0 0 0 255\n/begin MEASUREMENT B \"\" UBYTE NO_COMPU_METHOD 0 0 0 255 /end MEASUREMENT\n/end MODULE\n/end PROJECT\n");
            Assert.False(ok);
            var err = Assert.Single(msgs, m => m.Type == MessageType.Error);
            Assert.Contains("13", err.Message);
            Assert.True(parser.Project.MeasDict.ContainsKey("A"));
        }

        [Fact]
        public void BadNumberIsReportedWithLine()
        {
            // 0x1G is not a valid hex number, and the single error message must contain 15.
            var (parser, ok, msgs) = parse("/begin PROJECT P \"\"\n/begin MODULE M \"\"\n\n\n\n\n\n\n\n\n\n\n\n\n/begin MEASUREMENT A \"\" UBYTE NO_COMPU_METHOD 0 0 0 255\n ECU_ADDRESS 0x1G /end MEASUREMENT\n/end MODULE\n/end PROJECT\n");
            Assert.False(ok);
            var err = Assert.Single(msgs, m => m.Type == MessageType.Error);
            Assert.Contains("15", err.Message);
            // Unlike a missing /end, a bad number keeps the measurement out of MeasDict.
            Assert.Empty(parser.Project.MeasDict);
        }
    }
}
