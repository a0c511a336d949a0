/*
 * Holds the parsed contents of the KWP2000 interface blocks found in an ASAP2 description. Each
 * node class turns a flat list of string tokens into typed properties through onInitFromParameter.
 * Parsing starts at startIndex and moves one cursor, parsedArguments, forward through the list. A
 * fixed run of scalar values comes first, then any optional keyword-led blocks. Byte blocks are
 * collected into lists and stored as arrays only when they got at least one value, so an absent
 * block leaves its property null. Those properties then serve XML serialization and property-grid
 * display through their attributes.
 */
using bravelia.Helpers;
using bravelia.ASAP2.Helpers;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
namespace bravelia.ASAP2.KWP
{
    #region types
    /// <summary>
    /// One set of KWP timing values. The expandable converter lets a property grid open each entry
    /// of A2LKWP_TIME_DEF.TimeDefs and show its six values.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
    public sealed class KWP_TIME_DEF
    {
        /// <summary>
        /// A2LKWP_TIME_DEF fills the six values in the order they are declared here, p1Max first
        /// and p4Min last, so that order must match the token order.
        /// </summary>
        public ushort p1Max { get; set; }
        public ushort p2Min { get; set; }
        public ushort p2Max { get; set; }
        public ushort p3Min { get; set; }
        public ushort p3Max { get; set; }
        public ushort p4Min { get; set; }
    }
    #endregion
    #region nodes
    /// <summary>
    /// Common base for all KWP nodes. It adds only the two message constants and passes the source
    /// start line on to A2LNODE.
    /// </summary>
    public abstract class A2LKWP_NODE : A2LNODE
    {
        /// <summary>
        /// Protected constants, so derived nodes can share these texts for the parts valid below
        /// v2000 and from v2000 on.
        /// </summary>
        protected const string mV10XXValid = "Only valid if version is smaller v2000";
        protected const string mV20XXValid = "Only valid if version is equal or greater v2000";

        internal A2LKWP_NODE(int startLine) : base(startLine) { }
    }
    /// <summary>
    /// Base for KWP nodes that carry a sub type. It derives a display name from that sub type and
    /// files the node as IF_DATA.
    /// </summary>
    public abstract class A2LKWP_NAMEDNODE : A2LKWP_NODE
    {
        protected A2LKWP_NAMEDNODE(A2LNODE parent, int startLine, int endLine, A2LType subType) : base(startLine)
        {
            Parent = parent;
            // Type is fixed to IF_DATA whatever sub type is passed in; only SubType tells the
            // derived nodes apart.
            Type = A2LType.IF_DATA;
            EndLine = endLine;
            SubType = subType;
        }
        /// <summary>
        /// The getter rebuilds the name from SubType on every read, so a SubType of X reads as
        /// "ASAP1B_KWP2000 X". A value given to the setter goes to base.Name, but this getter does
        /// not return it.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        [System.ComponentModel.Category("Data")]
        [System.ComponentModel.Description("The unique name of the A2LKWP_NAMEDNODE.")]
        [System.ComponentModel.ReadOnly(true)]
        public sealed override string Name { get { return "ASAP1B_KWP2000 " + SubType.ToString(); } set { base.Name = value; } }
        [System.Xml.Serialization.XmlAttribute]
        [System.ComponentModel.Category("Data")]
        public A2LType SubType { get; set; }
    }

    /// <summary>
    /// The K-line settings: a stimulation mode and two addresses, read as three fixed tokens.
    /// </summary>
    public sealed class A2LKWP_K_LINE : A2LKWP_NODE
    {
        internal A2LKWP_K_LINE(int startLine) : base(startLine) { }

