/*
 * Parses and writes a flash BLOB entry that holds an index list of preselected elements and a list
 * of DID values, where each DID can carry a preselect mark. process fills Preselected and DIDs
 * from the token list, and write emits them again in the same keyword layout. IsPreselected
 * answers for one element by checking DIDs first and then the index list. Both lists stay null
 * until their keyword is read, and both are also exposed to XML serialization.
 */
namespace bravelia.ASAP2.BFLASH
{
    using bravelia.Helpers;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Text;
    using System.Xml.Serialization;

    public sealed class BFLASH_BF_BLOB : BFLASH_NAMEDNODE
    {
        /// <summary>
        /// One DID value and its preselect mark, both serialized as XML attributes. XmlSerializer
        /// needs the public parameterless constructor to create instances, and DefaultValue(false)
        /// leaves Preselect out of the XML when it is false.
        /// </summary>
        public sealed class DIDType
        {
            uint _value;
            bool _preselect;

            [XmlAttribute]
            public uint Value { get { return _value; } set { _value = value; } }
            [XmlAttribute, DefaultValue(false)]
            public bool Preselect { get { return _preselect; } set { _preselect = value; } }

            public DIDType() { }

            internal DIDType(uint value)
            {
                Value = value;
            }
        }

        List<uint> _preselected;
        DIDType[] _diDs;

        /// <summary>
        /// Sets Type to BFLASH_OBJECT_LIST and SubType to BFLASH_BF_BLOB. The internal constructor
        /// instead takes the subtype from its caller and lets the base set the same type.
        /// </summary>
        public BFLASH_BF_BLOB() : base()
        {
            Type = A2LType.BFLASH_OBJECT_LIST; SubType = A2LType.BFLASH_BF_BLOB;
        }

        internal BFLASH_BF_BLOB(A2LNODE parent, int startLine, int endLine, A2LType subType) : base(parent, startLine, endLine, subType) { }


        /// <summary>
        /// Preselected flash BLOB in an index list
        /// </summary>
        [DefaultValue(null)]
        public List<uint> Preselected { get { return _preselected; } set { _preselected = value; } }

        /// <summary>
        /// List of DIDs assigned to the flash BLOB
        /// </summary>
        [DefaultValue(null)]
        public DIDType[] DIDs { get { return _diDs; } set { _diDs = value; } }


        /// <summary>
        /// Reads tokens from index i to the end. The DID keyword opens the index list and the
        /// PRESELECTED keyword opens the DID list. Opening one list first stores the other, so at
        /// most one list collects values at a time, and tokens that come before either keyword are
        /// dropped. Whichever list is still open at the end is stored, and the method always
        /// returns true.
        /// </summary>
        internal override bool process(A2LParser parser, ref List<string> alreadyConsumedTokens, int i)
        {
            int tokenPos = i; string token;
            List<DIDType> d = null;
            List<uint> p = null;
            while (tokenPos < alreadyConsumedTokens.Count)
            {
                switch (token = alreadyConsumedTokens[tokenPos++])
                {
                    case KEYWORDS.DID:
                        // finish DIDs
                        if (d != null)
                        {
                            DIDs = d.ToArray();
                            d = null;
                        }
                        // A repeated DID keyword puts a new, empty index list in place of the one
                        // already open.
                        p = new List<uint>();
                        break;
                    case KEYWORDS.PRESELECTED:
                        // finish Preselected
                        if (p != null)
                        {
                            Preselected = p;
                            p = null;
                        }
                        d = new List<DIDType>();
                        break;
                    default:
                        // PRESELECT marks the DID read just before it and is ignored when no DID
                        // has been read yet. For example, DID 0 2 PRESELECTED 16 PRESELECT 17
                        // yields Preselected {0, 2} and DIDs 16 (marked) and 17.
                        if (token == KEYWORDS.PRESELECT)
                        {
                            if (d != null && d.Count > 0)
                            {
                                d[d.Count - 1].Preselect = true;
                            }
                        }
                        else
                        {
                            if (p != null)
                            {
                                p.Add((uint)token.parse2IntVal());
                            }
                            if (d != null)
                            {
                                uint dv = (uint)token.parse2IntVal();
                                d?.Add(new DIDType(dv));
                            }
                        }
                        break;
                }
            }
            if (d != null)
            {
                DIDs = d.ToArray();
            }
            if (p != null)
            {
                Preselected = p;
            }
            return true;
        }

        /// <summary>
        /// Writes the index list after the DID keyword, or writes the ALL keyword alone, followed
        /// by the DID list and then the base part. The cast requires the Parent to be an
        /// A2LMEASUREMENT whenever the index list is non-empty, otherwise it throws.
        /// </summary>
        internal override void write(StreamWriter writer, int maxOffs, int maxKeyIndent, HashSet<string> processedNodes)
        {
            string indent = emptyStr(isParentRoot());
            writer.WriteLine();
            if (Preselected != null)
            {
                // Only the counts are compared, not the contents. With a parent array size of 4,
                // any four indices are written as ALL, and so is an empty list.
                if (Preselected.Count == 0 || Preselected.Count == ((A2LMEASUREMENT)Parent).getArraySize())
                {
                    writeValue(writer, indent, null, KEYWORDS.ALL);
                }
                else
                {
                    writeArray(writer, indent, KEYWORDS.DID, Preselected.ToArray(), false);
                }
            }
            if (DIDs != null && DIDs.Length > 0)
            {
                // DIDs are written after the keyword in hex, with the preselect marker appended
                // as a separate token after each marked value.
                StringBuilder sb = new StringBuilder(KEYWORDS.PRESELECTED);
                foreach (var item in DIDs)
                {
                    sb.Append(string.Format(" 0x{0:X}", item.Value));
                    if (item.Preselect) { sb.Append(" ").Append(KEYWORDS.PRESELECT); }
                }
                writeValue(writer, indent, null, sb.ToString());
            }
            base.write(writer, maxOffs, maxKeyIndent, processedNodes);
        }

        /// <summary>
        /// Returns true if element with index is preselected
        /// </summary>
        public bool IsPreselected(int index)
        {
            // An in-range DIDs entry decides first. Otherwise an empty index list means every
            // element is preselected, and a filled list is searched for the index. With no DIDs
            // and Preselected {0, 2}, index 2 gives true and index 1 gives false. With three DIDs,
            // index 5 falls through to the list. When both are null the result is false.
            if (DIDs != null && index < DIDs.Length)
            {
                return DIDs[index].Preselect;
            }
            else if (Preselected != null)
            {
                if (Preselected.Count == 0)
                {
                    return true;
                }
                else
                {
                    return Preselected.Contains((uint)index);
                }
            }
            else
            {
                return false;
            }
        }


    }

}
