/*
 * Holds the patch-logging settings of a flash configuration: the maximum request count per
 * command, the RAM page address and its extension. process reads keyword/value pairs from the
 * token list. write emits only the values that differ from their defaults and then writes the base
 * part. ToString shows the CAN ID pair and the baud rate taken from the base configuration.
 */
namespace bravelia.ASAP2.BFLASH
{
    using bravelia.Comm.CAN;
    using bravelia.Helpers;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Xml.Serialization;

    public sealed class BFLASH_LOG_BY_PATCH : BFLASH_BASE_CONFIG
    {
        /// <summary>
        /// Equals 40 in decimal and matches the DefaultValue on MaxReqPerCmd, so neither write nor
        /// XML output includes it when unchanged.
        /// </summary>
        const uint MAX_REQ_PER_CMD_DEFAULT = 0x28u;
        byte _raMPageAdrExt;
        uint _maxReqPerCmd = MAX_REQ_PER_CMD_DEFAULT;
        /// <summary>
        /// uint.MaxValue marks the address as unset: write skips it, and DefaultValue 4294967295
        /// keeps it out of the XML.
        /// </summary>
        uint _raMPageAdr = uint.MaxValue;

        public BFLASH_LOG_BY_PATCH() : base()
        {
            Type = A2LType.BFLASH_LOG_BY_PATCH;
        }

        internal BFLASH_LOG_BY_PATCH(int startLine) : base(startLine)
        {
        }


        /// <summary>
        /// Maximum number of SPGLogByPatch requests per session
        /// </summary>
        [XmlAttribute, DefaultValue(typeof(uint), "40")]
        public uint MaxReqPerCmd
        {
            get { return _maxReqPerCmd; }
            set { _maxReqPerCmd = value; }
        }

        /// <summary>
        /// Page address used by the flash driver to identify the RAM area
        /// </summary>
        [XmlAttribute, DefaultValue(typeof(uint), "4294967295")]
        public uint RAMPageAdr
        {
            get { return _raMPageAdr; }
            set { _raMPageAdr = value; }
        }

        /// <summary>
        /// Page address extension used by the flash driver to identify the RAM area
        /// </summary>
        [XmlAttribute, DefaultValue(typeof(byte), "0")]
        public byte RAMPageAdrExt
        {
            get { return _raMPageAdrExt; }
            set { _raMPageAdrExt = value; }
        }

        internal override bool process(A2LParser parser, ref List<string> alreadyConsumedTokens, int i)
        {
            int tokenPos = i;
            // Stops one token short of the end so that every keyword read has a value token after
            // it. A keyword in the last position is therefore ignored, and unknown tokens are
            // skipped one at a time.
            while (tokenPos < alreadyConsumedTokens.Count - 1)
            {
                switch (alreadyConsumedTokens[tokenPos++])
                {
                    case KEYWORDS.MAX_REQ_PER_CMD:
                        MaxReqPerCmd = (uint)alreadyConsumedTokens[tokenPos++].parse2IntVal();
                        break;
                    case KEYWORDS.RAM_PAGE_ADR:
                        RAMPageAdr = (uint)alreadyConsumedTokens[tokenPos++].parse2IntVal();
                        break;
                    case KEYWORDS.RAM_PAGE_ADR_EXT:
                        // The byte cast keeps only the low 8 bits in an unchecked context, so
                        // 0x1FF becomes 0xFF.
                        RAMPageAdrExt = (byte)alreadyConsumedTokens[tokenPos++].parse2IntVal();
                        break;

                }
            }
            return true;
        }

        internal override void write(StreamWriter writer, int maxOffs, int maxKeyIndent, HashSet<string> processedNodes)
        {
            string indent = emptyStr(isParentRoot());
            writer.WriteLine();
            // Only non-default values are written, so an explicit 40 read from the input does not
            // appear in the output.
            if (MaxReqPerCmd != MAX_REQ_PER_CMD_DEFAULT)
            {
                writeValue(writer, indent, KEYWORDS.MAX_REQ_PER_CMD, toDec(MaxReqPerCmd));
            }
            if (RAMPageAdr != uint.MaxValue)
            {
                writeValue(writer, indent, KEYWORDS.RAM_PAGE_ADR, toHex(RAMPageAdr));
            }
            if (RAMPageAdrExt > 0)
            {
                writeValue(writer, indent, KEYWORDS.RAM_PAGE_ADR_EXT, toHex(RAMPageAdrExt));
            }
            base.write(writer, maxOffs, maxKeyIndent, processedNodes);
        }


        public override string ToString()
        {
            return string.Format("CAN{0} Baudrate: {1}", CANProvider.toCANIDPairString(TxId, RxId), Baudrate);
        }

    }

}
