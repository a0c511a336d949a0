/*
 * Reads one clock of a time correlation block: fixed positional values first, then an optional
 * maximum timestamp keyword.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// One clock of TIME_CORRELATION: 8 byte UUID, readability, synchronization features,
    /// stratum level and epoch by position, then optional keywords.
    /// </summary>
    public sealed class A2LXCP_CLOCK : A2LXCP_NODE
    {
        /// <summary>
        /// The full keyword text that the optional keyword loop compares tokens against.
        /// </summary>
        private const string A2LC_MAX_TIMESTAMP_VALUE = "MAX_TIMESTAMP_VALUE_BEFORE_WRAP_AROUND";

        internal A2LXCP_CLOCK(int startLine) : base(startLine) { }

        [Category(CATEGORY_DATA)]
        public byte[] UUID { get; set; } = new byte[8];

        [XmlAttribute, Category(CATEGORY_DATA)]
        public string Readability { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public string SyncFeatures { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public byte StratumLevel { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA)]
        public string Epoch { get; set; }

        [XmlAttribute, Category(CATEGORY_DATA), TypeConverter(typeof(TCHexType)), DefaultValue(typeof(ulong), "0")]
        public ulong MaxTimestampValue { get; set; }

        internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
        {
            // Positions are fixed. With startIndex 0, the UUID bytes are entries 0 to 7,
            // readability is 8, sync features 9, stratum level 10 and epoch 11, so keywords start
            // at 12.
            int i = startIndex;
            for (int j = 0; j < UUID.Length; j++)
                UUID[j] = (byte)parameterList[i++].parse2IntVal();
            Readability = parameterList[i++];
            SyncFeatures = parameterList[i++];
            StratumLevel = (byte)parameterList[i++].parse2IntVal();
            Epoch = parameterList[i++];
            // The loop stops one short of the end so a matched keyword always has a value token
            // after it. Other tokens are skipped one by one, and MaxTimestampValue stays 0 if the
            // keyword is absent.
            while (i < parameterList.Count - 1)
                if (parameterList[i++] == A2LC_MAX_TIMESTAMP_VALUE)
                    MaxTimestampValue = (ulong)parameterList[i++].parse2IntVal();
            return true;
        }
    }
}
