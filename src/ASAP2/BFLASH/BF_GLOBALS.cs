/*
 * Holds a BFLASH block's settings: CAN identifiers and extensions, request and response size
 * limits, timeout, retries, tester-present command and cycle, session bytes and several flags.
 * fillData reads them from a token list and writeData writes them back as keyword lines. Each
 * setting with a default starts at that value, and writeData writes it only when it differs. The
 * same properties are exposed to XmlSerializer as attributes, except TesterPresentCmd.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.ComponentModel;
using bravelia.Helpers;

namespace bravelia.ASAP2.BFLASH
{
    public sealed class BF_GLOBALS : BFLASH_NODE
    {
        /// <summary>
        /// These constants feed the property initializers and the comparisons in writeData, but the
        /// DefaultValue attributes repeat them as literal strings. Changing a constant without its
        /// attribute makes XmlSerializer and writeData disagree on what counts as default.
        /// </summary>
        private const UInt32 TESTER_PRESENT_CYCLE = 2000;
        private const UInt32 ABS_MAX_REQ_SIZE = 0xFFF;
        private const UInt32 ABS_MAX_RES_SIZE = 0xFFF;
        private const UInt32 DEFAULT_SEPARATOR_TIME = 245;
        private const UInt32 PWM_RAMP_LEN = 300;
        private const UInt32 DEFAULT_TIMEOUT = 5000;
        private const UInt32 DEFAULT_RETRY_NO_RESPONSE = 3;
        /// <summary>
        /// These sentinels mean no identifier or extension is set. writeData skips FCID and the
        /// three EXT keywords while they hold these values.
        /// </summary>
        private const UInt32 INVALID_CAN_ID = UInt32.MaxValue;
        private const UInt16 INVALID_CAN_EXT = 0xFFFF;
        /// <summary>
        /// This one array is the initial TesterPresentCmd of every instance. writeData compares
        /// against it by content, so a command with these bytes is not written.
        /// </summary>
        public static readonly byte[] TESTER_PRESENT_DEFAULT = new byte[] { 0xC3 };

        public BF_GLOBALS() {
            Type = A2LType.BF_GLOBALS;
        }

        internal BF_GLOBALS(int value) : base(value) {
        }

        #region XML Attributes

        [XmlAttribute] public UInt32 Baudrate { get; set; }
        [XmlAttribute] public UInt32 TxId { get; set; }
        [XmlAttribute] public UInt32 RxId { get; set; }
        /// <summary>
        /// These literals equal the sentinels and the 0xFFF limit above, so XmlSerializer omits the
        /// attribute while the property keeps its initial value.
        /// </summary>
        [XmlAttribute][DefaultValue(typeof(uint), "4294967295")] public UInt32 FcId { get; set; } = INVALID_CAN_ID;
        [XmlAttribute][DefaultValue(typeof(ushort), "65535")] public UInt16 TxExt { get; set; } = INVALID_CAN_EXT;
        [XmlAttribute][DefaultValue(typeof(ushort), "65535")] public UInt16 RxExt { get; set; } = INVALID_CAN_EXT;
        [XmlAttribute][DefaultValue(typeof(ushort), "65535")] public UInt16 FcExt { get; set; } = INVALID_CAN_EXT;
        [XmlAttribute][DefaultValue(typeof(uint), "4095")] public UInt32 MaxReqSize { get; set; } = ABS_MAX_REQ_SIZE;
        [XmlAttribute][DefaultValue(typeof(uint), "4095")] public UInt32 MaxResSize { get; set; } = ABS_MAX_RES_SIZE;

        [XmlAttribute][DefaultValue(default(byte))] public byte PrepSession { get; set; }
        [XmlAttribute][DefaultValue(default(byte))] public byte TermSession { get; set; }
        [XmlAttribute][DefaultValue(typeof(uint), "5000")] public UInt32 Timeout { get; set; } = DEFAULT_TIMEOUT;

        [XmlAttribute][DefaultValue(default(bool))] public bool CleanBufferBeforeRequest { get; set; }
        [XmlAttribute][DefaultValue(default(bool))] public bool DontUseRefMeasurement { get; set; }
        [XmlAttribute][DefaultValue(typeof(uint), "3")] public UInt32 RetryCountIfNoResponse { get; set; } = DEFAULT_RETRY_NO_RESPONSE;
        [XmlAttribute][DefaultValue(default(bool))] public bool NoPadding { get; set; }
        /// <summary>
        /// Without XmlAttribute, XmlSerializer writes this array as a child element.
        /// </summary>
        public byte[] TesterPresentCmd { get; set; } = TESTER_PRESENT_DEFAULT;
        [XmlAttribute][DefaultValue(typeof(uint), "2000")] public UInt32 TesterPresentCycle { get; set; } = TESTER_PRESENT_CYCLE;
        /// <summary>
        /// Zero is the default, and writeData writes only positive values.
        /// </summary>
        [XmlAttribute][DefaultValue(typeof(uint), "0")] public UInt32 MaxRequestsPerSec { get; set; } = 0;
        [XmlAttribute][DefaultValue(default(bool))] public bool AllowBenchPower { get; set; }
        [XmlAttribute][DefaultValue(typeof(uint), "245")] public UInt32 SeparatorTime { get; set; } = DEFAULT_SEPARATOR_TIME;
        [XmlAttribute][DefaultValue(typeof(uint), "300")] public UInt32 PWMRampLength { get; set; } = PWM_RAMP_LEN;
        [XmlAttribute][DefaultValue((string)null)] public string DiagnosticFirewall { get; set; }

        #endregion XML Attributes

        /// <summary>
        /// Walks the tokens from beginPos to the end of the list. Value keywords consume the next
        /// token too, so their values never reach the default branch, while flag keywords just set
        /// true. Unmatched tokens are ignored until TESTERPRESENTCMD is seen; after that each one
        /// is parsed and appended to the command bytes, even with other keywords in between. Always
        /// returns true.
        /// </summary>
        internal override bool fillData(A2LParser a2lParser, ref List<string> currentNodes, int beginPos) {
            int startPos = beginPos;
            // This stays null until TESTERPRESENTCMD is read, so the ?. below skips both the
            // parsing and the adding for stray tokens before it.
            IList<byte> bytes = null;
            while (startPos < currentNodes.Count) {
                var node = currentNodes[startPos++];
                switch (node) {
                    case "BAUDRATE":         Baudrate = (uint)currentNodes[startPos++].parse2IntVal(); break;
                    case "TXID":             TxId = (uint)currentNodes[startPos++].parse2IntVal(); break;
                    case "RXID":             RxId = (uint)currentNodes[startPos++].parse2IntVal(); break;
                    case "FCID":             FcId = (uint)currentNodes[startPos++].parse2IntVal(); break;
                    case "TXEXT":            TxExt = (ushort)currentNodes[startPos++].parse2IntVal(); break;
                    case "RXEXT":            RxExt = (ushort)currentNodes[startPos++].parse2IntVal(); break;
                    case "FCEXT":            FcExt = (ushort)currentNodes[startPos++].parse2IntVal(); break;
                    case "MAXREQSIZE":       MaxReqSize = (uint)currentNodes[startPos++].parse2IntVal(); break;
                    case "MAXRESSIZE":       MaxResSize = (uint)currentNodes[startPos++].parse2IntVal(); break;
                    case "TIMEOUT":          Timeout = (uint)currentNodes[startPos++].parse2IntVal(); break;
                    case "CLEANBUFFERBEFOREREQUEST":       CleanBufferBeforeRequest = true; break;
                    case "DONTUSEREFMEASUREMENT":          DontUseRefMeasurement = true; break;
                    case "RETRYCOUNTIFNORESPONSE":         RetryCountIfNoResponse = (uint)currentNodes[startPos++].parse2IntVal(); break;
                    case "MAXREQUESTSPERSEC":              MaxRequestsPerSec = (uint)currentNodes[startPos++].parse2IntVal(); break;
                    case "NOPADDING":                      NoPadding = true; break;
                    case "PREPSESSION":                    PrepSession = (byte)currentNodes[startPos++].parse2IntVal(); break;
                    case "TERMSESSION":                    TermSession = (byte)currentNodes[startPos++].parse2IntVal(); break;
                    case "ALLOW_BENCHPOWER":               AllowBenchPower = true; break;
                    case "SEPARATORTIME":                  SeparatorTime = (uint)currentNodes[startPos++].parse2IntVal(); break;
                    case "PWMRAMPLENGTH":                  PWMRampLength = (uint)currentNodes[startPos++].parse2IntVal(); break;
                    // A repeated TESTERPRESENTCMD starts a new list and drops the bytes collected
                    // so far.
                    case "TESTERPRESENTCMD":  bytes = new List<byte>(); break;
                    case "TESTERPRESENTCYCLE":             TesterPresentCycle = (uint)currentNodes[startPos++].parse2IntVal(); break;
                    // Stored as the raw token, with no numeric parsing.
                    case "DIAGNOSTIC_FIREWALL": DiagnosticFirewall = currentNodes[startPos++]; break;
                    default: bytes?.Add((byte)node.parse2IntVal()); break;
                }
            }
            // The default is replaced only when the keyword appeared; the keyword with no bytes
            // after it gives an empty array.
            if (bytes != null)
                TesterPresentCmd = bytes.ToArray();
            return true;
        }

        /// <summary>
        /// Writes a line break, then keyword lines one tab deeper than tabs, and base output last.
        /// Baudrate, TxId and RxId are always written; the rest only when they differ from the
        /// value fillData leaves for a missing keyword.
        /// </summary>
        internal override void writeData(StreamWriter sw, int tabs, int width, HashSet<string> refs) {
            string s = TAB.repeat(tabs + 1);

            sw.WriteLine();

            writeValue(sw, s, "BAUDRATE", Baudrate.ToString());
            writeValue(sw, s, "TXID", toHex(TxId));
            writeValue(sw, s, "RXID", toHex(RxId));

            // This test is the same as FcId != INVALID_CAN_ID, since no uint exceeds
            // uint.MaxValue.
            if (FcId < uint.MaxValue)
                writeValue(sw, s, "FCID", toHex(FcId));

            if (MaxReqSize != ABS_MAX_REQ_SIZE)
                writeValue(sw, s, "MAXREQSIZE", toDec(MaxReqSize));

            if (MaxResSize != ABS_MAX_RES_SIZE)
                writeValue(sw, s, "MAXRESSIZE", toDec(MaxResSize));

            if (Timeout != DEFAULT_TIMEOUT)
                writeValue(sw, s, "TIMEOUT", toDec(Timeout));

            // A flag passes no name and the keyword as the value, giving a bare word that fillData
            // turns back into true.
            if (CleanBufferBeforeRequest)
                writeValue(sw, s, null, "CLEANBUFFERBEFOREREQUEST");

            if (DontUseRefMeasurement)
                writeValue(sw, s, null, "DONTUSEREFMEASUREMENT");

            if (RetryCountIfNoResponse != DEFAULT_RETRY_NO_RESPONSE)
                writeValue(sw, s, "RETRYCOUNTIFNORESPONSE", toDec(RetryCountIfNoResponse));

            if (MaxRequestsPerSec > 0)
                writeValue(sw, s, "MAXREQUESTSPERSEC", toDec(MaxRequestsPerSec));

            if (NoPadding)
                writeValue(sw, s, null, "NOPADDING");

            // Any value below 0xFFFF is a set extension; 0xFFFF is the unset sentinel and is left
            // out.
            if (TxExt < INVALID_CAN_EXT)
                writeValue(sw, s, "TXEXT", toHex(TxExt));

            if (RxExt < INVALID_CAN_EXT)
                writeValue(sw, s, "RXEXT", toHex(RxExt));

            if (FcExt < INVALID_CAN_EXT)
                writeValue(sw, s, "FCEXT", toHex(FcExt));

            // Zero is treated as no session and is left out.
            if (PrepSession > 0)
                writeValue(sw, s, "PREPSESSION", toDec(PrepSession));

            if (TermSession > 0)
                writeValue(sw, s, "TERMSESSION", toDec(TermSession));

            // An empty command is not written, so reading the text back yields the default {0xC3}
            // rather than an empty array.
            if (TesterPresentCmd.Length > 0 && !TesterPresentCmd.SequenceEqual(TESTER_PRESENT_DEFAULT))
            {
                writeArray(sw, s, "TESTERPRESENTCMD", TesterPresentCmd, true);
            }

            if (TesterPresentCycle != TESTER_PRESENT_CYCLE)
                writeValue(sw, s, "TESTERPRESENTCYCLE", toDec(TesterPresentCycle));

            if (!string.IsNullOrEmpty(DiagnosticFirewall))
                write(sw, s, true, "DIAGNOSTIC_FIREWALL", DiagnosticFirewall);

            if (AllowBenchPower)
                writeValue(sw, s, null, "ALLOW_BENCHPOWER");

            if (SeparatorTime != DEFAULT_SEPARATOR_TIME)
                writeValue(sw, s, "SEPARATORTIME", toDec(SeparatorTime));

            if (PWMRampLength != PWM_RAMP_LEN)
            {
                writeValue(sw, s, "PWMRAMPLENGTH", toDec(PWMRampLength));
            }

            base.writeData(sw, tabs, width, refs);
        }
    }
}
