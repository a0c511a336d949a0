namespace bravelia.Symbols.ELF
{
    using bravelia.Symbols.ELF.DWARF;

    /// <summary>
    /// A symbol found in the ELF symbol table or in the DWARF data: address and size in bits.
    /// </summary>
    public sealed class UpdaterSymbols
    {
        internal UpdaterSymbols(ELFFile.SymbolValue symbol)
            : this(symbol.Symbol.Value, symbol.Symbol.Size * 8, 0, -1, null)
        {
        }

        internal UpdaterSymbols(ulong address, ulong size, uint bitOffset, long arrayIndex, AbbrevEntryVarBase entry)
        {
            Address = address;
            Size = size;
            BitOffset = bitOffset;
            ArrayIndex = arrayIndex;
            Entry = entry;
        }

        public ulong Address { get; }
        /// <summary>Size in bits.</summary>
        public ulong Size { get; internal set; }
        public ulong ByteSize => (Size + 7) / 8;
        public uint BitOffset { get; }
        /// <summary>Flat index of an array element, -1 otherwise.</summary>
        public long ArrayIndex { get; }
        /// <summary>The DWARF entry (variable or member), null for an ELF symbol table entry.</summary>
        public AbbrevEntryVarBase Entry { get; }
    }
}
