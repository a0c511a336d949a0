using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// The PROTOCOL_LAYER keyword describes the configuration of the XCP protocol layer.
    /// </summary>
    public sealed class A2LXCP_PROTOCOL_LAYER : A2LXCP_NODE
    {
        /// <summary>
        /// Protocol timing parameters [T1..T7] in ms.
        /// <para>For default values see ASAP2 specification.</para>
        /// </summary>
        [Category("Data")]
        public UInt16[] Timings { get; set; } = new UInt16[7];

        /// <summary>
        /// Indicates the maximum length of a CTO packet in bytes.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        [Description("Indicates the maximum length of a CTO packet in bytes.")]
        public byte MaxCTO { get; set; } = byte.MaxValue;

        /// <summary>
        /// Indicates the maximum length of a DTO packet in bytes.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        [Description("Indicates the maximum length of a DTO packet in bytes.")]
        public UInt16 MaxDTO { get; set; } = ushort.MaxValue;

        /// <summary>
        /// Overrules MaxDTO for STIM use case.
        /// </summary>
        [XmlAttribute]
        [Category("Data.XCPpLus")]
        [TypeConverter(typeof(TCHexType))]
        [Description("Overrules MaxDTO for STIM use case.")]
        public UInt16 MaxDTOStim { get; set; } = ushort.MaxValue;

        /// <summary>
        /// Allowed optional commands
        /// </summary>
        [Category("Data")]
        [Description("Allowed optional commands")]
        [ReadOnly(true)]
        public OptionalCommandSet OptionalCmds { get; set; } = new OptionalCommandSet();


        /// <summary>
        /// Default constructor for serialization.
        /// </summary>
        public A2LXCP_PROTOCOL_LAYER() { }

        /// <summary>
        /// Creates an XCP Protocol Layer instance by merging the common node with a specific node.
        /// </summary>
        internal A2LXCP_PROTOCOL_LAYER(A2LXCP_PROTOCOL_LAYER common, A2LXCP_PROTOCOL_LAYER src) : base(src, src.Parent)
        {
            Version = src.Version;
            // The timing array is assigned by reference, so the merged node and the device node
            // share the same seven values.
            Timings = src.Timings;
            MaxCTO = src.MaxCTO;
            MaxDTO = src.MaxDTO;
            MaxDTOStim = src.MaxDTOStim;
            CommModeBasic = src.CommModeBasic;
            // Block mode NotSet means the device node declared no COMM_MODE_SUPPORTED, so the
            // shared defaults are taken as a whole; the struct is never merged field by field.
            CommModesSupported = src.CommModesSupported.CommMode == XCP_BLOCK_MODE.NotSet ? common.CommModesSupported : src.CommModesSupported;
            // A null or empty seed-and-key name in the device node falls back to the shared name,
            // so the device can override the function but cannot clear it.
            SeedAndKeyExternalFunction = string.IsNullOrEmpty(src.SeedAndKeyExternalFunction) ? common.SeedAndKeyExternalFunction : src.SeedAndKeyExternalFunction;
            // The result starts from the shared optional commands and the device commands are
            // added on top; duplicates collapse in the set, so the union can only grow and nothing
            // shared can be removed.
            OptionalCmds = new OptionalCommandSet(common.OptionalCmds.ToList());
            foreach (var item in src.OptionalCmds)
                OptionalCmds.Add(item);
        }

        /// <summary>
        /// Creates a copy of an XCP Protocol Layer instance.
        /// </summary>
        internal A2LXCP_PROTOCOL_LAYER(A2LXCP_PROTOCOL_LAYER src)
        {
            Version = src.Version;
            // The timing array is shared with the source rather than copied, while the optional
            // command set below gets its own copy.
            Timings = src.Timings;
            MaxCTO = src.MaxCTO;
            MaxDTO = src.MaxDTO;
            MaxDTOStim = src.MaxDTOStim;
            CommModeBasic = src.CommModeBasic;
            CommModesSupported = src.CommModesSupported;
            SeedAndKeyExternalFunction = src.SeedAndKeyExternalFunction;
            OptionalCmds = new OptionalCommandSet(src.OptionalCmds.ToList());
        }

        internal A2LXCP_PROTOCOL_LAYER(int startLine) : base(startLine) { }

        /// <summary>
        /// XCP protocol layer version.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [TypeConverter(typeof(TCHexType))]
        public UInt16 Version { get; set; }

        /// <summary>
        /// The byte order: Intel or Motorola format 
        /// </summary>
        [XmlIgnore]
        [Category("Data")]
        [TypeConverter(typeof(TCByteOrder))]
        public BYTEORDER_TYPE ByteOrder
        {
            get
            {
                // Only the BigEndian flag decides the byte order; any other bits set in
                // CommModeBasic do not affect it.
                return (CommModeBasic & CommModeBasic.BigEndian) > 0 ? BYTEORDER_TYPE.MSB_FIRST : BYTEORDER_TYPE.MSB_LAST;
            }
        }

        /// <summary>
        /// Basic communication mode (byte order and address granularity).
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [DefaultValue(CommModeBasic.NotSet)]
        public CommModeBasic CommModeBasic { get; set; }

        /// <summary>
        /// Supported communication modes
        /// </summary>
        [Category("Data")]
        [Description("Supported communication modes")]
        public XCPCommModes CommModesSupported { get; set; }

        /// <summary>
        /// Name of the Seed&amp;Key function including file extension without path.
        /// </summary>
        [XmlAttribute]
        [Category("Data")]
        [Description("Name of the Seed&Key function including file extension without path.")]
        public string SeedAndKeyExternalFunction { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            int i = startIndex;
            // The positional fields (version, T1 to T7, MaxCTO, MaxDTO) must come first and in
            // this exact order, since i only ever moves forward.
            Version = (ushort)parameterList[i++].parse2IntVal();
            Timings[0] = (ushort)parameterList[i++].parse2IntVal();
            Timings[1] = (ushort)parameterList[i++].parse2IntVal();
            Timings[2] = (ushort)parameterList[i++].parse2IntVal();
            Timings[3] = (ushort)parameterList[i++].parse2IntVal();
            Timings[4] = (ushort)parameterList[i++].parse2IntVal();
            Timings[5] = (ushort)parameterList[i++].parse2IntVal();
            Timings[6] = (ushort)parameterList[i++].parse2IntVal();
            // Values above 255 are clamped to byte.MaxValue instead of wrapping on the cast, e.g.
            // 300 becomes 255, not 44.
            MaxCTO = (byte)Math.Min(parameterList[i++].parse2IntVal(), byte.MaxValue);
            MaxDTO = (ushort)Math.Min(parameterList[i++].parse2IntVal(), ushort.MaxValue);
            // The loop runs up to and including the last entry, so the final parameter is also
            // read as a keyword.
            while (i < parameterList.Count)
            {
                // Unknown tokens fall through the switch and are skipped one at a time, which
                // keeps parsing aligned with the known keywords.
                switch (parameterList[i++])
                {
                    case A2LC_MSB_FIRST:
                        CommModeBasic |= CommModeBasic.BigEndian;
                        break;
                    case A2LC_MSB_LAST:
                        // MSB_LAST clears the flag, so when both byte order keywords appear the
                        // last one wins.
                        CommModeBasic &= ~CommModeBasic.BigEndian;
                        break;
                    case A2LC_ADR_GRAN_BYTE:
                        // ORing with NotSet leaves the value unchanged, so byte granularity is
                        // simply the absence of the WORD and DWORD flags.
                        CommModeBasic |= CommModeBasic.NotSet;
                        break;
                    case A2LC_ADR_GRAN_WORD:
                        // Granularity flags are only ever added, never cleared, so a later keyword
                        // cannot undo an earlier WORD or DWORD.
                        CommModeBasic |= CommModeBasic.AddressGranularityWORD;
                        break;
                    case A2LC_ADR_GRAN_DWORD:
                        CommModeBasic |= CommModeBasic.AddressGranularityDWORD;
                        break;
                    case A2LC_OPTIONAL_CMD:
                        // Keywords that carry a value take the next entry as that value and step
                        // over it.
                        OptionalCmds.Add(parameterList[i++]);
                        break;
                    case A2LC_SK_EXT_FUNC:
                        SeedAndKeyExternalFunction = parameterList[i++];
                        break;
                    case A2LC_COMM_MODE_SUPPORTED:
                        // The helper moves i past everything it consumes and leaves it on the
                        // first token that is not a block mode.
                        CommModesSupported = A2LXCP_NODE.getCommModes(this, parser, ref parameterList, ref i);
                        break;
                    case A2LC_MAX_DTO_STIM:
                        // Like MaxDTO, values above 65535 are clamped rather than wrapped.
                        MaxDTOStim = (ushort)Math.Min(parameterList[i++].parse2IntVal(), ushort.MaxValue);
                        break;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// XCP communication modes.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public struct XCPCommModes
    {
        /// <summary>
        /// Supported communication mode. Only one property ("BLOCK" and/or "INTERLEAVED").
        /// </summary>
        [XmlAttribute]
        [DefaultValue(XCP_BLOCK_MODE.STANDARD)]
        public XCP_BLOCK_MODE CommMode { get; set; }

        /// <summary>
        /// Communication Mode "BLOCK" is mandatory.
        /// <para>The XCP slave has a master block transfer capability.</para>
        /// <para>It can transmit MaxBS data packets before waiting for a CMD_ACK response.</para>
        /// <para>0: no limitation.</para>
        /// </summary>
        [XmlAttribute]
        [DefaultValue(typeof(byte), "0")]
        public byte MaxBS { get; set; }

        /// <summary>
        /// Communication Mode "BLOCK" is mandatory.
        /// <para>The XCP slave has a master block transfer capability.</para>
        /// <para>It can transmit data packets with a minimum separation time of MinST/10 ms.</para>
        /// <para>0: no limitation.</para>
        /// </summary>
        [XmlAttribute]
        [DefaultValue(typeof(byte), "0")]
        public byte MinST { get; set; }

        /// <summary>
        /// Communication Mode "INTERLEAVED" is mandatory.
        /// <para>For interleaved data transfer it's the maximum number of interleaved DTO that the XCP slave can queue.</para>
        /// <para>0, 1: single interleaved command mode.</para>
        /// </summary>
        [XmlAttribute]
        [DefaultValue(typeof(byte), "0")]
        public byte QueueSize { get; set; }
    }

    /// <summary>
    /// Simple Hash list of optional XCP commands.
    /// </summary>
    public sealed class OptionalCommandSet : HashSet<string>
    {
        /// <summary>
        /// Creates an empty optional command set.
        /// </summary>
        public OptionalCommandSet() { }

        /// <summary>
        /// Creates an overriden copy of a optional command set.
        /// </summary>
        internal OptionalCommandSet(IEnumerable<string> src) : base(src) { }

        /// <summary>
        /// Converts the value of this instance to its equivalent string representation.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var item in this)
                sb.Append(item + "\n");
            // Each item is followed by a newline, so the trailing one is removed; an empty set
            // gives an empty string.
            if (sb.Length > 0)
                sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }
    }
}
