namespace bravelia.Symbols
{
    #region References

    using bravelia.ASAP2;
    using bravelia.Helpers;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    #endregion References

    /// <summary>
    /// Base of the symbol sources (e.g. ELF) the A2L addresses are compared with.
    /// </summary>
    public abstract class SymbolFile
    {
        #region Fields

        private static readonly Regex mIndexPattern = new Regex(@"\[([^\]]*)\]");

        #endregion Fields

        #region Constructors

        protected SymbolFile(string sourceFile)
        {
            SourceFile = sourceFile;
        }

        #endregion Constructors

        #region Properties

        public string SourceFile { get; protected set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Compares the addresses of the A2L objects with the symbols and returns one entry per object.
        /// </summary>
        public abstract IList<UpdateData> getValuesToSynchronize(A2LParser parser, out ulong dataSegStart, out ulong dataSegLen);

        /// <summary>
        /// Writes the indices of name in decimal (a[0x3] -> a[3]) and returns the name with every index
        /// replaced by '*' (a[3][4] -> a[*][*]). An index that is no number throws.
        /// </summary>
        protected static string evaluateIndizes(ref string name)
        {
            name = mIndexPattern.Replace(name, m => "[" + m.Groups[1].Value.parse2IntVal() + "]");
            return mIndexPattern.Replace(name, "[*]");
        }

        /// <summary>
        /// Objects created from an INSTANCE are not compared themselves: each one at an old address that
        /// was updated gets the same update.
        /// </summary>
        protected static void syncFromUpdatedAddresses(List<UpdateData> list, Dictionary<ulong, UpdateData> updaterAddrRefs)
        {
            var modules = new HashSet<A2LMODULE>();
            foreach (var upd in updaterAddrRefs.Values)
                modules.Add(upd.AddressRef.getParent<A2LMODULE>());
            foreach (var mod in modules)
            {
                if (mod == null)
                    continue;
                foreach (var addressRef in mod.enumChildNodes<A2LADDRESS>())
                {
                    if (addressRef.IsInstanced && updaterAddrRefs.TryGetValue(addressRef.Address, out var upd))
                        list.Add(new UpdateData(addressRef, upd.Type, upd.Address, upd.Size));
                }
            }
        }

        #endregion Methods
    }
}
