/*
 * Describes how dynamically defined data identifiers are set up for logging: the definition
 * format, the first DID and how many there are, optional address and size field lengths, and
 * periodic reading with its rate and identifier list. fillData parses three positional tokens and
 * then optional keywords, and writeData writes the positional values back in the same order.
 * Keywords are written only when they differ from the defaults. Both constructors seed PeriodicID
 * with a one-entry default, and writeData leaves out exactly that list, so an absent PERIODIC_ID
 * reads back as the same default.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.BFLASH
{
    public sealed class BF_DYNAMIC_DID : A2LNODE
    {
        // PERIODIC_RATE
        private const string PeriodicRateKey = "PERIODIC_RATE";
        // PERIODIC_ID
        private const string PeriodicIdKey = "PERIODIC_ID";
        /// <summary>
        /// Single-entry default for PeriodicID; writeData treats a list that holds only this value
        /// as unset.
        /// </summary>
        private const ushort DefaultPeriodicID = 0x06A0;

        private DefineDIDFmt defineDIDFmt;
        private ushort didBase;
        private ushort didCount;
        private byte addrFieldLen;
        private byte sizeFieldLen;
        private PeriodicRate periodicRate;
        private uint[] periodicID;

        /// <summary>
        /// 作成
        /// </summary>
        public BF_DYNAMIC_DID()
        {
            // Seeded in both constructors, so a node that never sees PERIODIC_ID keeps the default
            // list.
            periodicID = new uint[] { DefaultPeriodicID };
            Type = A2LType._BF_DYNAMIC_DID;
        }

        /// <summary>
        /// 作成
        /// </summary>
        internal BF_DYNAMIC_DID(int a2lID)
            : base(a2lID)
        {
            periodicID = new uint[] { DefaultPeriodicID };
        }

        /// <summary>
        /// DynamicDID 定義のフォーマット
        /// </summary>
        [XmlAttribute]
        public DefineDIDFmt DefineDIDFmt
        {
            get { return defineDIDFmt; }
            set { defineDIDFmt = value; }
        }

        /// <summary>
        /// Start identifier for the DataIdentifier field
        /// </summary>
        [XmlAttribute]    
        public ushort DIDBase
        {
            get { return didBase; }
            set { didBase = value; }
        }

        /// <summary>
        /// Number of identifier blocks.
        /// </summary>
        [XmlAttribute]
        public ushort DIDCount
        {
            get { return didCount; }
            set { didCount = value; }
        }

        [XmlAttribute]
        [DefaultValue(typeof(byte), "0")]
        public byte AddrFieldLen
        {
            get { return addrFieldLen; }
            set { addrFieldLen = value; }
        }

        [XmlAttribute]
        [DefaultValue(typeof(byte), "0")]
        public byte SizeFieldLen
        {
            get { return sizeFieldLen; }
            set { sizeFieldLen = value; }
        }

        [XmlAttribute]
        [DefaultValue(PeriodicRate.NONE)]
        public PeriodicRate PeriodicRate
        {
            get { return periodicRate; }
            set { periodicRate = value; }
        }

        public uint[] PeriodicID
        {
            get { return periodicID; }
            set { periodicID = value; }
        }        

        /// <summary>
        /// The first three tokens after start are read by position, as format, DIDBase and
        /// DIDCount, so they must be present and come first. The remaining tokens are keywords in
        /// any order. PERIODIC_ID starts a new list that gathers each later unrecognized token as a
        /// number, and a second PERIODIC_ID throws away the values gathered so far.
        /// </summary>
        internal override bool fillData(A2LParser parser, ref List<string> tokens, int start)
        {
            int i = start;
            this.DefineDIDFmt = this.parse2Enum<DefineDIDFmt>(tokens[i++], parser);
            DIDBase = (ushort)tokens[i++].parse2IntVal();
            DIDCount = (ushort)tokens[i++].parse2IntVal();            
            List<uint> l = null;
            string s;
            while (i < tokens.Count)
            {
                switch (s = tokens[i++])
                {
                    case "ADDR_FIELD_LEN":
                        AddrFieldLen = (byte)tokens[i++].parse2IntVal();                        
                        break;
                    case "SIZE_FIELD_LEN":
                        SizeFieldLen = (byte)tokens[i++].parse2IntVal();                        
                        break;
                    case PeriodicRateKey:
                        this.PeriodicRate = this.parse2Enum<PeriodicRate>(tokens[i++], parser);                        
                        break;
                    case PeriodicIdKey:
                        l = new List<uint>();                        
                        break;                    
                    default:
                        if (l != null)
                        {
                            l.Add((uint)s.parse2IntVal());
                        }
                        break;
                }
            }
            // Without PERIODIC_ID, the default list from the constructor stays in place.
            if (l != null)
            {
                PeriodicID = l.ToArray();
            }            
            return true;
        }

        internal override void writeData(StreamWriter streamWriter, int num, int depth, HashSet<string> visited)
        {
            string sp = avq(this, true);
            streamWriter.WriteLine();
            // Positional values come first, with no keyword, in the order fillData reads them.
            writeValue(streamWriter, sp, null, this.DefineDIDFmt.ToString());
            writeValue(streamWriter, sp, null, toHex(DIDBase));
            writeValue(streamWriter, sp, null, toDec((float)DIDCount));
            // Zero lengths are left out; fillData leaves any length it does not see at zero.
            if (AddrFieldLen > 0)
            {
                writeValue(streamWriter, sp, "ADDR_FIELD_LEN", toDec((float)AddrFieldLen));
            }
            if (SizeFieldLen > 0)
            {
                writeValue(streamWriter, sp, "SIZE_FIELD_LEN", toDec((float)SizeFieldLen));
            }
            if ((byte)PeriodicRate != 0)
            {
                writeValue(streamWriter, sp, PeriodicRateKey, PeriodicRate.ToString());
            }
            if (PeriodicID.Length > 0)
            {
                // Example: a list holding only 0x06A0 is skipped, while {0x06A0, 0x06A1} or
                // {0x06B0} is written; an empty array writes nothing.
                if (PeriodicID.Length > 1 || PeriodicID[0] != DefaultPeriodicID)
                {
                    writeArray(streamWriter, sp, PeriodicIdKey, PeriodicID, true);
                }
            }
            base.writeData(streamWriter, num, depth, visited);
        }
    }
}
