using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.BFLASH
{
    /// <summary>
    /// Routine control identifier entry; it carries one identifier token.
    /// </summary>
    public sealed class BF_ROUTINE_CONTROL : A2LNODE
    {
        // IDENTIFIER
        private const string IdentifierKey = "IDENTIFIER";

        private ushort identifier;
        
        /// <summary>
        /// 作成
        /// </summary>
        public BF_ROUTINE_CONTROL()
        {            
            Type = A2LType._BF_ROUTINE_CONTROL;
        }

        /// <summary>
        /// 作成
        /// </summary>
        internal BF_ROUTINE_CONTROL(int a2lID)
            : base(a2lID)
        {            
        }

        /// <summary>
        /// The identifier defines the Routine identifier that is used to identify the Routine within the server.
        /// </summary>
        [XmlAttribute]
        public ushort Identifier
        {
            get { return identifier; }
            set { identifier = value; }
        }

        internal override bool fillData(A2LParser parser, ref List<string> tokens, int start)
        {
            int i = start;
            // An optional IDENTIFIER keyword is skipped; only the value token is read and any later tokens are ignored.
            if (tokens[i] == IdentifierKey)
                i++;
            Identifier = (ushort)tokens[i++].parse2IntVal();
            return true;
        }

        internal override void writeData(StreamWriter streamWriter, int num, int depth, HashSet<string> visited)
        {
            string sp = avq(this, true);
            streamWriter.WriteLine();
            // Written in hex under the IDENTIFIER keyword, which the parser skips
            // before reading the value.
            writeValue(streamWriter, sp, IdentifierKey, toHex(Identifier));
            base.writeData(streamWriter, num, depth, visited);
        }
    }
}
