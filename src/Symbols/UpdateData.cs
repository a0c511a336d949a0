namespace bravelia.Symbols
{
    using bravelia.ASAP2;

    /// <summary>
    /// Result of comparing an A2L object with the symbol source.
    /// </summary>
    public enum UpdateType
    {
        /// <summary>Address and size equal the symbol's.</summary>
        Matched,
        /// <summary>No symbol found.</summary>
        NotMatched,
        /// <summary>Same size, other address.</summary>
        AddrMismatch,
        /// <summary>Size differs (and maybe the address).</summary>
        SizeAndAddrMismatch,
    }

    /// <summary>
    /// One A2L object with the address and size (bytes) it must get.
    /// </summary>
    public sealed class UpdateData
    {
        public UpdateData(A2LADDRESS addressRef, UpdateType type, ulong address, ulong size)
        {
            AddressRef = addressRef;
            Type = type;
            Address = address;
            Size = size;
        }

        public A2LADDRESS AddressRef { get; }
        public UpdateType Type { get; }
        public ulong Address { get; }
        public ulong Size { get; }
    }
}
