/*
 * Exposes, on each log-access configuration node, the CAN link, session and timing settings held
 * by the BF_GLOBALS node reached through Parent, and derives the transmit identifier and extension
 * from them. Every property looks up the global node again on each access, so nothing is copied
 * into this node and a change to the globals shows at once. [XmlIgnore] keeps these values out of
 * this node's XML. GetTxId, GetTxExt and IsTxExtUsed share one rule: an FcId of uint.MaxValue
 * means there is no alternate flow-control ID, and the Tx values are used instead.
 */
using System.Xml.Serialization;

namespace bravelia.ASAP2.BFLASH
{
    /// <summary>
    /// Base for the log-by-address and log-by-identifier nodes; it declares no fields, and every
    /// value comes from the parent's BF_GLOBALS.
    /// </summary>
    public abstract class BFLASH_BASE_CONFIG : BFLASH_NODE
    {
        /// <summary>
        /// Baudrate
        /// </summary>
        [XmlIgnore]
        public uint Baudrate
        {
            // Parent must be set and must resolve a BF_GLOBALS node; every property below repeats
            // this same lookup.
            get { return Parent.getNode<BF_GLOBALS>().Baudrate; }
        }

        /// <summary>
        /// ID the FLASH Bench will use as Tx CAN Link
        /// </summary>
        [XmlIgnore]
        public uint TxId
        {
            get { return Parent.getNode<BF_GLOBALS>().TxId; }
        }

        /// <summary>
        /// ID the FLASH Bench will use as Rx CAN Link       
        /// </summary>
        [XmlIgnore]
        public uint RxId
        {
            get { return Parent.getNode<BF_GLOBALS>().RxId; }
        }

        /// <summary>
        /// Alternate ID for Flow Control
        /// </summary>
        [XmlIgnore]
        public uint FcId
        {
            get { return Parent.getNode<BF_GLOBALS>().FcId; }
        }

        /// <summary>
        /// 拡張情報
        /// </summary>
        [XmlIgnore]
        public ushort TxExt
        {
            get { return Parent.getNode<BF_GLOBALS>().TxExt; }
        }

        /// <summary>
        /// 拡張情報
        /// </summary>
        [XmlIgnore]
        public ushort RxExt
        {
            get { return Parent.getNode<BF_GLOBALS>().RxExt; }
        }

        /// <summary>
        /// 拡張情報
        /// </summary>
        [XmlIgnore]
        public ushort FcExt
        {
            get { return Parent.getNode<BF_GLOBALS>().FcExt; }
        }

        [XmlIgnore]
        public uint MaxReqSize
        {
            get { return Parent.getNode<BF_GLOBALS>().MaxReqSize; }
        }

        [XmlIgnore]
        public uint MaxResSize
        {
            get { return Parent.getNode<BF_GLOBALS>().MaxResSize; }
        }

        [XmlIgnore]
        public byte PrepSession
        {
            get { return Parent.getNode<BF_GLOBALS>().PrepSession; }
        }

        [XmlIgnore]
        public byte TermSession
        {
            get { return Parent.getNode<BF_GLOBALS>().TermSession; }
        }

        [XmlIgnore]
        public uint Timeout
        {
            get { return Parent.getNode<BF_GLOBALS>().Timeout; }
        }

        [XmlIgnore]
        public bool CleanBufferBeforeRequest
        {
            get { return Parent.getNode<BF_GLOBALS>().CleanBufferBeforeRequest; }
        }

        [XmlIgnore]
        public bool DontUseRefMeasurement
        {
            get { return Parent.getNode<BF_GLOBALS>().DontUseRefMeasurement; }
        }

        [XmlIgnore]
        public uint RetryCountIfNoResponse
        {
            get { return Parent.getNode<BF_GLOBALS>().RetryCountIfNoResponse; }
        }

        [XmlIgnore]
        public bool NoPadding
        {
            get { return Parent.getNode<BF_GLOBALS>().NoPadding; }
        }

        [XmlIgnore]
        public uint MaxRequestsPerSec
        { 
            get { return Parent.getNode<BF_GLOBALS>().MaxRequestsPerSec; }
        }

        [XmlIgnore]
        public bool AllowBenchPower
        {
            get { return Parent.getNode<BF_GLOBALS>().AllowBenchPower; }
        }

        [XmlIgnore]
        public uint SeparatorTime
        {
            get { return Parent.getNode<BF_GLOBALS>().SeparatorTime; }
        }

        [XmlIgnore]
        public uint PWMRampLength
        {
            get { return Parent.getNode<BF_GLOBALS>().PWMRampLength; }
        }

        [XmlIgnore]
        public byte[] TesterPresentCmd
        {
            get { return Parent.getNode<BF_GLOBALS>().TesterPresentCmd; }
        }

        [XmlIgnore]
        public uint TesterPresentCycle
        {
            get { return Parent.getNode<BF_GLOBALS>().TesterPresentCycle; }
        }

        [XmlIgnore]
        public string DiagnosticFirewall
        {
            get { return Parent.getNode<BF_GLOBALS>().DiagnosticFirewall; }
        }

        /// <summary>
        /// 送信用の ID 取得
        /// </summary>
        public uint GetTxId()
        {            
            // Example: FcId 0x7E8 returns 0x7E8 whatever TxId holds, while FcId uint.MaxValue
            // falls back to TxId.
            return FcId == uint.MaxValue ? TxId : FcId;
        }

        /// <summary>
        /// 送信用の拡張情報取得
        /// </summary>
        public uint GetTxExt()
        {
            // Uses the same test as GetTxId, so the ID and extension always come from the same
            // pair; the ushort extension is widened to uint.
            return FcId == uint.MaxValue ? TxExt : FcExt;
        }

        [XmlIgnore]
        public bool IsTxExtUsed
        {
            get 
            {
                // Picks the extension the same way GetTxExt does, then counts it as used only when
                // it differs from _bfLogAccessInterleaved.
                return FcId == uint.MaxValue ? TxExt != _bfLogAccessInterleaved : FcExt != _bfLogAccessInterleaved; 
            }
        }

        [XmlIgnore]
        public bool IsRxExtUsed
        {
            // Rx has no alternate, so RxExt alone is compared with _bfLogAccessInterleaved.
            get { return RxExt != _bfLogAccessInterleaved; }
        }

        /// <summary>
        /// The public parameterless constructors of the derived classes chain to this one, and
        /// their internal a2lID constructors chain to the overload below.
        /// </summary>
        protected BFLASH_BASE_CONFIG() : base() { }
        internal BFLASH_BASE_CONFIG(int a2lID) : base(a2lID) { }
    }
}
