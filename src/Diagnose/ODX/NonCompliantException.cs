/*
 * Sealed ApplicationException subtype whose internal constructors let only this assembly create
 * it.
 */
using System;

namespace bravelia.Diagnose.ODX {
    public sealed class NonCompliantException : ApplicationException {
        internal NonCompliantException(string message) : base(message) { }
        /// <summary>
        /// Keeps the causing exception as InnerException.
        /// </summary>
        internal NonCompliantException(string message, Exception ex) : base(message, ex) { }
    }
}
