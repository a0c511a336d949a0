/*
 * Parses a KWP transport-layer blob whose layout depends on its second token. The first token is
 * always Version. If the second token parses as a KWP_VERSION other than NotSet, the newer layout
 * follows: byte order, then keyword sections for security access, data access and K-line.
 * Otherwise that token is the ECU address of the older layout, which has fixed fields and then
 * SERAM, baud, timing and security sections. Repeatable sections are gathered into lists and
 * stored as arrays only when non-empty, and the nested classes hold each section's values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using bravelia.Helpers;
using System.Xml.Serialization;
using static bravelia.ASAP2.Properties.Resources;
using bravelia.ASAP2.Helpers;

namespace bravelia.ASAP2.KWP
{
    public sealed class A2LKWP_TP_BLOB : A2LKWP_NODE
    {
        /// <summary>
        /// Assigned inside the branch condition of onInitFromParameter, so after parsing it holds
        /// NotSet exactly when the older layout was read.
        /// </summary>
        private KWP_VERSION mEVersion;

        internal A2LKWP_TP_BLOB(int startLine) : base(startLine) { }

        /// <summary>
        /// Always taken from the first token, but it does not decide which layout is parsed.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        public ushort Version { get; set; }

        /// <summary>
        /// Set only in the older-layout branch; the newer layout keeps its addresses in K_LINE.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        [Description("Only valid if version is smaller v2000")]
        public ushort ECUAddress { get; set; }

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        [Description("Only valid if version is smaller v2000")]
        public ushort TesterAddress { get; set; }

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCByteOrder))]
        public BYTEORDER_TYPE ByteOrder { get; set; }

        /// <summary>
        /// Set only in the older layout and otherwise left at its default; the newer layout stores
        /// its mode in K_LINE.StimulationMode.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [Description("Only valid if version is smaller v2000")]
        [DefaultValue(KWP_STIMULATION_MODE.NotSet)]
        public KWP_STIMULATION_MODE StimulationMode { get; set; }

        [XmlAttribute]
        [Category("Data")]
        [Description("Only valid if version is equal or greater v2000")]
        public KWP_VERSION EVersion { get => mEVersion; set => mEVersion = value; }

        [XmlAttribute]
        [Category("Data")]
        [Description("Only valid if version is smaller v2000")]
        public bool StartDiagWithoutBdSwitch { get; set; }

        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        [Description("Only valid if version is smaller v2000")]
        public uint ProjectBaseAdress { get; set; }

        /// <summary>
        /// Stays null unless a SERAM keyword appears in the older layout.
        /// </summary>
        [Category("Data")]
        [Description("Only valid if version is smaller v2000")]
        public KWP_SERAM SERAM { get; set; }

        /// <summary>
        /// Stays null unless a DATA_ACCESS keyword appears in the newer layout.
        /// </summary>
        [Category("Data")]
        [Description("Only valid if version is equal or greater v2000")]
        public KWP_DATA_ACCESS DATA_ACCESS { get; set; }

        [Category("Data")]
        [Description("Only valid if version is equal or greater v2000")]
        public KWP_K_LINE K_LINE { get; set; }

        /// <summary>
        /// Stays null when no BAUD_DEF section was read.
        /// </summary>
        [Category("Data")]
        [Description("Only valid if version is smaller v2000")]
        public BAUD_DEF[] BAUD_DEFs { get; set; }

        [Category("Data")]
        [Description("Only valid if version is smaller v2000")]
        public KWP_TIME_DEF[] TIME_DEFs { get; set; }

        [Category("Data")]
        public SECURITY_ACCESS[] SECURITY_ACCESSs { get; set; }

        /// <summary>
        /// Walks the token list with cursor p, and every read advances it. Inside the keyword
        /// loops, a token that matches no case is consumed and ignored, so the next token is read
        /// as a keyword. A section cut short by the end of the list makes the indexer throw. The
        /// method always returns true.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int p = startIndex;
            Version = (ushort)parameterList[p++].parse2IntVal();
            // The second token is kept as a string because it is either a version name or the ECU
            // address, depending on the layout.
            string str = parameterList[p++];
            // Shared by both branches, since SECURITY_ACCESS sections can appear in either layout.
            var accesses = new List<SECURITY_ACCESS>();
            if ((mEVersion = str.parseEnum<KWP_VERSION>(parser)) != KWP_VERSION.NotSet)
            {
                ByteOrder = parameterList[p++].parseEnum<BYTEORDER_TYPE>(parser, this, false);
                // Each pass reads one keyword and then the fixed number of operands its case
                // expects.
                while (p < parameterList.Count)
                {
                    var keyword = parameterList[p++];
                    switch (keyword)
                    {
                        case A2LC_SECURITY_ACCESS:
                            // Added to the list before its fields are filled; because
                            // SECURITY_ACCESS is a class, the values set afterwards are still seen
                            // through the list.
                            SECURITY_ACCESS access = new SECURITY_ACCESS();
                            accesses.Add(access);
                            access.AccessMode = (ushort)parameterList[p++].parse2IntVal();
                            access.CalcMode = (ushort)parameterList[p++].parse2IntVal();
                            access.Delaytime = (ushort)parameterList[p++].parse2IntVal();
                            break;

                        case A2LC_DATA_ACCESS:
                            // A repeated DATA_ACCESS section replaces the earlier object, so the
                            // last one wins.
                            DATA_ACCESS = new KWP_DATA_ACCESS();
                            DATA_ACCESS.AdrFLASH = (uint)parameterList[p++].parse2IntVal();
                            DATA_ACCESS.AdrRAM = (uint)parameterList[p++].parse2IntVal();
                            // The four flag tokens follow in the order ReadData, VerifyCode,
                            // ReadCode, RWOnlyOnActivePage, and only an exact "1" sets a flag;
                            // tokens 1 0 0 1 give ReadData and RWOnlyOnActivePage.
                            if (parameterList[p++] == "1")
                                DATA_ACCESS.Flags |= KWP_DATA_ACCESS_FLAGS.ReadData;
                            if (parameterList[p++] == "1")
                                DATA_ACCESS.Flags |= KWP_DATA_ACCESS_FLAGS.VerifyCode;
                            if (parameterList[p++] == "1")
                                DATA_ACCESS.Flags |= KWP_DATA_ACCESS_FLAGS.ReadCode;
                            if (parameterList[p++] == "1")
                                DATA_ACCESS.Flags |= KWP_DATA_ACCESS_FLAGS.RWOnlyOnActivePage;
                            break;

                        case A2LC_KLINE:
                            K_LINE = new KWP_K_LINE();
                            // Only "WuP" or the 5-baud constant set a mode here; any other token
                            // leaves K_LINE.StimulationMode at its default.
                            str = parameterList[p++];
                            switch (str)
                            {
                                case "WuP":
                                    K_LINE.StimulationMode = KWP_STIMULATION_MODE._WuP;
                                    break;

                                case A2LC_STIMULATION5BAUD:
                                    K_LINE.StimulationMode = KWP_STIMULATION_MODE._5Baud;
                                    break;
                            }
                            K_LINE.ECUAddress = (ushort)parameterList[p++].parse2IntVal();
                            K_LINE.TesterAddress = (ushort)parameterList[p++].parse2IntVal();
                            break;
                    }
                }
            }
            else
            {
                // In the older layout the second token already read is the ECU address itself, so
                // the tester address is the next unread token.
                ECUAddress = (ushort)str.parse2IntVal();
                TesterAddress = (ushort)parameterList[p++].parse2IntVal();
                // Only the 5-baud token selects 5-baud stimulation; any other token means wake-up.
                StimulationMode = parameterList[p++] == A2LC_STIMULATION5BAUD ? KWP_STIMULATION_MODE._5Baud : KWP_STIMULATION_MODE._WuP;
                ByteOrder = parameterList[p++].parseEnum<BYTEORDER_TYPE>(parser, this, false);
                // Only an exact "1" counts as true, so any other token leaves the flag false.
                StartDiagWithoutBdSwitch = parameterList[p++] == "1";
                ProjectBaseAdress = (uint)parameterList[p++].parse2IntVal();
                // These lists are local to the older layout, because only it has BAUD_DEF and
                // TIME_DEF sections.
                var bauds = new List<BAUD_DEF>();
                var times = new List<KWP_TIME_DEF>();
                while(p < parameterList.Count)
                {
                    var keyword = parameterList[p++];
                    switch (keyword)
                    {
                        case A2LC_DATA_SERAM:
                            SERAM = new KWP_SERAM();
                            // Tokens are read in the order A, O, U, E, which differs from the
                            // order the properties are declared in KWP_SERAM.
                            SERAM.A = (uint)parameterList[p++].parse2IntVal();
                            SERAM.O = (uint)parameterList[p++].parse2IntVal();
                            SERAM.U = (uint)parameterList[p++].parse2IntVal();
                            SERAM.E = (uint)parameterList[p++].parse2IntVal();
                            SERAM.AdrFLASH = (uint)parameterList[p++].parse2IntVal();
                            SERAM.AdrRAM = (uint)parameterList[p++].parse2IntVal();
                            if (parameterList[p++] == "1")
                                SERAM.Flags |= KWP_DATA_ACCESS_FLAGS.ReadData;
                            if (parameterList[p++] == "1")
                                SERAM.Flags |= KWP_DATA_ACCESS_FLAGS.VerifyCode;
                            if (parameterList[p++] == "1")
                                SERAM.Flags |= KWP_DATA_ACCESS_FLAGS.ReadCode;
                            if (parameterList[p++] == "1")
                                SERAM.Flags |= KWP_DATA_ACCESS_FLAGS.RWOnlyOnActivePage;
                            break;
                        case A2LC_BAUD_DEF:
                            // Like the security entries, it is added first and filled afterwards
                            // through the same reference.
                            BAUD_DEF baudDef = new BAUD_DEF();
                            bauds.Add(baudDef);
                            baudDef.BaudRate = (uint)parameterList[p++].parse2IntVal();
                            baudDef.DiagMode = (ushort)parameterList[p++].parse2IntVal();
                            baudDef.ik = (ushort)parameterList[p++].parse2IntVal();
                            break;
                        case A2LC_TIME_DEF:
                            KWP_TIME_DEF timeDef = new KWP_TIME_DEF();
                            times.Add(timeDef);
                            // Six timing tokens follow in order: p1Max, p2Min, p2Max, p3Min,
                            // p3Max, p4Min.
                            timeDef.p1Max = (ushort)parameterList[p++].parse2IntVal();
                            timeDef.p2Min = (ushort)parameterList[p++].parse2IntVal();
                            timeDef.p2Max = (ushort)parameterList[p++].parse2IntVal();
                            timeDef.p3Min = (ushort)parameterList[p++].parse2IntVal();
                            timeDef.p3Max = (ushort)parameterList[p++].parse2IntVal();
                            timeDef.p4Min = (ushort)parameterList[p++].parse2IntVal();
                            break;
                        case A2LC_SECURITY_ACCESS:
                            SECURITY_ACCESS access = new SECURITY_ACCESS();
                            accesses.Add(access);
                            access.AccessMode = (ushort)parameterList[p++].parse2IntVal();
                            access.CalcMode = (ushort)parameterList[p++].parse2IntVal();
                            access.Delaytime = (ushort)parameterList[p++].parse2IntVal();
                            break;
                    }
                }
                // Empty lists leave the array properties null rather than holding zero-length
                // arrays.
                if (bauds.Count > 0)
                    BAUD_DEFs = bauds.ToArray();
                if (times.Count > 0)
                    TIME_DEFs = times.ToArray();
            }
            // Runs after both branches, so security sections from either layout reach
            // SECURITY_ACCESSs.
            if (accesses.Count > 0)
                SECURITY_ACCESSs = accesses.ToArray();

            return true;
        }

        /// <summary>
        /// Version is shown as four hex digits, so 0x0101 gives "KWP, Version: 0101".
        /// </summary>
        public override string ToString() => $"KWP, Version: {Version:X4}";

        /// <summary>
        /// One entry per SECURITY_ACCESS section, filled from three tokens in the order access
        /// mode, calculation mode, delay time.
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public sealed class SECURITY_ACCESS
        {
            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            public ushort AccessMode { get; set; }

            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            public ushort CalcMode { get; set; }

            [XmlAttribute]
            public ushort Delaytime { get; set; }
        }

        /// <summary>
        /// One entry per BAUD_DEF section, filled from three tokens: baud rate, diagnostic mode,
        /// then ik.
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public sealed class BAUD_DEF
        {
            [XmlAttribute]
            public uint BaudRate { get; set; }

            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            public ushort DiagMode { get; set; }

            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            public uint ik { get; set; }
        }

        /// <summary>
        /// Filled by the older layout's SERAM section from six address tokens followed by four flag
        /// tokens.
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public sealed class KWP_SERAM
        {
            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            public uint A { get; set; }

            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            public uint U { get; set; }

            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            public uint O { get; set; }

            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            public uint E { get; set; }

            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            public uint AdrFLASH { get; set; }

            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            public uint AdrRAM { get; set; }

            [XmlAttribute]
            public KWP_DATA_ACCESS_FLAGS Flags { get; set; }
        }

        /// <summary>
        /// The newer layout's counterpart of KWP_SERAM: the same FLASH and RAM addresses and flags,
        /// without the A, O, U and E values.
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public sealed class KWP_DATA_ACCESS
        {
            [XmlAttribute]
            public uint AdrFLASH { get; set; }

            [XmlAttribute]
            public uint AdrRAM { get; set; }

            [XmlAttribute]
            public KWP_DATA_ACCESS_FLAGS Flags { get; set; }
        }

        /// <summary>
        /// The newer layout's counterpart of the top-level StimulationMode, ECUAddress and
        /// TesterAddress.
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public sealed class KWP_K_LINE
        {
            [XmlAttribute]
            public KWP_STIMULATION_MODE StimulationMode { get; set; }

            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            public ushort ECUAddress { get; set; }

            [XmlAttribute]
            [TypeConverter(typeof(TCHexType))]
            public ushort TesterAddress { get; set; }
        }
    }
}
