/*
 * Builds ODX 2.2 documents as inline XML strings from small helper functions and checks the ODX
 * library against them. Main is a diagnostic layer container whose protocol refers by DOCREF to
 * the comparam subset in Subset, and Rules is a second container that exercises value decoding.
 * Each test opens documents from memory streams, or from files in a temp folder of its own. It
 * then queries services, DTCs, negative response codes, variants and the physical protocol,
 * decodes response bytes, saves and reopens, or renders HTML. The document strings are static and
 * built once, and tests derive variants of them with string Replace.
 */
using bravelia.ASAP2.Properties;
using bravelia.Comm.CAN;
using bravelia.Diagnose.ODX;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace bravelia.Tests
{
    public class OdxTests : IDisposable
    {
        #region ODX 2.2 test documents
        /// <summary>
        /// Opening tag shared by every document; it declares the xsi prefix that the xsi:type
        /// attributes written by the helpers need, and each document string closes it with its own
        /// "&lt;/ODX&gt;".
        /// </summary>
        const string Root = "<ODX MODEL-VERSION='2.2.0' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>";
        /// <summary>
        /// Each pair is split at '=': the name becomes a COMPARAM in Subset and, with its value, a
        /// COMPARAM-REF in Main. The Lookups test reads 1792 and 1800 back as 0x700 and 0x708,
        /// CP_P2Max 150000 as P2Client 150, and AA as filler byte 0xAA; the array length is also
        /// the error count expected when the subset is missing.
        /// </summary>
        static readonly string[] CPs = { "CP_CanPhysReqId=1792", "CP_CanRespUSDTId=1800", "CP_Baudrate=500000", "CP_CANFillerByte=AA", "CP_P2Max=150000" };

        /// <summary>
        /// The byte order attribute is written only for low-high types, so every other coded type
        /// falls back to the default high-low order; Std(16, highLow: false) gives the LH16 type.
        /// </summary>
        static string Std(int bits, string type = "A_UINT32", bool highLow = true) =>
            $"<DIAG-CODED-TYPE xsi:type='STANDARD-LENGTH-TYPE' BASE-DATA-TYPE='{type}'{(highLow ? "" : " IS-HIGHLOW-BYTE-ORDER='false'")}><BIT-LENGTH>{bits}</BIT-LENGTH></DIAG-CODED-TYPE>";
        /// <summary>
        /// ID and short name are the same string, which is what Val and DTC lookups refer to;
        /// scales go inside COMPU-METHOD right after CATEGORY, and the physical type is A_UINT32
        /// whatever the coded type is.
        /// </summary>
        static string Dop(string id, string coded, string cat = "IDENTICAL", string scales = "") =>
            $"<DATA-OBJECT-PROP ID='{id}'><SHORT-NAME>{id}</SHORT-NAME><COMPU-METHOD><CATEGORY>{cat}</CATEGORY>{scales}</COMPU-METHOD>{coded}<PHYSICAL-TYPE BASE-DATA-TYPE='A_UINT32'/></DATA-OBJECT-PROP>";
        /// <summary>
        /// Coded constant named "C" plus its byte position, with the value written in decimal;
        /// Cc(1, 0xF190, 16) becomes a 16-bit constant 61840 at byte 1, and these constants are
        /// what the library derives SID and subfunction or identifier from.
        /// </summary>
        static string Cc(int pos, long value, int bits = 8) =>
            $"<PARAM xsi:type='CODED-CONST'><SHORT-NAME>C{pos}</SHORT-NAME><BYTE-POSITION>{pos}</BYTE-POSITION><CODED-VALUE>{value}</CODED-VALUE>{Std(bits)}</PARAM>";
        /// <summary>
        /// A VALUE parameter whose DOP-REF may name a data object prop or, as "ST" in Rules does, a
        /// structure; bit position counts from the least significant bit and defaults to 0.
        /// </summary>
        static string Val(string name, int pos, string dop, int bit = 0) =>
            $"<PARAM xsi:type='VALUE'><SHORT-NAME>{name}</SHORT-NAME><BYTE-POSITION>{pos}</BYTE-POSITION><BIT-POSITION>{bit}</BIT-POSITION><DOP-REF ID-REF='{dop}'/></PARAM>";
        /// <summary>
        /// One template for REQUEST, POS-RESPONSE, NEG-RESPONSE and STRUCTURE, whose element name
        /// is passed as tag.
        /// </summary>
        static string Pc(string tag, string id, string ps) => $"<{tag} ID='{id}'><SHORT-NAME>{id}</SHORT-NAME><PARAMS>{ps}</PARAMS></{tag}>";
        /// <summary>
        /// Every service gets functional class FC1 and negative response NR; a positive response
        /// ref is written only when pr is given, so in Main only ReadIdent has one.
        /// </summary>
        static string Svc(string name, string rq, string pr = null) =>
            $"<DIAG-SERVICE ID='DS_{name}'><SHORT-NAME>{name}</SHORT-NAME><FUNCT-CLASS-REFS><FUNCT-CLASS-REF ID-REF='FC1'/></FUNCT-CLASS-REFS><REQUEST-REF ID-REF='{rq}'/>" +
            (pr == null ? "" : $"<POS-RESPONSE-REFS><POS-RESPONSE-REF ID-REF='{pr}'/></POS-RESPONSE-REFS>") +
            "<NEG-RESPONSE-REFS><NEG-RESPONSE-REF ID-REF='NR'/></NEG-RESPONSE-REFS></DIAG-SERVICE>";
        /// <summary>
        /// A negative upper limit means "same as key", so the scale matches one value; Scale(2,
        /// "Running", 200) covers 2..200, which is why raw 5 decodes as "Running".
        /// </summary>
        static string Scale(int key, string text, int upper = -1) =>
            $"<COMPU-SCALE><LOWER-LIMIT>{key}</LOWER-LIMIT><UPPER-LIMIT>{(upper < 0 ? key : upper)}</UPPER-LIMIT><COMPU-CONST><VT>{text}</VT></COMPU-CONST></COMPU-SCALE>";
        /// <summary>
        /// A single rational scale; the caller gives numerator and optional denominator, e.g.
        /// numerator -40, 0.5 turns raw 180 into -40 + 0.5 * 180 = 50.
        /// </summary>
        static string Lin(string coeffs) =>
            $"<COMPU-INTERNAL-TO-PHYS><COMPU-SCALES><COMPU-SCALE><COMPU-RATIONAL-COEFFS>{coeffs}</COMPU-RATIONAL-COEFFS></COMPU-SCALE></COMPU-SCALES></COMPU-INTERNAL-TO-PHYS>";

        // second document: the comparam subset the protocol refers to by DOCREF
        static readonly string Subset = Root + "<COMPARAM-SUBSET ID='ISO_15765_2'><SHORT-NAME>ISO_15765_2</SHORT-NAME><COMPARAMS>" +
            string.Concat(CPs.Select(c => c.Split('=')[0]).Select(c => $"<COMPARAM ID='ISO_15765_2.{c}'><SHORT-NAME>{c}</SHORT-NAME><DATA-OBJECT-PROP-REF ID-REF='DOP_CP'/></COMPARAM>")) +
            "</COMPARAMS><DATA-OBJECT-PROPS>" + Dop("DOP_CP", Std(32)) + "</DATA-OBJECT-PROPS></COMPARAM-SUBSET></ODX>";

        /// <summary>
        /// One revision by TM1, a protocol whose five COMPARAM-REFs reach into Subset, base variant
        /// ECU with one DTC, six DOPs, four services and their messages, and ECU variant ECU_A that
        /// inherits all but SendKey. ReadIdent's response places its values from byte position 3
        /// on, in the order the IdentifierRecord test decodes them.
        /// </summary>
        static readonly string Main = Root + "<DIAG-LAYER-CONTAINER ID='_1'><SHORT-NAME>DLC</SHORT-NAME>" +
            "<ADMIN-DATA><LANGUAGE>en</LANGUAGE><DOC-REVISIONS><DOC-REVISION><TEAM-MEMBER-REF ID-REF='TM1'/><REVISION-LABEL>1.0</REVISION-LABEL><STATE>RELEASE</STATE>" +
            "<DATE>2024-01-02T00:00:00</DATE><MODIFICATIONS><MODIFICATION><CHANGE>created</CHANGE><REASON>new</REASON></MODIFICATION></MODIFICATIONS></DOC-REVISION></DOC-REVISIONS></ADMIN-DATA>" +
            "<COMPANY-DATAS><COMPANY-DATA ID='CD1'><SHORT-NAME>ACME</SHORT-NAME><TEAM-MEMBERS><TEAM-MEMBER ID='TM1'><SHORT-NAME>JD</SHORT-NAME></TEAM-MEMBER></TEAM-MEMBERS></COMPANY-DATA></COMPANY-DATAS>" +
            // the protocol's own COMPARAM-REFs need no PROTOCOL-SNREF; only P2Max names it
            "<PROTOCOLS><PROTOCOL ID='PR1' TYPE='ISO_15765_3'><SHORT-NAME>UDS_CAN</SHORT-NAME><COMPARAM-REFS>" +
            string.Concat(CPs.Select(c => c.Split('=')).Select(c => $"<COMPARAM-REF ID-REF='ISO_15765_2.{c[0]}' DOCREF='ISO_15765_2' DOCTYPE='COMPARAM-SUBSET'><VALUE>{c[1]}</VALUE>{(c[0] == "CP_P2Max" ? "<PROTOCOL-SNREF SHORT-NAME='UDS_CAN'/>" : "")}</COMPARAM-REF>")) +
            "</COMPARAM-REFS></PROTOCOL></PROTOCOLS>" +
            "<BASE-VARIANTS><BASE-VARIANT ID='BV1'><SHORT-NAME>ECU</SHORT-NAME><FUNCT-CLASSS><FUNCT-CLASS ID='FC1'><SHORT-NAME>Diag</SHORT-NAME></FUNCT-CLASS></FUNCT-CLASSS>" +
            "<DIAG-DATA-DICTIONARY-SPEC><DTC-DOPS><DTC-DOP ID='DTCDOP'><SHORT-NAME>DTCs</SHORT-NAME>" + Std(24) +
            "<DTCS><DTC ID='DTC1'><SHORT-NAME>D1</SHORT-NAME><TROUBLE-CODE>1193046</TROUBLE-CODE><DISPLAY-TROUBLE-CODE>P1234</DISPLAY-TROUBLE-CODE><TEXT>Sensor short</TEXT></DTC></DTCS></DTC-DOP></DTC-DOPS>" +
            "<DATA-OBJECT-PROPS>" + Dop("HL16", Std(16), "LINEAR", "<COMPU-INTERNAL-TO-PHYS><COMPU-SCALES><COMPU-SCALE><COMPU-RATIONAL-COEFFS><COMPU-NUMERATOR><V>0</V><V>0.5</V></COMPU-NUMERATOR></COMPU-RATIONAL-COEFFS></COMPU-SCALE></COMPU-SCALES></COMPU-INTERNAL-TO-PHYS>") +
            Dop("LH16", Std(16, highLow: false)) + Dop("B12", Std(12)) + Dop("S16", Std(16, "A_INT32")) + Dop("ASC", Std(32, "A_ASCIISTRING")) +
            Dop("NRC", Std(8), "TEXTTABLE", "<COMPU-INTERNAL-TO-PHYS><COMPU-SCALES>" + Scale(17, "serviceNotSupported") + Scale(34, "conditionsNotCorrect") + "</COMPU-SCALES></COMPU-INTERNAL-TO-PHYS>") +
            "</DATA-OBJECT-PROPS></DIAG-DATA-DICTIONARY-SPEC><DIAG-COMMS>" +
            Svc("DefaultSession", "RQ_Sess") + Svc("ReadIdent", "RQ_Ident", "PR_Ident") + Svc("RequestSeed", "RQ_Seed") + Svc("SendKey", "RQ_Key") +
            "</DIAG-COMMS><REQUESTS>" + Pc("REQUEST", "RQ_Sess", Cc(0, 0x10) + Cc(1, 1)) + Pc("REQUEST", "RQ_Ident", Cc(0, 0x22) + Cc(1, 0xF190, 16)) +
            Pc("REQUEST", "RQ_Seed", Cc(0, 0x27) + Cc(1, 1)) + Pc("REQUEST", "RQ_Key", Cc(0, 0x27) + Cc(1, 2)) + "</REQUESTS><POS-RESPONSES>" +
            Pc("POS-RESPONSE", "PR_Ident", Cc(0, 0x62) + Cc(1, 0xF190, 16) + Val("HighLow", 3, "HL16") + Val("LowHigh", 5, "LH16") +
                Val("Bits12", 7, "B12") + Val("Bits12Pos4", 7, "B12", 4) + Val("Signed", 9, "S16") + Val("Text", 11, "ASC")) +
            "</POS-RESPONSES><NEG-RESPONSES>" + Pc("NEG-RESPONSE", "NR", Cc(0, 0x7F) + Val("NRC", 2, "NRC")) + "</NEG-RESPONSES>" +
            "<PARENT-REFS><PARENT-REF xsi:type='PROTOCOL-REF' ID-REF='PR1'/></PARENT-REFS></BASE-VARIANT></BASE-VARIANTS>" +
            "<ECU-VARIANTS><ECU-VARIANT ID='EV1'><SHORT-NAME>ECU_A</SHORT-NAME><PARENT-REFS><PARENT-REF xsi:type='BASE-VARIANT-REF' ID-REF='BV1'>" +
            "<NOT-INHERITED-DIAG-COMMS><NOT-INHERITED-DIAG-COMM><DIAG-COMM-SNREF SHORT-NAME='SendKey'/></NOT-INHERITED-DIAG-COMM></NOT-INHERITED-DIAG-COMMS>" +
            "</PARENT-REF></PARENT-REFS></ECU-VARIANT></ECU-VARIANTS></DIAG-LAYER-CONTAINER></ODX>";

        // second ECU: a record of value rules, a write service and three security levels; its ECU variant drops send-key level 2
        static readonly int[] Levels = { 1, 2, 3, 4, 0x11, 0x12 };
        /// <summary>
        /// Brake holds a structure ST (signed byte, temperature), read and write services on
        /// identifier 0x0300 and one security access service per entry of Levels. Its read response
        /// packs several values across bytes 3..11, including the structure at byte 3 and two bit
        /// fields sharing byte 8; ECU variant Brake_A drops Level2.
        /// </summary>
        static readonly string Rules = Root + "<DIAG-LAYER-CONTAINER ID='DLC_R'><SHORT-NAME>DLC_R</SHORT-NAME><BASE-VARIANTS><BASE-VARIANT ID='BV_R'><SHORT-NAME>Brake</SHORT-NAME>" +
            "<FUNCT-CLASSS><FUNCT-CLASS ID='FC1'><SHORT-NAME>Diag</SHORT-NAME></FUNCT-CLASS></FUNCT-CLASSS><DIAG-DATA-DICTIONARY-SPEC><DATA-OBJECT-PROPS>" +
            Dop("I8", Std(8, "A_INT32")) + Dop("U8", Std(8)) + Dop("Temp", Std(8), "LINEAR", Lin("<COMPU-NUMERATOR><V>-40</V><V>0.5</V></COMPU-NUMERATOR>")) +
            Dop("Volt", Std(16), "LINEAR", Lin("<COMPU-NUMERATOR><V>0</V><V>1</V></COMPU-NUMERATOR><COMPU-DENOMINATOR><V>1000</V></COMPU-DENOMINATOR>")) +
            Dop("B4", Std(4)) + Dop("B1", Std(1)) + Dop("Code", Std(16, "A_ASCIISTRING")) +
            Dop("State", Std(8), "TEXTTABLE", "<COMPU-INTERNAL-TO-PHYS><COMPU-SCALES>" + Scale(0, "Off") + Scale(2, "Running", 200) + "</COMPU-SCALES></COMPU-INTERNAL-TO-PHYS>") +
            "</DATA-OBJECT-PROPS><STRUCTURES>" + Pc("STRUCTURE", "ST", Val("Signed", 0, "I8") + Val("Temp", 1, "Temp")) + "</STRUCTURES></DIAG-DATA-DICTIONARY-SPEC><DIAG-COMMS>" +
            Svc("ReadData", "RQ_Rd", "PR_Rd") + Svc("WriteData", "RQ_Wr") + string.Concat(Levels.Select(l => Svc($"Level{l}", $"RQ_SA{l}"))) + "</DIAG-COMMS><REQUESTS>" +
            Pc("REQUEST", "RQ_Rd", Cc(0, 0x22) + Cc(1, 0x0300, 16)) + Pc("REQUEST", "RQ_Wr", Cc(0, 0x2E) + Cc(1, 0x0300, 16)) +
            string.Concat(Levels.Select(l => Pc("REQUEST", $"RQ_SA{l}", Cc(0, 0x27) + Cc(1, l)))) + "</REQUESTS><POS-RESPONSES>" +
            Pc("POS-RESPONSE", "PR_Rd", Cc(0, 0x62) + Cc(1, 0x0300, 16) + Val("Block", 3, "ST") + Val("Counter", 5, "U8") + Val("Volt", 6, "Volt") + Val("Span", 6, "B4", 6) +
                Val("Nibble", 8, "B4") + Val("Bit7", 8, "B1", 7) + Val("State", 9, "State") + Val("Code", 10, "Code")) +
            "</POS-RESPONSES><NEG-RESPONSES>" + Pc("NEG-RESPONSE", "NR", Cc(0, 0x7F)) + "</NEG-RESPONSES></BASE-VARIANT></BASE-VARIANTS>" +
            "<ECU-VARIANTS><ECU-VARIANT ID='EV_R'><SHORT-NAME>Brake_A</SHORT-NAME><PARENT-REFS><PARENT-REF xsi:type='BASE-VARIANT-REF' ID-REF='BV_R'>" +
            "<NOT-INHERITED-DIAG-COMMS><NOT-INHERITED-DIAG-COMM><DIAG-COMM-SNREF SHORT-NAME='Level2'/></NOT-INHERITED-DIAG-COMM></NOT-INHERITED-DIAG-COMMS></PARENT-REF></PARENT-REFS>" +
            "</ECU-VARIANT></ECU-VARIANTS></DIAG-LAYER-CONTAINER></ODX>";
        #endregion

        /// <summary>
        /// A new test class instance is made for each test, so each test gets a fresh uniquely
        /// named folder.
        /// </summary>
        readonly string mDir = Path.Combine(Path.GetTempPath(), "odxtest_" + Guid.NewGuid().ToString("N"));

        public OdxTests() => Directory.CreateDirectory(mDir);

        /// <summary>
        /// Recursive delete also removes the files the PDX and save tests write.
        /// </summary>
        public void Dispose() => Directory.Delete(mDir, true);

        /// <summary>
        /// The parser takes streams, so documents are handed over as UTF-8 bytes without touching
        /// the disk.
        /// </summary>
        static Stream S(string xml) => new MemoryStream(Encoding.UTF8.GetBytes(xml));

        /// <summary>
        /// Main is opened with Subset as extra document, so the DOCREF comparam references can
        /// resolve.
        /// </summary>
        static ODXFile OpenBoth() => ODXFile.open(S(Main), new[] { S(Subset) });

        /// <summary>
        /// Lists each variant's services in variant order as name, SID and subfunction in two hex
        /// digits each, e.g. "DefaultSession:1001"; inherited services of ECU_A follow those of
        /// ECU.
        /// </summary>
        static string[] ServiceNames(ODXRoot odx) =>
            odx.getVariants().SelectMany(v => v.DiagServices).Select(s => $"{s.SHORT_NAME}:{s.SID:X2}{s.Subfunction:X2}").ToArray();

        [Fact]
        public void Open_FromStreams_RunsInitPasses()
        {
            // Opening runs the parser passes; a clean document leaves only the start and end
            // information messages.
            var odx = OpenBoth().ODX;

            // start and end messages only: every reference resolved, also the DOCREF ones
            Assert.Equal(new[] { Resources.strODXInitStartMsg, Resources.strODXInitEndMsg }, odx.ParserEvents.Select(e => e.Message));
            Assert.All(odx.ParserEvents, e => Assert.Equal(MessageType.Information, e.Type));
            Assert.Equal(0, odx.CountErrors + odx.CountWarnings);
            // pass 1 registered, pass 2 resolved (incl. the other document), pass 3 derived SID/subfunction
            Assert.Equal("CP_CanPhysReqId", ((ComParam)odx.PhysicalProtocol.Parameters[0].IdRef).SHORT_NAME);
            // Take(4) keeps ECU's own services, since ECU_A's inherited ones follow; ReadIdent's
            // 16-bit identifier is expected to show as subfunction FF.
            Assert.Equal(new[] { "DefaultSession:1001", "ReadIdent:22FF", "RequestSeed:2701", "SendKey:2702" }, ServiceNames(odx).Take(4));
        }

        [Fact]
        public void PdxFolder_ResolvesReferencesAcrossDocuments()
        {
            // document IDs of any look: the container's is no "_<number>", the subset's is
            File.WriteAllText(Path.Combine(mDir, "comparams.odx-cs"), Subset.Replace("ID='ISO_15765_2'", "ID='_8'"));
            // Both the subset ID and the DOCREF pointing at it change to '_8', so the reference
            // still matches; the container gets an ID not of the "_<number>" form.
            File.WriteAllText(Path.Combine(mDir, "ecu.odx-d"), Main.Replace("ID='_1'", "ID='DLC_Brake'").Replace("DOCREF='ISO_15765_2'", "DOCREF='_8'"));
            // A non-ODX file in the folder; the asserts below expect it to appear neither as root
            // nor as sub-document.
            File.WriteAllText(Path.Combine(mDir, "index.xml"), "<CATALOG/>");

            // Returns the container document and hands out the other documents keyed by their ID.
            var root = ODXFile.getPDXRoot(mDir, out IDictionary<string, ODXRoot> subODXs);
            Assert.Equal("DLC_Brake", root.DIAG_LAYER_CONTAINER.ID);
            Assert.Equal(new[] { "_8" }, subODXs.Keys);

            var subset = subODXs["_8"];
            var odx = ODXFile.open(root, subODXs).ODX;
            Assert.Equal(0, odx.CountErrors);
            // Resolved references point at the very ODXRoot object passed in, not at another
            // instance.
            Assert.Same(subset, odx.ExternalReferences["_8"]);
            Assert.All(odx.PhysicalProtocol.Parameters, p => Assert.Same(subset, ((ComParam)p.IdRef).Odx));
        }

        [Fact]
        public void Lookups_ServicesDtcsNrcsVariantsProtocol()
        {
            var odx = OpenBoth().ODX;

            Assert.Equal(new[] { "ECU", "ECU_A" }, odx.getVariants().Select(v => v.SHORT_NAME));
            // ECU_A's Parent is the object for ECU, set by its BASE-VARIANT-REF.
            Assert.Same(odx.getVariant("ECU"), odx.getVariant("ECU_A").Parent);
            Assert.Equal("DefaultSession", odx.getService(0x10, subfunction: 1).SHORT_NAME);
            Assert.Equal("ReadIdent", odx.getService(0x22, (ushort)0xF190).SHORT_NAME);
            // An identifier no request carries yields null, not an exception.
            Assert.Null(odx.getService(0x22, (ushort)0xF191));
            Assert.Equal(2, odx.getServices(0x27, "ECU").Length);
            // ECU holds both 0x27 services, while ECU_A lacks SendKey through
            // NOT-INHERITED-DIAG-COMMS.
            Assert.Equal("RequestSeed", odx.getServices(0x27, "ECU_A").Single().SHORT_NAME); // SendKey not inherited
            // Only subfunction 1 (RequestSeed) counts as a security access request; SendKey's
            // subfunction 2 is left out.
            Assert.Equal(new byte[] { 1 }, odx.getSecurityAccessRequests("ECU").Select(s => s.Subfunction));

            // 0x123456 is the TROUBLE-CODE 1193046 written in decimal; a code one higher yields
            // null.
            Assert.Equal("Sensor short", odx.getDTC(0x123456).TEXT);
            Assert.Null(odx.getDTC(0x123457));
            Assert.Equal(new[] { 0x123456 }, odx.getDTCs("ECU").Keys);
            var nrcs = odx.getNegResCodes("ECU");
            // NRC keys come from the TEXTTABLE scale limits 17 and 34, i.e. 0x11 and 0x22.
            Assert.Equal("serviceNotSupported", nrcs[0x11]);
            Assert.Equal("conditionsNotCorrect", nrcs[0x22]);

            var p = odx.PhysicalProtocol;
            // IDs and timing come from the comparam values 1792, 1800 and 150000 via the resolved
            // subset.
            Assert.Equal(new uint[] { 0x700, 0x708, 150 }, new[] { p.PhysReqCANId, p.PhysRespCANId, p.P2Client });
            Assert.Equal(CANBaudrate.Baud500k, p.Baudrate);
            Assert.Equal(0xAA, p.CANFillerByte);
        }

        [Fact]
        public void IdentifierRecord_DecodesBitFieldsAndByteOrder()
        {
            // ReadIdent's request and response are combined into one identifier record for DID
            // 0xF190.
            var rec = OpenBoth().ODX.getService(0x22, (ushort)0xF190).Identifiers.Single();
            Assert.Equal(0xF190, rec.Identifier);

            // response data after the SID: DID, then the parameters from byte position 3 on
            rec.toPhysical(new byte[] { 0xF1, 0x90, 0x12, 0x34, 0x34, 0x12, 0x12, 0x34, 0xFF, 0xFE, 0x41, 0x42, 0x43, 0x44 });
            // The array starts after the SID, so byte position n is index n - 1: HighLow reads 12
            // 34, LowHigh 34 12, both bit fields 12 34 at index 6, Signed FF FE and Text 41 42 43
            // 44.
            var v = rec.ResponseParamInfo.ToDictionary(p => p.Name, p => p.Value);
            Assert.Equal(0x1234 * 0.5, v["HighLow"]); // high-low, LINEAR factor 0.5
            Assert.Equal((double)0x1234, v["LowHigh"]); // low-high bytes 34 12
            Assert.Equal((double)0x234, v["Bits12"]); // 12 bits of 0x1234, bit position 0 (from the least significant bit)
            Assert.Equal((double)0x123, v["Bits12Pos4"]); // bit position 4
            Assert.Equal(-2d, v["Signed"]); // declared A_INT32, 16 bits -> A_INT16
            Assert.Equal("ABCD", v["Text"]);
            // The declared A_INT32 with 16 coded bits is narrowed to A_INT16, so FF FE reads as
            // -2.
            Assert.Equal(BaseDataType.A_INT16, rec.ResponseParamInfo.Single(p => p.Name == "Signed").DataType);
        }

        [Fact]
        public void Values_FollowOdxDecodingRules()
        {
            // Rules is opened alone, since it has no protocol and needs no comparam subset.
            var rec = ODXFile.open(S(Rules)).ODX.getService(0x22, (ushort)0x0300).Identifiers.Single();

            rec.toPhysical(new byte[] { 0x03, 0x00, 0xFE, 180, 7, 0x32, 0x64, 0x82, 5, 0x42, 0x37 });
            // Index n - 1 again: the structure at position 3 reads FE and 180, Counter 7, Volt
            // 0x3264 = 12900, and Span (12900 >> 6) & 0xF = 9. Nibble and Bit7 both read 0x82,
            // State reads 5 and Code reads 42 37.
            var v = rec.ResponseParamInfo.ToDictionary(p => p.Name, p => p.Value);
            Assert.Equal(-2d, v["Block.Signed"]); // 8-bit A_INT32 -> A_INT8, in a structure at byte 3
            Assert.Equal(50d, v["Block.Temp"]); // (-40 + 0.5 * 180)
            Assert.Equal(7d, v["Counter"]); // byte 5: the structure's position is not carried on
            Assert.Equal(12.9, v["Volt"]); // (0 + 1 * 12900) / 1000
            Assert.Equal(9d, v["Span"]); // bits 6..9 of 0x3264, across two bytes
            Assert.Equal(2d, v["Nibble"]); // low 4 bits of 0x82
            Assert.Equal(1d, v["Bit7"]); // bit 7 of 0x82
            Assert.Equal("Running", v["State"]); // 5 lies in 2..200
            Assert.Equal("B7", v["Code"]); // 16-bit string stays a string
        }

        [Fact]
        public void Lookups_WriteServiceAndSeedLevels()
        {
            var odx = ODXFile.open(S(Rules)).ODX;

            // The write request shares DID 0x0300 with the read request and is told apart by SID
            // 0x2E.
            Assert.Equal("WriteData", odx.getService(0x2E, (ushort)0x0300).SHORT_NAME);
            // request-seed (odd) levels once each, though both variants list them; Brake_A lacks send-key 2
            Assert.Equal(new byte[] { 1, 3, 0x11 }, odx.getSecurityAccessRequests().Select(s => s.Subfunction));
            // Brake_A loses only even level 2, so its odd levels are the same as the whole
            // document's.
            Assert.Equal(new byte[] { 1, 3, 0x11 }, odx.getSecurityAccessRequests("Brake_A").Select(s => s.Subfunction));
        }

        [Fact]
        public void UnresolvedReference_IsParserMessageNotCrash()
        {
            // comparam subset not given, and a second ECU variant names a base variant that no document holds
            var odx = ODXFile.open(S(Main.Replace("</ECU-VARIANTS>",
                "<ECU-VARIANT ID='EV2'><SHORT-NAME>ECU_B</SHORT-NAME><PARENT-REFS><PARENT-REF xsi:type='BASE-VARIANT-REF' ID-REF='BV_X'/></PARENT-REFS></ECU-VARIANT></ECU-VARIANTS>"))).ODX;

            // The five comparam refs fail because Subset is not given; the dangling BV_X reference
            // is not expected to add to this count.
            Assert.Equal(CPs.Length, odx.CountErrors);
            var errors = odx.ParserEvents.Where(e => e.Type == MessageType.Error).Select(e => e.Message).ToArray();
            Assert.Contains(errors, m => m.Contains("ISO_15765_2.CP_Baudrate"));
            // A failed reference leaves IdRef null, and services still resolve since they lie
            // within the one document.
            Assert.Null(odx.PhysicalProtocol.Parameters[0].IdRef);
            Assert.NotNull(odx.getService(0x22, (ushort)0xF190));
            Assert.Null(odx.getVariants().Single(v => v.SHORT_NAME == "ECU_B").Parent);
        }

        [Fact]
        public void SaveAndReopen_KeepsServicesAndModification()
        {
            var file = OpenBoth();
            // Appends a new document revision with label, state, team member and company data to
            // the container's admin data.
            file.ODX.addModification(new Modification("ids changed", "review"), "1.1", "DRAFT",
                new TeamMember { SHORT_NAME = "MM" }, new CompanyData { SHORT_NAME = "Other" });
            var path = Path.Combine(mDir, "saved.odx");
            // Writes the container to the given path; the reopen below relies on the referenced
            // subset being saved next to it.
            file.save(path);
            // the two NRC scales keep their limits; the LINEAR scale, which had none, gets none
            Assert.Equal(4, System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(path), "<(LOWER|UPPER)-LIMIT>").Count);

            var reopened = ODXFile.open(path).ODX; // the referenced document was saved next to it
            Assert.Equal(0, reopened.CountErrors);
            // Services, SIDs and subfunctions survive the round trip in the same order.
            Assert.Equal(ServiceNames(file.ODX), ServiceNames(reopened));
            // The added revision is expected last, after the one already in Main.
            var rev = reopened.DIAG_LAYER_CONTAINER.ADMIN_DATA.DOC_REVISIONS.Last();
            Assert.Equal("1.1", rev.REVISION_LABEL);
            Assert.Equal("MM", rev.TeamMemberRef.SHORT_NAME);
            Assert.Equal("ids changed", rev.MODIFICATIONS.Single().CHANGE);
        }

        [Fact]
        public void OverviewHtml_ListsServicesDtcsAndProtocol()
        {
            var html = OpenBoth().getOverviewAsHtml();

            // The HTML starts with a fixed header from the resources and ends with closing BODY
            // and HTML tags.
            Assert.StartsWith(Resources.strODXHtml, html);
            Assert.EndsWith("</BODY></HTML>", html);
            foreach (var s in new[] { "DefaultSession", "ReadIdent", "RequestSeed", "SendKey", "P1234", "Sensor short", "0x123456", "CP_Baudrate", "500000" })
                Assert.Contains(s, html);
            // A service row lists functional class, service name, SID in hex, addressing and an
            // empty last cell.
            Assert.Contains("<tr><td>Diag</td><td>ReadIdent</td><td>0x22</td><td>PHYSICAL</td><td></td></tr>", html);

            // team members without document revisions
            var noRevisions = Main.Substring(0, Main.IndexOf("<DOC-REVISIONS>")) + Main.Substring(Main.IndexOf("</ADMIN-DATA>"));
            // The document is cut from DOC-REVISIONS up to the end of ADMIN-DATA, keeping
            // LANGUAGE, and the team members section must still appear.
            Assert.Contains("<h3 id='TEAM_MEMBERS'>", ODXFile.open(S(noRevisions), new[] { S(Subset) }).getOverviewAsHtml());
        }
    }
}
