/*
 * Holds and round-trips the settings of a log-by-identifier access: the request service byte, the
 * DID size, and flags for encryption and for a DID echoed in the response. process reads these
 * from A2L tokens, and write emits them before the base writer's output. ToString and
 * IsAddressAllowed look for a BF_DYNAMIC_DID node and, when one is found, use its definition
 * format, periodic rate and field lengths.
 */
using bravelia.Comm.CAN;
using bravelia.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace bravelia.ASAP2.BFLASH
{
    public sealed class BFLASH_LOG_BY_IDENTIFIER : BFLASH_BASE_CONFIG
    {
        // SERVICE
        private const string ServiceKey = "SERVICE";
        // DID_SIZE
        private const string DIDSizeKey = "DID_SIZE";
        // DID_IN_RESPONSE
        private const string DIDInResponseKey = "DID_IN_RESPONSE";
        // IS_ENCRYPTED
        private const string IsEncryptedKey = "IS_ENCRYPTED";

        private byte service;
        private byte didSize;
        private bool didInResponse;
        private bool isEncrypted;

        /// <summary>
        /// 作成
        /// </summary>
        public BFLASH_LOG_BY_IDENTIFIER()
        {
            Type = A2LType._BF_LOG_BY_IDENTIFIER;
        }

        /// <summary>
        /// 作成
        /// </summary>
        internal BFLASH_LOG_BY_IDENTIFIER(int a2lID)
            : base(a2lID)
        {           
        }

        /// <summary>
        /// service used for request
        /// </summary>
        [XmlAttribute]
        public byte Service
        {
            get { return service; }
            set { service = value; }
        }

        /// <summary>
        /// size of the DID in bytes
        /// </summary>
        [XmlAttribute]
        public byte DIDSize
        {
            get { return didSize; }
            set { didSize = value; }
        }

        /// <summary>
        /// The response contains the DID
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool DIDInResponse
        {
            get { return didInResponse; }
            set { didInResponse = value; }
        }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool IsEncrypted
        {
            get { return isEncrypted; }
            set { isEncrypted = value; }
        }

        /// <summary>
        /// Keywords may come in any order. SERVICE and DID_SIZE take the next token as their value,
        /// flag keywords only set true, and any other token is skipped without error.
        /// </summary>
        internal override bool process(A2LParser parser, ref List<string> tokens, int start)
        {
            int i = start;
            string s;
            while (i < tokens.Count)
            {
                switch (s = tokens[i++])
                {
                    case ServiceKey:
                        Service = (byte)tokens[i++].parse2IntVal();
                        break;
                    case DIDSizeKey:
                        DIDSize = (byte)tokens[i++].parse2IntVal();
                        break;
                    case DIDInResponseKey:
                        DIDInResponse = true;
                        break;
                    case IsEncryptedKey:
                        IsEncrypted = true;
                        break;
                }
            }            
            return true;
        }

        internal override void write(StreamWriter streamWriter, int num, int depth, HashSet<string> visited)
        {
            string sp = avq(this, true);
            streamWriter.WriteLine();
            // Service is always written in hex and DID_SIZE in decimal, while each flag appears
            // only when it is true.
            writeValue(streamWriter, sp, ServiceKey, toHex(Service));
            writeValue(streamWriter, sp, DIDSizeKey, toDec((float)DIDSize));
            if (DIDInResponse)
            {
                writeValue(streamWriter, sp, null, DIDInResponseKey);
            }
            if (IsEncrypted)
            {
                writeValue(streamWriter, sp, null, IsEncryptedKey);
            }
            base.write(streamWriter, num, depth, visited);
        }

        public override string ToString()
        {
            // Example: Service 0x22 with a dynamic DID whose rate is above zero gives "0x22 DID,
            // <format>/<rate>, " followed by the CAN ID pair and baud rate. Without a dynamic DID,
            // only the service and link parts appear.
            StringBuilder sb = new StringBuilder(string.Format("0x{0:X2} DID, ", Service));
            BF_DYNAMIC_DID dd = this.getNode<BF_DYNAMIC_DID>();
            if (dd != null)
            {
                sb.Append(string.Format("{0}", dd.DefineDIDFmt));
                if (dd.PeriodicRate > 0)
                {
                    sb.Append(string.Format("/{0}", dd.PeriodicRate));
                }
            }            
            return string.Format("{0}, {1} {2}",                 
                sb, CANProvider.toCANIDPairString(TxId, RxId), Baudrate);
        }

        /// <summary>
        /// Reports whether the dynamic-DID setup can carry memory addresses, and returns false when
        /// no BF_DYNAMIC_DID node is found. did_addr_size is always accepted. did_size_addr_size
        /// also needs both field lengths of the dynamic-DID node, not of this node, to be above
        /// zero, so AddrFieldLen 4 with SizeFieldLen 0 gives false. Every other format gives false.
        /// </summary>
        public bool IsAddressAllowed()
        {
            BF_DYNAMIC_DID dd = this.getNode<BF_DYNAMIC_DID>();
            // The nullable wrapper lets a missing node and a present node go through one test.
            DefineDIDFmt? ddf = dd == null ? null : (DefineDIDFmt?)dd.DefineDIDFmt;
            if (ddf != null)
            {
                switch ((DefineDIDFmt)ddf)
                {
                    case DefineDIDFmt.did_size_addr_size:
                        return dd.AddrFieldLen > 0 && dd.SizeFieldLen > 0;
                    case DefineDIDFmt.did_addr_size:
                        return true;
                }
            }
            return false;
        }
    }
}
