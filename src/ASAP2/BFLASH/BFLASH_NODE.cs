/*
 * Defines the abstract base for nodes in a BFLASH section of the A2L tree. It holds default
 * timeout and retry values and the spelling of every keyword such a section can contain, and
 * passes tree depth through to A2LNODE.
 */
using System.Xml.Serialization;

namespace bravelia.ASAP2.BFLASH
{
    /// <summary>
    /// Being abstract, it is never created directly. Concrete BFLASH node types derive from it and
    /// inherit the keyword table and defaults together with A2LNODE behaviour.
    /// </summary>
    public abstract class BFLASH_NODE : A2LNODE
    {
        /// <summary>
        /// These are visible to derived classes and to the rest of the assembly. Being const, their
        /// values are copied into calling code at compile time, so a change only reaches derived
        /// classes in other assemblies once they are recompiled.
        /// </summary>
        protected internal const uint DEFAULT_TIMEOUT = 5000u;
        protected internal const uint DEFAULT_RETRY_COUNT = 3u;

        // keywords
        internal const string KEY_BFLASH = "BFLASH";
        /// <summary>
        /// Each value is the keyword spelled exactly as the text after KEY_, for example KEY_TX_ID
        /// holds "TX_ID". Editing a value changes the keyword text itself, not just an identifier.
        /// </summary>
        internal const string KEY_BF_GLOBALS = "BF_GLOBALS";
        internal const string KEY_TX_ID = "TX_ID";
        internal const string KEY_RX_ID = "RX_ID";
        internal const string KEY_FC_ID = "FC_ID";
        internal const string KEY_TX_EXT = "TX_EXT";
        internal const string KEY_RX_EXT = "RX_EXT";
        internal const string KEY_FC_EXT = "FC_EXT";
        internal const string KEY_PREPARATION_SESSION = "PREPARATION_SESSION";
        internal const string KEY_TERMINATION_SESSION = "TERMINATION_SESSION";
        internal const string KEY_ENCRYPTED = "ENCRYPTED";
        internal const string KEY_ADDR_FIELD_LEN = "ADDR_FIELD_LEN";
        internal const string KEY_SIZE_FIELD_LEN = "SIZE_FIELD_LEN";
        internal const string KEY_ADDRESS_IN_RESPONSE = "ADDRESS_IN_RESPONSE";
        internal const string KEY_DID_IN_RESPONSE = "DID_IN_RESPONSE";
        internal const string KEY_PREFIX = "PREFIX";
        internal const string KEY_SUFFIX = "SUFFIX";
        internal const string KEY_DID = "DID";
        internal const string KEY_RAM_PAGE_ADDRESS = "RAM_PAGE_ADDRESS";
        internal const string KEY_RAM_PAGE_ADDRESS_EXT = "RAM_PAGE_ADDRESS_EXT";
        internal const string KEY_TIMEOUT = "TIMEOUT";
        internal const string KEY_CLEAN_BUFFER_BEFORE_REQUEST = "CLEAN_BUFFER_BEFORE_REQUEST";
        internal const string KEY_RETRY_COUNT_IF_NO_RESPONSE = "RETRY_COUNT_IF_NO_RESPONSE";
        internal const string KEY_NO_PADDING = "NO_PADDING";
        internal const string KEY_MAX_REQ_PER_CMD = "MAX_REQ_PER_CMD";
        internal const string KEY_MAX_REQ_SIZE = "MAX_REQ_SIZE";
        internal const string KEY_MAX_RES_SIZE = "MAX_RES_SIZE";
        internal const string KEY_SEPARATOR_TIME = "SEPARATOR_TIME";
        internal const string KEY_PWM_RAMP_LENGTH = "PWM_RAMP_LENGTH";
        internal const string KEY_TESTER_PRESENT_CMD = "TESTER_PRESENT_CMD";
        internal const string KEY_TESTER_PRESENT_CYCLE = "TESTER_PRESENT_CYCLE";
        internal const string KEY_DIAGNOSTIC_FIREWALL = "DIAGNOSTIC_FIREWALL";
        internal const string KEY_DONT_USE_REF_MEASUREMENT = "DONT_USE_REF_MEASUREMENT";
        internal const string KEY_SERVICE = "SERVICE";
        internal const string KEY_DID_SIZE = "DID_SIZE";
        internal const string KEY_MAX_REQUESTS_PER_SEC = "MAX_REQUESTS_PER_SEC";
        internal const string KEY_ALLOW_BENCH_POWER = "ALLOW_BENCH_POWER";
        internal const string KEY_PRESELECT_ADDRESS = "PRESELECT_ADDRESS";
        internal const string KEY_PRESELECT = "PRESELECT";
        internal const string KEY_PAYLOAD_REVERSED = "PAYLOAD_REVERSED";

        /// <summary>
        /// Parameterless form for derived types; depth is left to A2LNODE's own parameterless
        /// constructor.
        /// </summary>
        protected BFLASH_NODE() { }
        /// <summary>
        /// Passes the node's nesting depth to A2LNODE; only code inside the assembly can use this
        /// form.
        /// </summary>
        internal BFLASH_NODE(int depth) : base(depth) { }
    }
}
