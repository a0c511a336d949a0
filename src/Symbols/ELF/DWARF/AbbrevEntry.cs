/*
 * Models DWARF debugging entries read from an ELF file and turns variable entries into a map from
 * symbol keys to address and size records. Abbreviation templates are cloned into concrete entries
 * that form a tree through Parent and Childs. A compilation unit entry sits at the root of each
 * tree, and its header supplies the address size and byte order used to decode location
 * expressions. Types are resolved by following type reference ids through the file's entry table,
 * collecting wrapper kinds on a stack. getSymbols then walks from a variable through array
 * elements and structure or union members, writing keys such as s.a[2] into a shared concurrent
 * dictionary and removing entries that lack a usable type or size.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using bravelia.Helpers;

namespace bravelia.Symbols.ELF.DWARF
{
    /// <summary>
    /// One attribute of an entry: the attribute code, its encoding form, and the decoded value,
    /// which the parser fills in after construction through the internal setter.
    /// </summary>
    public sealed class Attribute
    {
        public DW_AT AT { get; }
        public DW_FORM FORM { get; }
        /// <summary>
        /// The runtime type depends on the form: code here expects a byte[] for block and exprloc
        /// forms, and something Convert can turn into a number for sizes, offsets and type
        /// references.
        /// </summary>
        public object Value { get; internal set; }

        internal Attribute(DW_AT at, DW_FORM form)
        {
            AT = at;
            FORM = form;
        }
        /// <summary>
        /// Copies the code, the form and the value reference; a byte[] value is shared with the
        /// source, not duplicated.
        /// </summary>
        internal Attribute(Attribute src)
        {
            AT = src.AT;
            FORM = src.FORM;
            Value = src.Value;
        }

        public override string ToString() => string.Format("{0} = {1}", AT, Value);
    }
    /// <summary>
    /// Serves both as an abbreviation template (built from a tag and child flag only) and as a
    /// concrete entry cloned from such a template and linked to its neighbours through Parent and
    /// Childs.
    /// </summary>
    public class AbbrevEntry
    {
        /// <summary>
        /// Cache for Name; stays null until first read.
        /// </summary>
        private string mName;
        /// <summary>
        /// Cache for RootEntry; a compilation unit entry sets it to itself in its constructor,
        /// because getParent starts at Parent and would never return the entry itself.
        /// </summary>
        protected internal AbbrevEntryCU mRootEntry;

        /// <summary>
        /// Location expression opcodes; decodeLocationExpression handles only addr and plus_uconst.
        /// lo_user and GNU_push_tls_address share one value, so the two are equal as enum values.
        /// </summary>
        private enum DW_OP
        {
            addr          = 0x03,
            deref             = 0x06,
            const1u           = 0x08,
            const1s           = 0x09,
            const2u           = 0x0a,
            const2s           = 0x0b,
            const4u           = 0x0c,
            const4s           = 0x0d,
            const8u           = 0x0e,
            const8s           = 0x0f,
            constu            = 0x10,
            consts            = 0x11,
            dup               = 0x12,
            drop              = 0x13,
            over              = 0x14,
            pick              = 0x15,
            swap              = 0x16,
            rot               = 0x17,
            xderef            = 0x18,
            abs               = 0x19,
            and               = 0x1a,
            div               = 0x1b,
            minus             = 0x1c,
            mod               = 0x1d,
            mul               = 0x1e,
            neg               = 0x1f,
            not               = 0x20,
            or                = 0x21,
            plus              = 0x22,
            plus_uconst       = 0x23,
            shl               = 0x24,
            shr               = 0x25,
            shra              = 0x26,
            xor               = 0x27,
            bra               = 0x28,
            eq                = 0x29,
            ge                = 0x2a,
            gt                = 0x2b,
            le                = 0x2c,
            lt                = 0x2d,
            ne                = 0x2e,
            skip              = 0x2f,
            lit0              = 0x30,
            lit1              = 0x31,
            lit2              = 0x32,
            lit3              = 0x33,
            lit4              = 0x34,
            lit5              = 0x35,
            lit6              = 0x36,
            lit7              = 0x37,
            lit8              = 0x38,
            lit9              = 0x39,
            lit10             = 0x3a,
            lit11             = 0x3b,
            lit12             = 0x3c,
            lit13             = 0x3d,
            lit14             = 0x3e,
            lit15             = 0x3f,
            lit16             = 0x40,
            lit17             = 0x41,
            lit18             = 0x42,
            lit19             = 0x43,
            lit20             = 0x44,
            lit21             = 0x45,
            lit22             = 0x46,
            lit23             = 0x47,
            lit24             = 0x48,
            lit25             = 0x49,
            lit26             = 0x4a,
            lit27             = 0x4b,
            lit28             = 0x4c,
            lit29             = 0x4d,
            lit30             = 0x4e,
            lit31             = 0x4f,
            reg0              = 0x50,
            reg1              = 0x51,
            reg2              = 0x52,
            reg3              = 0x53,
            reg4              = 0x54,
            reg5              = 0x55,
            reg6              = 0x56,
            reg7              = 0x57,
            reg8              = 0x58,
            reg9              = 0x59,
            reg10             = 0x5a,
            reg11             = 0x5b,
            reg12             = 0x5c,
            reg13             = 0x5d,
            reg14             = 0x5e,
            reg15             = 0x5f,
            reg16             = 0x60,
            reg17             = 0x61,
            reg18             = 0x62,
            reg19             = 0x63,
            reg20             = 0x64,
            reg21             = 0x65,
            reg22             = 0x66,
            reg23             = 0x67,
            reg24             = 0x68,
            reg25             = 0x69,
            reg26             = 0x6a,
            reg27             = 0x6b,
            reg28             = 0x6c,
            reg29             = 0x6d,
            reg30             = 0x6e,
            reg31             = 0x6f,
            breg0             = 0x70,
            breg1             = 0x71,
            breg2             = 0x72,
            breg3             = 0x73,
            breg4             = 0x74,
            breg5             = 0x75,
            breg6             = 0x76,
            breg7             = 0x77,
            breg8             = 0x78,
            breg9             = 0x79,
            breg10            = 0x7a,
            breg11            = 0x7b,
            breg12            = 0x7c,
            breg13            = 0x7d,
            breg14            = 0x7e,
            breg15            = 0x7f,
            breg16            = 0x80,
            breg17            = 0x81,
            breg18            = 0x82,
            breg19            = 0x83,
            breg20            = 0x84,
            breg21            = 0x85,
            breg22            = 0x86,
            breg23            = 0x87,
            breg24            = 0x88,
            breg25            = 0x89,
            breg26            = 0x8a,
            breg27            = 0x8b,
            breg28            = 0x8c,
            breg29            = 0x8d,
            breg30            = 0x8e,
            breg31            = 0x8f,
            regx              = 0x90,
            fbreg             = 0x91,
            bregx             = 0x92,
            piece             = 0x93,
            deref_size        = 0x94,
            xderef_size       = 0x95,
            nop               = 0x96,
            push_object_address = 0x97,
            call2             = 0x98,
            call4             = 0x99,
            call_ref          = 0x9a,
            form_tls_address  = 0x9b,
            call_frame_cfa    = 0x9c,
            bit_piece         = 0x9d,
            implicit_value    = 0x9e,
            stack_value       = 0x9f,
            lo_user           = 0xe0,
            GNU_push_tls_address = 0xe0
        };

        public AbbrevEntry Parent { get; set; }
        /// <summary>
        /// Filled by the parser; the cloning constructor does not copy the template's children.
        /// </summary>
        public List<AbbrevEntry> Childs { get; set; } = new List<AbbrevEntry>();
        public DW_TAG TAG { get; }
        public Dictionary<DW_AT, Attribute> Attributes { get; private set; } = new Dictionary<DW_AT, Attribute>();
        /// <summary>
        /// Key under which type references find this entry in elfFile.Dwarf.AbbrevEntries; 0 for
        /// templates, and getTypeRefId also uses 0 to mean no type.
        /// </summary>
        public long RefId { get; }
        public bool HasChilds { get; }
        public string Name {
            get {
                // A missing name gives an empty string, which is cached too, so the lookup runs at
                // most once.
                if (mName == null)
                    mName = Attributes.ContainsKey(DW_AT.name) ? Attributes[DW_AT.name].Value.ToString() : string.Empty;
                return mName;
            }
        }
        public AbbrevEntryCU RootEntry {
            get {
                // Resolved once by walking up to the nearest compilation unit entry; stays null,
                // and is retried on each read, if no such ancestor exists.
                if (mRootEntry == null)
                    mRootEntry = getParent<AbbrevEntryCU>();
                return mRootEntry;
            }
        }
        public bool IsDeclaration => Attributes.ContainsKey(DW_AT.declaration);
        public bool IsPrototyped => Attributes.ContainsKey(DW_AT.prototyped);
        public bool HasTypeInfo => Attributes.ContainsKey(DW_AT.type);

        /// <summary>
        /// Template constructor: no parent, RefId 0, and an empty attribute map that the parser
        /// fills with attribute codes and forms.
        /// </summary>
        internal AbbrevEntry(DW_TAG tag, bool children)
        {
            TAG = tag;
            HasChilds = children;
        }
        /// <summary>
        /// Instance constructor: each attribute is wrapped in a new Attribute, so values set on
        /// this entry do not change the template or other entries cloned from it.
        /// </summary>
        internal AbbrevEntry(AbbrevEntry parent, long refId, AbbrevEntry src)
        {
            Parent = parent;
            RefId = refId;
            TAG = src.TAG;
            HasChilds = src.HasChilds;
            foreach (var at in src.Attributes.Keys) 
                Attributes[at] = new Attribute(src.Attributes[at]);
        }

        /// <summary>
        /// Returns this entry or the nearest ancestor tagged as a variable, for example from a
        /// member entry nested under it; throws when the chain reaches the root without one.
        /// </summary>
        public AbbrevEntry getVariable()
        {
            if (TAG == DW_TAG.variable) return this;
            else if (Parent != null) return Parent.getVariable();
            throw new InvalidOperationException("Invalid call on getVariable!");
        }
        /// <summary>
        /// Size in bits: bit_size wins, else byte_size times 8 (byte_size 4 gives 32), else 0,
        /// which getSymbols treats as an unknown size.
        /// </summary>
        public ulong getSize() =>
            Attributes.ContainsKey(DW_AT.bit_size) ? Convert.ToUInt64(Attributes[DW_AT.bit_size].Value) : getByteSize() * 8;
        public ulong getByteSize() =>
            Attributes.ContainsKey(DW_AT.byte_size) ? Convert.ToUInt64(Attributes[DW_AT.byte_size].Value) : 0;
        /// <summary>
        /// The bit_offset attribute in bits, 0 when absent; getSymbols adds its whole-byte part to
        /// the address.
        /// </summary>
        public uint getBitOffset() =>
            Attributes.ContainsKey(DW_AT.bit_offset) ? Convert.ToUInt32(Attributes[DW_AT.bit_offset].Value) : 0;
        /// <summary>
        /// 0 when the entry has no type attribute; getTypeRef stops there and returns null.
        /// </summary>
        public long getTypeRefId() =>
            Attributes.ContainsKey(DW_AT.type) ? Convert.ToInt64(Attributes[DW_AT.type].Value) : 0;

        /// <summary>
        /// Reads the first opcode and its operand only. addr takes AddressSize bytes after the
        /// opcode in the unit's byte order, and plus_uconst takes a ULEB128 offset. Any other
        /// opcode yields ulong.MaxValue, the same value AbbrevEntryVariable uses for an unknown
        /// location. An empty array throws IndexOutOfRangeException at data[0].
        /// </summary>
        protected internal static ulong decodeLocationExpression(byte[] data, CompilationUnitHeader cuh)
        {
            switch ((DW_OP)data[0])
            {
                case DW_OP.addr: return (ulong)DWARFInfo.readNum(data, 1, (int)cuh.AddressSize, cuh.ChangeEndianess);
                case DW_OP.plus_uconst: return DWARFInfo.decodeLEB128(data, 1);
                default: return ulong.MaxValue;
            }
        }
        /// <summary>
        /// The search begins at Parent, so the entry itself is never returned even when it is a T;
        /// returns null if no ancestor matches.
        /// </summary>
        public T getParent<T>() where T : AbbrevEntry
        {
            AbbrevEntry p = this.Parent;
            while (p != null)
            {
                if (p is T)
                    return (T)p;

                p = p.Parent;
            }
            return null;
        }
        public Attribute getAttribute(DW_AT tag)
        {
            // Unlike the indexer on Attributes, a missing attribute gives null rather than an
            // exception.
            if (!Attributes.TryGetValue(tag, out Attribute at))
                return null;
            return at;
        }
    }
    /// <summary>
    /// Root of one compilation unit's tree; keeps the header so descendants can read the address
    /// size and byte order when decoding location expressions.
    /// </summary>
    public sealed class AbbrevEntryCU : AbbrevEntry
    {
        private DW_LANG mLanguage;
        private string mProducer;

        internal AbbrevEntryCU(AbbrevEntry parent, long refId, AbbrevEntry src, CompilationUnitHeader cuh) : base(parent, refId, src)
        {
            CUH = cuh;
            mRootEntry = this;
        }

        public DW_LANG Language
        {
            get
            {
                // 0 doubles as not yet read, so a unit without a language attribute repeats the
                // lookup on every access.
                if (mLanguage == 0)
                    mLanguage = (DW_LANG)(Attributes.ContainsKey(DW_AT.language) ? Convert.ToUInt32(Attributes[DW_AT.language].Value) : 0);
                return mLanguage;
            }
        }
        public CompilationUnitHeader CUH { get; internal set; }
        public string Producer
        {
            get
            {
                if (mProducer == null)
                    mProducer = Attributes.ContainsKey(DW_AT.producer) ?
                        Convert.ToString(Attributes[DW_AT.producer].Value) : string.Empty;
                return mProducer;
            }
        }
    }
    /// <summary>
    /// Common base for variables and members: resolves their type chains and turns them into
    /// entries in the symbol map.
    /// </summary>
    public class AbbrevEntryVarBase : AbbrevEntry
    {
        internal AbbrevEntryVarBase(AbbrevEntry parent, long refId, AbbrevEntry src) : base(parent, refId, src) { }

        /// <summary>
        /// The base location is 0, so a member's address comes entirely from the currAdr its
        /// containing structure passes in; variables override this.
        /// </summary>
        public virtual ulong Location => 0;

        /// <summary>
        /// Follows type references from entry until it reaches a type with no further type
        /// reference. Wrapper kinds that still refer onward are pushed on typeAttrStack, so the
        /// wrapper nearest entry ends at the bottom and enumeration yields the one nearest the
        /// final type first. Example: variable -&gt; volatile -&gt; pointer -&gt; int pushes
        /// volatile, then pointer, and returns int with int's byte size. An unknown id throws
        /// InvalidOperationException; other tags throw NotSupportedException.
        /// </summary>
        static AbbrevEntry getTypeRef(ELFFile elfFile, AbbrevEntry entry, Stack<AbbrevEntry> typeAttrStack, out ulong byteSize)
        {
            byteSize = 0;
            long rfId = entry.getTypeRefId();
            if (rfId == 0) return null;
            if (!elfFile.Dwarf.AbbrevEntries.TryGetValue(rfId, out AbbrevEntry etr)) 
                throw new InvalidOperationException("Type not found");

            switch (etr.TAG)
            {
                case DW_TAG.array_type:
                case DW_TAG.pointer_type:
                case DW_TAG.string_type:
                case DW_TAG.typedef:
                case DW_TAG.const_type:
                case DW_TAG.volatile_type:
                case DW_TAG.unspecified_type:
                case DW_TAG.lo_user:
                    // A wrapper with no type of its own, such as a pointer to void, ends the chain
                    // and is itself returned.
                    if (!etr.HasTypeInfo)
                    {
                        byteSize = etr.getByteSize();
                        return etr;
                    }
                    typeAttrStack.Push(etr);
                    return getTypeRef(elfFile, etr, typeAttrStack, out byteSize);
                
                case DW_TAG.enumeration_type:
                case DW_TAG.structure_type:
                case DW_TAG.subroutine_type:
                case DW_TAG.union_type:
                case DW_TAG.inlined_subroutine:
                case DW_TAG.base_type:
                    // byteSize reports the final entry's size, never that of a wrapper on the
                    // stack.
                    byteSize = etr.getByteSize();
                    return etr;
            }
            throw new NotSupportedException(etr.TAG.ToString());
        }
        /// <summary>
        /// Builds a C-like type text from the resolved chain, visiting wrappers from the final type
        /// outward. For volatile -&gt; pointer -&gt; int the text goes "int ", then "int *", then
        /// "volatile int *". const wrappers add nothing, and a name-only result keeps its trailing
        /// space.
        /// </summary>
        public string getTypeStr(ELFFile elfFile)
        {
            Stack<AbbrevEntry> attrStack = new Stack<AbbrevEntry>();
            AbbrevEntry typeRef = getTypeRef(elfFile, this, attrStack, out _);

            StringBuilder sb = new StringBuilder();
            string typeName = typeRef?.Name;
            if (!string.IsNullOrEmpty(typeName))
                sb.Append(typeName + " ");

            // A typedef name is used only when the final type had no name, and then only the first
            // typedef met.
            bool tpNameDone = sb.Length > 0;
            foreach (AbbrevEntry e in attrStack)
            {
                switch (e.TAG)
                {
                    case DW_TAG.typedef: 
                        if (!tpNameDone)
                        {
                            tpNameDone = true;
                            sb.Append(e.Name + " ");
                        }
                        break;
                    case DW_TAG.pointer_type:
                    case DW_TAG.string_type:
                        sb.Append('*');  
                        break;
                    case DW_TAG.array_type: 
                        sb.Append("[]");  
                        break;
                    case DW_TAG.volatile_type: 
                        // Takes the tag's name up to its first underscore, here volatile, and puts
                        // it in front of everything built so far.
                        sb.Insert(0, e.TAG.ToString().Substring(0, e.TAG.ToString().IndexOf('_')) + " "); 
                        break;
                    
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Builds keys such as parent.name[1][2]; an empty or null parent adds no dot, so top-level
        /// variables are keyed by their name alone. The 18 extra characters are only an initial
        /// capacity guess for the indices.
        /// </summary>
        static string createSymbolKey(string name, string parent, long[] arrayIdx)
        {
            StringBuilder sk = new StringBuilder(name.Length + (parent!= null ? parent.Length + 1 : 0) + (arrayIdx != null ? 18 : 0));
            if (!string.IsNullOrEmpty(parent))
            {
                sk.Append(parent);
                sk.Append('.');
            }
            sk.Append(name);
            if (arrayIdx != null)
            {
                for (var i = 0; i < arrayIdx.Length; i++)
                {
                    sk.Append('[');
                    sk.Append(arrayIdx[i]);
                    sk.Append(']');
                }
            }
            return sk.ToString();
        }
        /// <summary>
        /// Records this entry under its key, then recurses once per array element or once per
        /// member of a structure or union, passing the accumulated address down. A non-null typeRef
        /// marks an array-element call: the element type is already resolved, and byteSize is the
        /// element stride in bytes. An entry that turns out to have no usable type or size is
        /// removed again.
        /// </summary>
        protected void getSymbols(ELFFile elfFile, ulong currAdr, string parent, ConcurrentDictionary<string, UpdaterSymbols> symbols, 
                              long[] arrayIdx = null, long arrayIdxFlat = -1, AbbrevEntry typeRef = null, ulong byteSize = 0)
        {
            string symbolKey = createSymbolKey(Name, parent, arrayIdx);

            uint bitOffset = getBitOffset();
            // A variable or member adds its own location plus the whole bytes of bit_offset
            // (bit_offset 12 adds 1). An element instead adds index times stride, e.g. index 3
            // with stride 4 adds 12, on top of the array's address already in currAdr.
            currAdr += (ulong)(arrayIdx == null ? (long)Location + bitOffset / 8 : arrayIdxFlat * (long)byteSize);
            var smb = new UpdaterSymbols(currAdr, typeRef == null ? getSize() : typeRef.getSize(), bitOffset, arrayIdxFlat, this);
            // Stored before the type is known so the size can be patched or the entry removed
            // below; an existing entry with the same key is overwritten.
            symbols[symbolKey] = smb;
            bool symWithSizeZero = smb.Size == 0;
            AbbrevEntry aeEntry = typeRef;
            ulong typeRefByteSize = 0;
            Stack <AbbrevEntry> typeAttrStack = new Stack<AbbrevEntry>();
            
            // Element calls skip this block and leave typeAttrStack empty, so elements are never
            // expanded as arrays again and the declaration checks do not apply to them.
            if (typeRef == null)
            {
                aeEntry = getTypeRef(elfFile, this, typeAttrStack, out typeRefByteSize);
                // A pointer nearest the variable ends the type; the pointed-to entries are dropped,
                // so an unspecified type behind a pointer is accepted as that pointer.
                var ptrEntry = typeAttrStack.LastOrDefault(x => x.TAG == DW_TAG.pointer_type);
                // Popping runs until the pointer itself is removed, leaving only wrappers between
                // the variable and that pointer, and the pointer's byte size becomes the stride.
                // So a pointer to an array is not expanded, while an array of pointers still is.
                if (ptrEntry != null)
                {
                    while (typeAttrStack.Pop() != ptrEntry) { }
                    aeEntry = ptrEntry;
                    typeRefByteSize = ptrEntry.getByteSize();
                }
                // Without a size on the entry itself, the resolved type supplies it; with no type
                // at all, the entry is dropped.
                if (symWithSizeZero)
                {
                    if (aeEntry != null)
                        smb.Size = aeEntry.getSize();
                    else
                    {
                        smb.Size = 0;
                        _ = symbols.TryRemove(symbolKey, out _);
                        return;
                    }
                }

                // Declarations, prototyped types and anything still sized 0 produce no symbol.
                if (aeEntry.IsDeclaration || aeEntry.IsPrototyped || smb.Size == 0)
                {
                    _ = symbols.TryRemove(symbolKey, out _);
                    return;
                }
            }

            // check if type is array
            List<long> upperBounds = null;
            // Enumeration starts at the wrapper nearest the final type. The first array entry that
            // has subrange upper bounds is used, since getUpperBounds resets the list to null when
            // it finds none.
            foreach (var e in typeAttrStack)
            {
                if (e.TAG == DW_TAG.array_type) 
                    ((AbbrevEntryArray)e).getUpperBounds(ref upperBounds);
                if (upperBounds != null)
                    break;
            }

            if (upperBounds?.Count > 0)
            {
                // Each bound is the highest index, so its dimension has ub + 1 elements. Bounds 2
                // and 3 give 3 * 4 = 12 elements, and a zero-size entry grows from the element
                // size (32 bits for a 4-byte int) to 384 bits.
                long arrayLength = 1;
                foreach (var ub in upperBounds)
                {
                    arrayLength *= (ub + 1);
                    if (symWithSizeZero)
                        smb.Size *= (ulong)(ub + 1);
                }
                // Flat mode gives one index per element: name[0] through name[11] in the example
                // above.
                if (elfFile.CreateFlatArrays)
                {
                    var arrayIdx1f = new long[1];
                    long i = 0;
                    while (i < arrayLength)
                    {
                        // The same index array is mutated after each call; this works because the
                        // key string is built inside the call, before the increment.
                        getSymbols(elfFile, currAdr, parent, symbols, arrayIdx1f, i, aeEntry, typeRefByteSize);
                        ++i;
                        ++arrayIdx1f[0];
                    }
                }
                else
                {
                    var arrayIdxnf = new long[upperBounds.Count];
                    long i = 0;

                    while (i < arrayLength)
                    {
                        getSymbols(elfFile, currAdr, parent, symbols, arrayIdxnf, i, aeEntry, typeRefByteSize);
                        // Advances the index like an odometer, last dimension fastest: with bounds
                        // 1 and 2 the order is [0][0], [0][1], [0][2], [1][0]. The flat counter i
                        // still drives the address, so element i sits at i times the stride.
                        int j = upperBounds.Count - 1;
                        while (j >= 0)
                        {
                            if (arrayIdxnf[j] == upperBounds[j])
                                arrayIdxnf[j] = 0;
                            else
                            {
                                ++arrayIdxnf[j];
                                break;
                            }
                            --j;
                        }
                        ++i;
                    }
                }
            }
            else
            {
                switch (aeEntry.TAG)
                {
                    case DW_TAG.structure_type:
                    case DW_TAG.union_type:
                        // Nesting depth is the number of dots in the key, e.g. a.b.c has depth 2.
                        // At or beyond MaxVarDepth, members are not expanded, which also bounds
                        // the recursion through nested types.
                        var splittedParents = new List<string>(symbolKey.Split('.'));
                        if (splittedParents.Count - 1 >= elfFile.MaxVarDepth) // limit depth
                        {
                            break;
                        }
                        foreach (var child in aeEntry.Childs)
                            if (child is AbbrevEntryMember m)
                            {
                                // A member's address adds its byte offset (BitOffset / 8) to the
                                // containing address, since its own Location is 0.
                                string memberName = m.Name; 
                                // Skips a member whose name equals a segment already in the path,
                                // e.g. a member named next under the key list.next.
                                if (!splittedParents.Contains(memberName))
                                    m.getSymbols(elfFile, currAdr + (ulong)m.BitOffset / 8, symbolKey, symbols);
                            }
                        break;
                    // These kinds end the expansion, and the entry recorded above is the whole
                    // symbol; a pointer's target is not followed.
                    case DW_TAG.enumeration_type:
                    case DW_TAG.pointer_type:
                    case DW_TAG.subroutine_type:
                    case DW_TAG.base_type:
                    case DW_TAG.const_type:
                    case DW_TAG.volatile_type:
                        break;
                    default:
                        // Any other resolved kind, such as a typedef or string type that ends the
                        // chain, throws NotSupportedException and aborts the walk.
                        throw new NotSupportedException(aeEntry.TAG.ToString());
                }
            }
        }
    }
    /// <summary>
    /// An array type entry whose subrange children carry the dimension bounds.
    /// </summary>
    public sealed class AbbrevEntryArray : AbbrevEntry
    {
        internal AbbrevEntryArray(AbbrevEntry parent, long refId, AbbrevEntry src) : base(parent, refId, src) { }

        /// <summary>
        /// Collects the upper_bound values of subrange children in order, one per dimension.
        /// Subranges without one are skipped, and the list stays null when none has one.
        /// </summary>
        internal void getUpperBounds(ref List<long> upperBounds)
        {
            upperBounds = null;
            foreach (var ae in Childs)
            {
                if (ae.TAG == DW_TAG.subrange_type && ae.Attributes.ContainsKey(DW_AT.upper_bound))
                {
                    if (upperBounds == null)
                        upperBounds = new List<long>();
                    upperBounds.Add(Convert.ToInt64(ae.Attributes[DW_AT.upper_bound].Value));
                }
            }
        }
    }
    public sealed class AbbrevEntryVariable : AbbrevEntryVarBase
    {
        /// <summary>
        /// ulong.MaxValue means unknown. It is also what decodeLocationExpression returns for
        /// unsupported opcodes, so such locations are decoded again on each read.
        /// </summary>
        private ulong mLocation = ulong.MaxValue;

        internal AbbrevEntryVariable(AbbrevEntry parent, long refId, AbbrevEntry src) : base(parent, refId, src) { }

        public override ulong Location
        {
            get
            {
                if (mLocation == ulong.MaxValue && Attributes.ContainsKey(DW_AT.location))
                {
                    var at = Attributes[DW_AT.location];
                    var form = at.FORM;
                    // Only block and exprloc forms hold an expression; other forms leave the
                    // location unknown.
                    if (form == DW_FORM.block2 || form == DW_FORM.block4 ||
                        form == DW_FORM.block || form == DW_FORM.block1 || form == DW_FORM.exprloc)
                        mLocation = decodeLocationExpression((byte[])at.Value, RootEntry.CUH);
                }
                return mLocation;
            }
        }

        public bool IsExternal => Attributes.ContainsKey(DW_AT.external);
        /// <summary>
        /// A location attribute is what makes a variable a symbol candidate; being external alone
        /// does not.
        /// </summary>
        public bool IsSymbol => Attributes.ContainsKey(DW_AT.location);
        public bool IsExternalSymbol => IsExternal && IsSymbol;
        /// <summary>
        /// Entry point for one variable: it starts from address 0 and no parent, so the key is the
        /// bare name and the address is the decoded location.
        /// </summary>
        public void createSymbols(ELFFile elfFile, ConcurrentDictionary<string, UpdaterSymbols> symbols)
            => getSymbols(elfFile, 0, string.Empty, symbols);
    }
    public sealed class AbbrevEntryMember : AbbrevEntryVarBase
    {
        internal AbbrevEntryMember(AbbrevEntry parent, long refId, AbbrevEntry src) : base(parent, refId, src) { }

        /// <summary>
        /// Offset from the start of the containing type, in bits. data_member_location is in bytes,
        /// either as an expression such as plus_uconst 12 or as a constant 12, and both give 96.
        /// data_bit_offset is already in bits and is used as is; neither attribute gives 0.
        /// </summary>
        public long BitOffset
        {
            get
            {
                if (Attributes.ContainsKey(DW_AT.data_member_location))
                {
                    object co = Attributes[DW_AT.data_member_location].Value;
                    if (co is byte[])
                        return 8 * (long)decodeLocationExpression((byte[])co, RootEntry.CUH);
                    return Convert.ToInt32(co) * 8;
                }
                else if (Attributes.ContainsKey(DW_AT.data_bit_offset))
                    return Convert.ToInt32(Attributes[DW_AT.data_bit_offset].Value);
                return 0;
            }
        }
    }
    /// <summary>
    /// Header of one compilation unit, read field by field in on-disk order; the reader must be
    /// positioned at the unit's start.
    /// </summary>
    public sealed class CompilationUnitHeader
    {
        public bool ChangeEndianess { get; }
        public bool Is64Bit { get; }
        public ulong Length { get; }
        public ushort Version { get; }
        public ulong Offset { get; }
        public byte AddressSize { get; }
        public List<AbbrevEntry> RootEntries { get; internal set; } = new List<AbbrevEntry>();

        /// <summary>
        /// bytesDone reports the header bytes read after the length field: 2 + 4 + 1 = 7 in the
        /// 32-bit format and 2 + 8 + 1 = 11 in the 64-bit format. The length field's own bytes are
        /// not included.
        /// </summary>
        internal CompilationUnitHeader(BinaryReader br, bool changeEndianess, ref int bytesDone)
        {
            ChangeEndianess = changeEndianess;
            bytesDone = 0;

            // readAdrOrLen also reports whether the unit uses the 64-bit format, which sets the
            // width of the offset field below.
            Length = (ulong)DWARFInfo.readAdrOrLen(br, changeEndianess, out bool is64);
            Is64Bit = is64;

            Version = (ushort)DWARFInfo.readNum(br, 2, changeEndianess);
            // Only versions 2 to 4 share this header layout; version 5 and later are rejected.
            if (Version < 2 || Version > 4)
                throw new NotSupportedException(string.Format("Unsupported DWARF Version {0}", Version));
            // Counted only after the check, so a rejected version leaves bytesDone at 0.
            bytesDone += 2;

            // In this header layout, this field is the offset of the unit's abbreviation table.
            Offset = (ulong)DWARFInfo.readNum(br, Is64Bit ? 8 : 4, changeEndianess);
            bytesDone += Is64Bit ? 8 : 4;

            // The operand width decodeLocationExpression uses for addr.
            AddressSize = (byte)DWARFInfo.readNum(br, 1, changeEndianess);
            bytesDone++;
        }
    }
}