        /// <summary>
        /// DefaultValue only tells the XML serializer and designers which value to leave out. It
        /// does not set the starting value of the property.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "StimulationMode")]
        [System.ComponentModel.Category("Data")]
        [System.ComponentModel.DefaultValue(KWP_STIMULATION_MODE._WuP)]
        public KWP_STIMULATION_MODE StimulationMode { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "ECUAddress")]
        [System.ComponentModel.TypeConverter(typeof(TCHexType))]
        [System.ComponentModel.Category("Data")]
        public ushort ECUAddress { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "TesterAddress")]
        [System.ComponentModel.TypeConverter(typeof(TCHexType))]
        [System.ComponentModel.Category("Data")]
        public ushort TesterAddress { get; set; }

        /// <summary>
        /// Reads exactly three tokens from startIndex, in the order mode, ECU address, tester
        /// address. Tokens after them are ignored.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int parsedArguments = startIndex;

            // The enum members carry a leading underscore, so a token such as WuP is turned into
            // _WuP before the lookup.
            StimulationMode = bravelia.ASAP2.Helpers.Extensions.parseEnum<KWP_STIMULATION_MODE>("_" + parameterList[parsedArguments++], parser, this, false);
            // The parsed number is narrowed to 16 bits for the ushort address.
            ECUAddress = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
            TesterAddress = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);

            return true;
        }
    }
    /// <summary>
    /// The diagnostic baud settings: a baud rate and a diag mode, followed by an optional block of
    /// BD_PARA bytes.
    /// </summary>
    public sealed class A2LKWP_DIAG_BAUD : A2LKWP_NODE
    {
        internal A2LKWP_DIAG_BAUD(int startLine) : base(startLine) { }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "Baudrate")]
        [System.ComponentModel.Category("Data")]
        public uint Baudrate { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "DiagMode")]
        [System.ComponentModel.TypeConverter(typeof(TCHexType))]
        [System.ComponentModel.Category("Data")]
        public ushort DiagMode { get; set; }

        /// <summary>
        /// No XmlAttribute here, so the XML serializer writes this array as a child element. It
        /// stays null when no bytes were given.
        /// </summary>
        [System.ComponentModel.Category("Data")]
        public byte[] BD_PARA { get; set; }

        /// <summary>
        /// Reads two fixed values, then walks the rest of the tokens. Only numbers that follow the
        /// A2LC_BD_PARA marker become bytes.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int parsedArguments = startIndex;

            Baudrate = (uint)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
            DiagMode = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);

            // bdPara holds the result. bdParaCharacteristics points at it only once the marker has
            // been seen.
            List<byte> bdPara = new List<byte>();
            // While this is null, any numeric token is skipped. So values before the marker are
            // dropped, not stored.
            List<byte> bdParaCharacteristics = null;
            while (parsedArguments < parameterList.Count)
            {
                // The cursor moves on before the case is chosen. That is why the default branch
                // reads the current token at parsedArguments - 1.
                switch (parameterList[parsedArguments++])
                {
                    case A2LC_BD_PARA:
                        bdParaCharacteristics = bdPara;
                        break;
                    default:
                        // Example: for the tokens 9600 0x81 BD_PARA 1 2, the first two fill
                        // Baudrate and DiagMode, and BD_PARA becomes [1, 2].
                        if (bdParaCharacteristics != null)
                        {
                            bdParaCharacteristics.Add((byte)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments - 1]));
                        }
                        break;
                }
            }
            // Converting only when the list has values keeps BD_PARA null rather than an empty
            // array.
            if (bdPara.Count > 0)
            {
                BD_PARA = bdPara.ToArray();
            }
            return true;
        }
    }
    /// <summary>
    /// Page switching settings: a mode, then up to three optional byte blocks, each led by its own
    /// marker.
    /// </summary>
    public sealed class A2LKWP_PAGE_SWITCH : A2LKWP_NODE
    {
        internal A2LKWP_PAGE_SWITCH(int startLine) : base(startLine) { }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "Mode")]
        [System.ComponentModel.Category("Data")]
        public KWP_PAGE_SWITCH_MODE Mode { get; set; }
        /// <summary>
        /// Unlike the two arrays below, this array has an XmlAttribute.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "ESCAPE_CODE_PARA_SET")]
        [System.ComponentModel.Category("Data")]
        public byte[] ESCAPE_CODE_PARA_SET { get; set; }

        [System.ComponentModel.Category("Data")]
        public byte[] ESCAPE_CODE_PARA_GET { get; set; }

        [System.ComponentModel.Category("Data")]
        public byte[] PAGE_CODE { get; set; }

        /// <summary>
        /// Reads the mode, then sorts the numbers that follow into blocks. Each marker picks the
        /// list that the next numbers go to.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int parsedArguments = startIndex;

            // No underscore is added here, so the token must match a KWP_PAGE_SWITCH_MODE member
            // name as written.
            Mode = bravelia.ASAP2.Helpers.Extensions.parseEnum<KWP_PAGE_SWITCH_MODE>(parameterList[parsedArguments++], parser, this, false);

            List<byte> escapeParaGet = new List<byte>();
            List<byte> escapeParaSet = new List<byte>();
            List<byte> pageCode = new List<byte>();
            // Holds the target list. It stays null until the first marker, so numbers before any
            // marker are discarded.
            List<byte> parseCharacteristics = null;
            while (parsedArguments < parameterList.Count)
            {
                // A marker may appear more than once. Each repeat points back at the same list, so
                // the values of both runs are joined in order.
                switch (parameterList[parsedArguments++])
                {
                    case A2LC_ESCAPE_CODE_PARA_GET:
                        parseCharacteristics = escapeParaGet;
                        break;
                    case A2LC_ESCAPE_CODE_PARA_SET:
                        parseCharacteristics = escapeParaSet;
                        break;
                    case A2LC_PAGE_CODE:
                        parseCharacteristics = pageCode;
                        break;
                    default:
                        // Example: for PAGE_CODE 1 ESCAPE_CODE_PARA_GET 2 3, PAGE_CODE becomes [1]
                        // and ESCAPE_CODE_PARA_GET becomes [2, 3].
                        if (parseCharacteristics != null)
                        {
                            parseCharacteristics.Add((byte)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments - 1]));
                        }
                        break;
                }
            }

            // Each block becomes an array only if it got bytes. A block that was never named stays
            // null.
            if (escapeParaGet.Count > 0)
            {
                ESCAPE_CODE_PARA_GET = escapeParaGet.ToArray();
            }

            if (escapeParaSet.Count > 0)
            {
                ESCAPE_CODE_PARA_SET = escapeParaSet.ToArray();
            }

            if (pageCode.Count > 0)
            {
                PAGE_CODE = pageCode.ToArray();
            }
            return true;
        }
    }
    /// <summary>
    /// Routine parameters: a result kind and a local routine number, followed by optional
    /// RNC_RESULT bytes.
    /// </summary>
    public sealed class A2LKWP_ROUTINE_PARA : A2LKWP_NODE
    {
        internal A2LKWP_ROUTINE_PARA(int startLine) : base(startLine) { }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "Result")]
        [System.ComponentModel.Category("Data")]
        [System.ComponentModel.DefaultValue(KWP_FLASH_RESULT.RequestRoutineResults)]
        public KWP_FLASH_RESULT Result { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "LocalRoutineNo")]
        [System.ComponentModel.Category("Data")]
        public ushort LocalRoutineNo { get; set; }

        [System.ComponentModel.Category("Data")]
        public byte[] RNC_RESULT { get; set; }

        /// <summary>
        /// Reads the result enum and the routine number, then collects the numbers that follow the
        /// A2LC_RNC_RESULT marker.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int parsedArguments = startIndex;

            Result = bravelia.ASAP2.Helpers.Extensions.parseEnum<KWP_FLASH_RESULT>(parameterList[parsedArguments++], parser, this, false);
            LocalRoutineNo = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);

            List<byte> rncResult = new List<byte>();
            // This starts as its own list, not null. Numbers before the marker are added to it,
            // but they are never copied into RNC_RESULT.
            List<byte> rncResultCharacteristics = new List<byte>();
            while (parsedArguments < parameterList.Count)
            {
                switch (parameterList[parsedArguments++])
                {
                    case A2LC_RNC_RESULT:
                        rncResultCharacteristics = rncResult;
                        break;
                    default:
                        // The null-conditional call does nothing only while the target is null.
                        // Here the target starts non-null, so the call always adds.
                        rncResultCharacteristics?.Add((byte)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments - 1]));
                        break;
                }
            }
            // Only the values gathered after the marker reach the property. For 5 RNC_RESULT 7 8,
            // RNC_RESULT is [7, 8].
            if (rncResult.Count > 0)
            {
                RNC_RESULT = rncResult.ToArray();
            }
            return true;
        }
    }
    /// <summary>
    /// The CAN addressing: two CAN identifiers read in the order ECU, then tester.
    /// </summary>
    public sealed class A2LKWP_ADDRESS : A2LKWP_NODE
    {
        internal A2LKWP_ADDRESS(int startLine) : base(startLine) { }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "CANIdECU")]
        [System.ComponentModel.TypeConverter(typeof(TCHexType))]
        [System.ComponentModel.Category("Data")]
        public uint CANIdECU { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "CANIdTester")]
        [System.ComponentModel.TypeConverter(typeof(TCHexType))]
        [System.ComponentModel.Category("Data")]
        public uint CANIdTester { get; set; }

        /// <summary>
        /// Reads exactly two tokens and narrows each to 32 bits. Any later tokens are ignored.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int parsedArguments = startIndex;

            CANIdECU = (uint)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
            CANIdTester = (uint)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);

            return true;
        }
    }
    /// <summary>
    /// Timing sets. Any number of KWP_TIMING and USDTP_TIMING groups may appear, in any order.
    /// </summary>
    public sealed class A2LKWP_TIME_DEF : A2LKWP_NODE
    {
        internal A2LKWP_TIME_DEF(int startLine) : base(startLine) { }

        /// <summary>
        /// Entries keep the order in which their groups appear in the source. The array stays null
        /// when there was none.
        /// </summary>
        [System.ComponentModel.Category("Data")]
        public KWP_TIME_DEF[] TimeDefs { get; set; }

        [System.ComponentModel.Category("Data")]
        public KWP_USDTP_TIMING[] USDTPTimings { get; set; }


        /// <summary>
        /// Scans every token from startIndex. Each group keyword takes a fixed number of values
        /// that follow it.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int parsedArguments = startIndex;

            List<KWP_TIME_DEF> kwpTimeDef = new List<KWP_TIME_DEF>();
            List<KWP_USDTP_TIMING> kwp_usdtpTiming = new List<KWP_USDTP_TIMING>();
            // Tokens that are neither keyword nor part of a group are passed over without error.
            while (parsedArguments < parameterList.Count)
            {
                switch (parameterList[parsedArguments++])
                {
                    case "KWP_TIMING":
                        // Object initializers run in the order they are written, so the six values
                        // that follow are assigned p1Max through p4Min. For example, KWP_TIMING 0
                        // 25 50 55 5000 5 gives p1Max 0 and p4Min 5.
                        kwpTimeDef.Add(new KWP_TIME_DEF()
                        {
                            p1Max = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]),
                            p2Min = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]),
                            p2Max = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]),
                            p3Min = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]),
                            p3Max = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]),
                            p4Min = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]),
                        });
                        break;
                    // Takes three values in the order AS, BS, CD.
                    case "USDTP_TIMING":
                        kwp_usdtpTiming.Add(new KWP_USDTP_TIMING()
                        {
                            AS = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]),
                            BS = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]),
                            CD = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]),
                        });
                        break;
                    default:
                        break;
                }
            }

            // Both lists are turned into arrays on their own. A source with only USDTP_TIMING
            // groups leaves TimeDefs null.
            if (kwpTimeDef.Count > 0)
            {
                TimeDefs = kwpTimeDef.ToArray();
            }

            if (kwp_usdtpTiming.Count > 0)
            {
                USDTPTimings = kwp_usdtpTiming.ToArray();
            }
            return true;
        }
    }
    /// <summary>
    /// Settings for copying FLASH to RAM: a mode, a diag mode byte, and optional COPY_PARA bytes.
    /// </summary>
    public sealed class A2LKWP_COPY : A2LKWP_NODE
    {
        internal A2LKWP_COPY(int startLine) : base(startLine) { }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "FLASHToRAMMode")]
        [System.ComponentModel.Category("Data")]
        [System.ComponentModel.DefaultValue(KWP_COPY_MODE.RAM_InitByECU)]
        public KWP_COPY_MODE FLASHToRAMMode { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "FLASHToRAMDiagMode")]
        [System.ComponentModel.TypeConverter(typeof(TCHexType))]
        [System.ComponentModel.Category("Data")]
        public byte FLASHToRAMDiagMode { get; set; }

        [System.ComponentModel.Category("Data")]
        public byte[] COPY_PARA { get; set; }

        /// <summary>
        /// Reads two fixed values. Then, only if the next token equals A2LC_COPY_PARA, it reads
        /// every token after it as a byte.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int parsedArguments = startIndex;

            FLASHToRAMMode = bravelia.ASAP2.Helpers.Extensions.parseEnum<KWP_COPY_MODE>(parameterList[parsedArguments++], parser, this, false);
            // The parsed value is narrowed to a single byte.
            FLASHToRAMDiagMode = (byte)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);

            // The ++ runs whenever a token remains, even when the match fails. If the token is not
            // the marker, it is consumed and nothing further is parsed.
            if (parsedArguments < parameterList.Count && parameterList[parsedArguments++] == A2LC_COPY_PARA)
            {
                List<byte> bytes = new List<byte>();
                // After the marker, every remaining token is taken as a number. No other keyword
                // ends this block.
                while (parsedArguments < parameterList.Count)
                {
                    bytes.Add((byte)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]));
                }
                if (bytes.Count > 0)
                {
                    COPY_PARA = bytes.ToArray();
                }
            }
            return true;
        }
    }
    /// <summary>
    /// Settings for writing RAM to FLASH. This class is not sealed, because A2LKWP_FLASH_COPY
    /// extends it with the copy-back fields.
    /// </summary>
    public class A2LKWP_FLASH : A2LKWP_NODE
    {
        internal A2LKWP_FLASH(int startLine) : base(startLine) { }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "RAMToFLASHMode")]
        [System.ComponentModel.Category("Data")]
        [System.ComponentModel.DefaultValue(KWP_FLASH_MODE.TOOLFLASHBACK)]
        public KWP_FLASH_MODE RAMToFLASHMode { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "RAMToFLASHRoutineNo")]
        [System.ComponentModel.Category("Data")]
        public ushort RAMToFLASHRoutineNo { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "Result")]
        [System.ComponentModel.Category("Data")]
        [System.ComponentModel.DefaultValue(KWP_FLASH_RESULT.RequestRoutineResults)]
        public KWP_FLASH_RESULT Result { get; set; }

        [System.ComponentModel.Category("Data")]
        public byte[] COPY_FRAME { get; set; }

        [System.ComponentModel.Category("Data")]
        public byte[] RNC_RESULT { get; set; }

        [System.ComponentModel.Category("Data")]
        public byte[] COPY_PARA { get; set; }

        /// <summary>
        /// Reads three fixed values: mode, routine number and result. Then it splits the numbers
        /// that follow among the COPY_FRAME, RNC_RESULT and COPY_PARA markers.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int parsedArguments = startIndex;

            RAMToFLASHMode = bravelia.ASAP2.Helpers.Extensions.parseEnum<KWP_FLASH_MODE>(parameterList[parsedArguments++], parser, this, false);
            RAMToFLASHRoutineNo = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
            // Result comes third, after the routine number. That order must match the token order
            // in the source.
            Result = bravelia.ASAP2.Helpers.Extensions.parseEnum<KWP_FLASH_RESULT>(parameterList[parsedArguments++], parser, this, false);

            List<byte> copyFrame = new List<byte>();
            List<byte> rncResult = new List<byte>();
            List<byte> copyPara = new List<byte>();
            // The block that is currently being filled. It is null until the first marker, so
            // leading numbers are discarded.
            List<byte> currentByteArray = null;
            while (parsedArguments < parameterList.Count)
            {
                switch (parameterList[parsedArguments++])
                {
                    case A2LC_COPY_FRAME:
                        currentByteArray = copyFrame;
                        break;
                    case A2LC_RNC_RESULT:
                        currentByteArray = rncResult;
                        break;
                    case A2LC_COPY_PARA:
                        currentByteArray = copyPara;
                        break;
                    default:
                        // Example: for COPY_FRAME 1 2 COPY_PARA 3, COPY_FRAME becomes [1, 2],
                        // COPY_PARA becomes [3], and RNC_RESULT stays null.
                        if (currentByteArray != null)
                        {
                            currentByteArray.Add((byte)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments - 1]));
                        }
                        break;
                }
            }

            // Each array is set only when its list has values, so a block that was not present
            // keeps the property null.
            if (copyFrame.Count > 0)
            {
                COPY_FRAME = copyFrame.ToArray();
            }
            if (rncResult.Count > 0)
            {
                RNC_RESULT = rncResult.ToArray();
            }
            if (copyPara.Count > 0)
            {
                COPY_PARA = copyPara.ToArray();
            }
            return true;
        }
    }
    /// <summary>
    /// The FLASH node combined with a FLASH-to-RAM copy step. It adds two fields that are read
    /// between the fixed FLASH values and the byte blocks.
    /// </summary>
    public sealed class A2LKWP_FLASH_COPY : A2LKWP_FLASH
    {
        internal A2LKWP_FLASH_COPY(int startLine) : base(startLine) { }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "FLASHToRAMMode")]
        [System.ComponentModel.Category("Data")]
        [System.ComponentModel.DefaultValue(KWP_COPY_MODE.RAM_InitByECU)]
        public KWP_COPY_MODE FLASHToRAMMode { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "FLASHToRAMDiagMode")]
        [System.ComponentModel.Category("Data")]
        public byte FLASHToRAMDiagMode { get; set; }

        /// <summary>
        /// Overrides the base parser and does not call it. All fixed values and blocks are parsed
        /// again here, so a change to A2LKWP_FLASH parsing is not picked up by this class.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int parsedArguments = startIndex;

            RAMToFLASHMode = bravelia.ASAP2.Helpers.Extensions.parseEnum<KWP_FLASH_MODE>(parameterList[parsedArguments++], parser, this, false);
            RAMToFLASHRoutineNo = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
            Result = bravelia.ASAP2.Helpers.Extensions.parseEnum<KWP_FLASH_RESULT>(parameterList[parsedArguments++], parser, this, false);
            // The two added fields come as the fourth and fifth tokens, after Result. Only after
            // them do the marker-led byte blocks begin.
            FLASHToRAMMode = bravelia.ASAP2.Helpers.Extensions.parseEnum<KWP_COPY_MODE>(parameterList[parsedArguments++], parser, this, false);
            FLASHToRAMDiagMode = (byte)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);

            List<byte> copyFrame = new List<byte>();
            List<byte> rncResult = new List<byte>();
            List<byte> copyPara = new List<byte>();
            List<byte> currentByteArray = null;
            // The block handling is the same as in A2LKWP_FLASH. A marker picks the target list,
            // and numbers seen before any marker are dropped.
            while (parsedArguments < parameterList.Count)
            {
                switch (parameterList[parsedArguments++])
                {
                    case A2LC_COPY_FRAME:
                        currentByteArray = copyFrame;
                        break;
                    case A2LC_RNC_RESULT:
                        currentByteArray = rncResult;
                        break;
                    case A2LC_COPY_PARA:
                        currentByteArray = copyPara;
                        break;
                    default:
                        if (currentByteArray != null)
                        {
                            currentByteArray.Add((byte)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments - 1]));
                        }
                        break;
                }
            }

            if (copyFrame.Count > 0)
            {
                COPY_FRAME = copyFrame.ToArray();
            }
            if (rncResult.Count > 0)
            {
                RNC_RESULT = rncResult.ToArray();
            }
            if (copyPara.Count > 0)
            {
                COPY_PARA = copyPara.ToArray();
            }
            return true;
        }
    }
    /// <summary>
    /// Checksum settings: a checksum type, an active-page flag, a routine number and a result kind,
    /// followed by optional RNC_RESULT bytes.
    /// </summary>
    public sealed class A2LKWP_CHECKSUM : A2LKWP_NODE
    {
        internal A2LKWP_CHECKSUM(int startLine) : base(startLine) { }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "ChkSumType")]
        [System.ComponentModel.TypeConverter(typeof(TCHexType))]
        [System.ComponentModel.Category("Data")]
        public uint ChkSumType { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "OnlyOnActivePage")]
        [System.ComponentModel.Category("Data")]
        public bool OnlyOnActivePage { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "LocalRoutineNo")]
        [System.ComponentModel.Category("Data")]
        public ushort LocalRoutineNo { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "Result")]
        [System.ComponentModel.Category("Data")]
        [System.ComponentModel.DefaultValue(KWP_FLASH_RESULT.RequestRoutineResults)]
        public KWP_FLASH_RESULT Result { get; set; }

        [System.ComponentModel.Category("Data")]
        public byte[] RNC_RESULT { get; set; }

        /// <summary>
        /// Reads four fixed tokens in the order type, flag, routine number, result. Then it
        /// collects the numbers that follow the RNC_RESULT marker.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int parsedArguments = startIndex;

            ChkSumType = (uint)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
            // This is an exact text comparison. Only the token 1 gives true; 0, 0x1 or any other
            // text gives false.
            OnlyOnActivePage = parameterList[parsedArguments++] == "1";
            LocalRoutineNo = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
            Result = bravelia.ASAP2.Helpers.Extensions.parseEnum<KWP_FLASH_RESULT>(parameterList[parsedArguments++], parser, this, false);

            List<byte> rncResult = new List<byte>();
            // Starts null, so numbers before the marker are skipped by the null-conditional add.
            List<byte> rncResultCharacteristics = null;
            while (parsedArguments < parameterList.Count)
            {
                switch (parameterList[parsedArguments++])
                {
                    case A2LC_RNC_RESULT:
                        rncResultCharacteristics = rncResult;
                        break;
                    default:
                        rncResultCharacteristics?.Add((byte)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments - 1]));
                        break;
                }
            }
            if (rncResult.Count > 0)
            {
                RNC_RESULT = rncResult.ToArray();
            }
            return true;
        }
    }
    /// <summary>
    /// The CAN bus settings: six fixed timing values, then the optional NETWORK_LIMITS and
    /// START_STOP groups.
    /// </summary>
    public sealed class A2LKWP_CAN : A2LKWP_NODE
    {
        internal A2LKWP_CAN(int startLine) : base(startLine) { }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "Baudrate")]
        [System.ComponentModel.Category("Data")]
        public uint Baudrate { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "SamplePoints")]
        [System.ComponentModel.Category("Data")]
        public byte SamplePoints { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "SampleCount")]
        [System.ComponentModel.Category("Data")]
        public byte SampleCount { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "BTLCycles")]
        [System.ComponentModel.Category("Data")]
        public byte BTLCycles { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "SJWLength")]
        [System.ComponentModel.Category("Data")]
        public byte SJWLength { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "SyncEdge")]
        [System.ComponentModel.Category("Data")]
        public byte SyncEdge { get; set; }

        /// <summary>
        /// Stays null unless the A2LC_NETWORK_LIMITS marker appears.
        /// </summary>
        [System.ComponentModel.Category("Data")]
        public NETWORK_LIMITS NetworkLimits { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "StartStopRoutineNo")]
        [System.ComponentModel.Category("Data")]
        public ushort StartStopRoutineNo { get; set; }

        /// <summary>
        /// Reads six fixed values, each after the first narrowed to a byte. Then it scans for the
        /// two optional groups.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int parsedArguments = startIndex;

            Baudrate = (uint)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
            SamplePoints = (byte)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
            SampleCount = (byte)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
            BTLCycles = (byte)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
            SJWLength = (byte)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
            SyncEdge = (byte)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);

            // The switch has no default branch, so any other token is skipped silently.
            while (parsedArguments < parameterList.Count)
            {
                switch (parameterList[parsedArguments++])
                {
                    // Takes two values, WFT_MAX as a byte and then XDL_MAX as a ushort. A second
                    // group replaces the first.
                    case A2LC_NETWORK_LIMITS:
                        NetworkLimits = new NETWORK_LIMITS()
                        {
                            WFT_MAX = (byte)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]),
                            XDL_MAX = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++])
                        };
                        break;
                    // Takes the single value that follows. If the group appears again, its later
                    // value wins.
                    case A2LC_START_STOP:
                        StartStopRoutineNo = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// The two limit values from the NETWORK_LIMITS group, shown as an expandable entry in a
        /// property grid.
        /// </summary>
        [System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
        public sealed class NETWORK_LIMITS
        {
            [System.Xml.Serialization.XmlAttribute]
            public byte WFT_MAX { get; set; }
            [System.Xml.Serialization.XmlAttribute]
            [System.ComponentModel.TypeConverter(typeof(TCHexType))]
            public ushort XDL_MAX { get; set; }
        }
    }
    /// <summary>
    /// A measurement source: a long name, a CSE unit, a rate, and an optional QP_BLOB whose layout
    /// depends on its first value.
    /// </summary>
    public sealed class A2LKWP_SOURCE : A2LKWP_NODE
    {
        internal A2LKWP_SOURCE(int startLine) : base(startLine) { }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "NameLong")]
        [System.ComponentModel.Category("Data")]
        public string NameLong { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "CSEUnit")]
        [System.ComponentModel.Category("Data")]
        public short CSEUnit { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "Rate")]
        [System.ComponentModel.Category("Data")]
        public int Rate { get; set; }

        /// <summary>
        /// Stays null unless the first token after the three fixed values equals A2LC_QP_BLOB.
        /// </summary>
        [System.ComponentModel.Category("Data")]
        public QP_BLOB QPBlob { get; set; }

        /// <summary>
        /// Reads three fixed tokens. The long name is taken as the raw token, with no conversion.
        /// </summary>
        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int parsedArguments = startIndex;

            NameLong = parameterList[parsedArguments++];
            CSEUnit = (short)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
            Rate = (int)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);

            // The token after the fixed values is always consumed here. If it is not the QP_BLOB
            // marker, nothing more is read.
            if (parsedArguments < parameterList.Count)
            {
                string qpBlob = parameterList[parsedArguments++];
                if (A2LC_QP_BLOB == qpBlob)
                {
                    QPBlob = new QP_BLOB();
                    qpBlob = parameterList[parsedArguments++];
                    // Plus signs are swapped for underscores so the token can match a
                    // KWP_PHYSICAL_LAYER member name.
                    string s = qpBlob.Replace('+', '_');
                    QPBlob.PhysicalLayer = bravelia.ASAP2.Helpers.Extensions.parseEnum<KWP_PHYSICAL_LAYER>(s, parser, this, false);
                    // A layer above the enum's zero value selects the CAN-style layout of six
                    // values. A zero layer selects the other layout.
                    if (QPBlob.PhysicalLayer > default(KWP_PHYSICAL_LAYER))
                    {
                        QPBlob.MeasuremntMode = bravelia.ASAP2.Helpers.Extensions.parseEnum<KWP_MEASUREMENT_MODE>(parameterList[parsedArguments++], parser, this, false);
                        QPBlob.BlockModeID = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
                        QPBlob.MaxNoOfSignals = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
                        QPBlob.MaxNoOfBytes = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
                        QPBlob.CANId = (uint)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
                        QPBlob.Discriminator = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
                    }
                    else
                    {
                        // In this layout the token that was tried as a physical layer is reread as
                        // the number of samplings. Example: 4 RANDOM 0x10 100 8 gives
                        // NoOfSamplings 4, followed by mode, block id, rate and signal count.
                        QPBlob.NoOfSamplings = (ushort)bravelia.Helpers.Extensions.parse2IntVal(qpBlob);
                        QPBlob.MeasuremntMode = bravelia.ASAP2.Helpers.Extensions.parseEnum<KWP_MEASUREMENT_MODE>(parameterList[parsedArguments++], parser, this, false);
                        QPBlob.BlockModeID = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
                        QPBlob.MaxSamplingRate = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
                        QPBlob.MaxNoOfSignals = (ushort)bravelia.Helpers.Extensions.parse2IntVal(parameterList[parsedArguments++]);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The QP_BLOB contents. Which properties are filled depends on the layout chosen by the
        /// physical layer: NoOfSamplings and MaxSamplingRate belong to one layout, MaxNoOfBytes,
        /// CANId and Discriminator to the other.
        /// </summary>
        [System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
        public sealed class QP_BLOB
        {
            /// <summary>
            /// Left at the enum's zero value when the sampling-count layout was parsed.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute]
            public KWP_PHYSICAL_LAYER PhysicalLayer { get; set; }
            [System.Xml.Serialization.XmlAttribute]
            public ushort NoOfSamplings { get; set; }
            [System.Xml.Serialization.XmlAttribute]
            public KWP_MEASUREMENT_MODE MeasuremntMode { get; set; }
            [System.Xml.Serialization.XmlAttribute]
            [System.ComponentModel.TypeConverter(typeof(TCHexType))]
            public ushort BlockModeID { get; set; }
            [System.Xml.Serialization.XmlAttribute]
            public ushort MaxSamplingRate { get; set; }
            [System.Xml.Serialization.XmlAttribute]
            public ushort MaxNoOfSignals { get; set; }
            [System.Xml.Serialization.XmlAttribute]
            public ushort MaxNoOfBytes { get; set; }
            [System.Xml.Serialization.XmlAttribute]
            [System.ComponentModel.TypeConverter(typeof(TCHexType))]
            public uint CANId { get; set; }
            [System.Xml.Serialization.XmlAttribute]
            public ushort Discriminator { get; set; }
        }
    }
    #endregion
}
