/*
 * Holds a security access entry, made of a session, a level, an algorithm number and a list of
 * integer input values. fillData reads these from a token list, and writeData writes them back as
 * keyword lines.
 */
#pragma warning disable 1591

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using bravelia.Helpers;

namespace bravelia.ASAP2.BFLASH {
    public sealed class BF_SECURITY_ACCESS : A2LNODE
    {
        const string KEYWORD_SESSION = "SESSION";
        const string KEYWORD_LEVEL = "LEVEL";
        const string KEYWORD_ALGORITHM = "ALGORITHM";
        const string KEYWORD_INPUT_VALUES = "INPUTVALUES";

        public BF_SECURITY_ACCESS() {
            Type = A2LType.BF_SECURITY_ACCESS;
        }

        internal BF_SECURITY_ACCESS(int value) : base(value) {
        }

        [XmlAttribute] public byte Session { get; set; }
        [XmlAttribute] public byte Level { get; set; }
        [XmlAttribute] public byte Algorithm { get; set; }
        /// <summary>
        /// This stays null unless fillData meets INPUTVALUES; that keyword with no numbers after it
        /// gives an empty array.
        /// </summary>
        [XmlAttribute] public int[] InputValues { get; set; }

        /// <summary>
        /// SESSION, LEVEL and ALGORITHM each consume the next token as a byte. Each unmatched token
        /// after INPUTVALUES is parsed and appended; unmatched tokens before it are ignored,
        /// because the ?. skips the call. A repeated INPUTVALUES restarts the list. Always returns
        /// true.
        /// </summary>
        internal override bool fillData(A2LParser a2lParser, ref List<string> currentNodes, int beginPos) {
            int startPos = beginPos;
            IList<int> values = null;
            while (startPos < currentNodes.Count) {
                var node = currentNodes[startPos++];
                switch (node) {
                    case KEYWORD_SESSION:      Session = (byte)currentNodes[startPos++].parse2IntVal(); break;
                    case KEYWORD_LEVEL:        Level = (byte)currentNodes[startPos++].parse2IntVal(); break;
                    case KEYWORD_ALGORITHM: Algorithm = (byte)currentNodes[startPos++].parse2IntVal(); break;
                    case KEYWORD_INPUT_VALUES: values = new List<int>(); break;
                    default:
                        values?.Add((int)node.parse2IntVal());
                    break;
                }
            }
            if (values != null)
                InputValues = values.ToArray();
            return true;
        }

        internal override void writeData(StreamWriter sw, int tabs, int width, HashSet<string> refs) {
            string s = TAB.repeat(tabs + 1);

            // Unlike BF_GLOBALS, all four entries are written every time, with no default check.
            sw.WriteLine();
            writeValue(sw, s, KEYWORD_SESSION, toDec(Session));
            writeValue(sw, s, KEYWORD_LEVEL, toDec(Level));
            writeValue(sw, s, KEYWORD_ALGORITHM, toDec(Algorithm));
            writeArray(sw, s, KEYWORD_INPUT_VALUES, InputValues, false);

            base.writeData(sw, tabs, width, refs);
        }
    }
}
