/*
 * Holds and round-trips the settings of a log-by-address access. These are the address and size
 * field lengths, optional request prefix and suffix bytes, and flags for encryption, reversed
 * payload and an address echoed in the response. process reads them from an A2L token list, and
 * write emits them as A2L text before handing off to the base writer. The [XmlAttribute]
 * properties carry the same values through XML serialization. CAN IDs and baud rate come from the
 * inherited global lookups, which ToString uses for its display text.
 */
using bravelia.Comm.CAN;
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace bravelia.ASAP2.BFLASH
{
    public sealed class BFLASH_LOG_BY_ADDRESS : BFLASH_BASE_CONFIG
    {
        // ADDR_FIELD_LEN
        private const string AddrFieldLenKey = "ADDR_FIELD_LEN";
        // SIZE_FIELD_LEN
        private const string SizeFieldLenKey = "SIZE_FIELD_LEN";
        // IS_ENCRYPTED
        private const string IsEncryptedKey = "IS_ENCRYPTED";
        // IS_PAYLOAD_REVERSED
        private const string IsPayloadReversedKey = "IS_PAYLOAD_REVERSED";
        // ADR_IN_RESPONSE
        private const string AdrInResponseKey = "ADR_IN_RESPONSE";
        // PREFIX
        private const string PrefixKey = "PREFIX";
        // SUFFIX
        private const string SuffixKey = "SUFFIX";

        /// <summary>
        /// Both arrays start empty rather than null, so write can test Length directly, and process
        /// always replaces them.
        /// </summary>
        private byte[] prefix = new byte[0];
        private byte[] suffix = new byte[0];
        private byte addrFieldLen;
        private byte sizeFieldLen;        
        private bool isEncrypted;
        private bool isPayloadReversed;
        private bool adrInResponse;

        /// <summary>
        /// 作成
        /// </summary>
        public BFLASH_LOG_BY_ADDRESS()
        {
            Type = A2LType._BF_LOG_BY_ADDRESS;
        }

        /// <summary>
        /// 作成
        /// </summary>
        internal BFLASH_LOG_BY_ADDRESS(int a2lID)
            : base(a2lID)
        {
        }
       
        /// <summary>
        /// Length of the address field
        /// </summary>
        [XmlAttribute]
        [DefaultValue(typeof(byte), "0")]
        public byte AddrFieldLen
        {
            get { return addrFieldLen; }
            set { addrFieldLen = value; }
        }

        /// <summary>
        /// Length of the size field
        /// </summary>
        [XmlAttribute]
        [DefaultValue(typeof(byte), "0")]
        public byte SizeFieldLen
        {
            get { return sizeFieldLen; }
            set { sizeFieldLen = value; }
        }       

        [XmlAttribute]
        [DefaultValue(false)]
        public bool IsEncrypted
        {
            get { return isEncrypted; }
            set { isEncrypted = value; }
        }

        /// <summary>
        /// Reverse the order of bytes in the response payload
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool IsPayloadReversed
        {
            get { return isPayloadReversed; }
            set { isPayloadReversed = value; }
        }

        /// <summary>
        /// Enable address field in response
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool AdrInResponse
        {
            get { return adrInResponse; }
            set { adrInResponse = value; }
        }

        /// <summary>
        /// The Prefix field is added before the address and length fields in the request message.
        /// </summary>
        public byte[] Prefix
        {
            get { return prefix; }
            set { prefix = value; }
        }

        /// <summary>
        /// The Suffix field is added after the Size field in the request.
        /// </summary>
        public byte[] Suffix
        {
            get { return suffix; }
            set { suffix = value; }
        }

        /// <summary>
        /// Scans every token from start to the end in one pass, so keywords may come in any order.
        /// ADDR_FIELD_LEN and SIZE_FIELD_LEN take the following token as their value, and the three
        /// flag keywords only ever set true, never false. PREFIX and SUFFIX choose which list later
        /// unrecognized tokens go into. Example: tokens PREFIX, a, b, ADR_IN_RESPONSE, c, SUFFIX, d
        /// give Prefix {a, b, c} and Suffix {d}, because a flag keyword does not end the
        /// collection.
        /// </summary>
        internal override bool process(A2LParser parser, ref List<string> tokens, int start)
        {
            int i = start;
            string s;
            List<byte> prefixBytes = new List<byte>();
            List<byte> suffixBytes = new List<byte>();
            IList<byte> codes = null;// null means no values;
            while (i < tokens.Count)
            {
                switch (s = tokens[i++])
                {
                    case AddrFieldLenKey:
                        AddrFieldLen = (byte)tokens[i++].parse2IntVal();
                        break;
                    case SizeFieldLenKey:
                        SizeFieldLen = (byte)tokens[i++].parse2IntVal();
                        break;
                    case AdrInResponseKey:
                        AdrInResponse = true;
                        break;
                    case PrefixKey:
                        codes = prefixBytes;
                        break;
                    case SuffixKey:
                        codes = suffixBytes;
                        break;
                    case IsEncryptedKey:
                        IsEncrypted = true;
                        break;
                    case IsPayloadReversedKey:
                        IsPayloadReversed = true;
                        break;
                    // Tokens before the first PREFIX or SUFFIX are dropped. After one of those
                    // keywords, each unrecognized token is parsed as a number, cast to byte and
                    // added to the chosen list.
                    default:
                        if (codes != null)
                        {
                            codes.Add((byte)s.parse2IntVal());
                        }
                        break;
                }
            }
            // Both arrays are replaced even when empty, so if the tokens hold no PREFIX or SUFFIX,
            // any earlier bytes are cleared.
            Prefix = prefixBytes.ToArray();
            Suffix = suffixBytes.ToArray();
            return true;
        }

        /// <summary>
        /// The two length fields are always written, even when zero, while flags and arrays appear
        /// only when set or non-empty. process ignores order, so this sequence reads back to the
        /// same values. Prefix and Suffix must be non-null here, since their Length is read
        /// directly.
        /// </summary>
        internal override void write(StreamWriter streamWriter, int num, int depth, HashSet<string> visited)
        {
            string sp = avq(this, true);
            streamWriter.WriteLine();           
            writeValue(streamWriter, sp, AddrFieldLenKey, toDec((float)AddrFieldLen));
            writeValue(streamWriter, sp, SizeFieldLenKey, toDec((float)SizeFieldLen));
            if (AdrInResponse)
            {
                writeValue(streamWriter, sp, null, AdrInResponseKey);
            }
            if (Prefix.Length > 0)
            {
                writeArray(streamWriter, sp, PrefixKey, Prefix, true); 
            }
            if (Suffix.Length > 0)
            {
                writeArray(streamWriter, sp, SuffixKey, Suffix, true);
            }
            if (IsEncrypted)
            {
                writeValue(streamWriter, sp, null, IsEncryptedKey);
            }
            if (IsPayloadReversed)
            {
                writeValue(streamWriter, sp, null, IsPayloadReversedKey);
            }
            // Base output follows this node's own keywords.
            base.write(streamWriter, num, depth, visited);
        }

        public override string ToString()
        {
            // Shows the Tx/Rx pair and baud rate read from the globals, so Parent must resolve
            // here just as it must for the properties.
            return string.Format("{0} {1}", CANProvider.toCANIDPairString(TxId, RxId), Baudrate);
        }
    }
}
