/*
 * Maps ID strings to the ODX objects of a single document, and gives typed lookups that return
 * null instead of throwing.
 */
using System.Collections.Generic;

namespace bravelia.Diagnose.ODX
{
    internal sealed class IdDict : Dictionary<string, IId>
    {
        public IdDict() { }

        /// <summary>
        /// Returns null for a null or empty key, for an unknown key, or when the stored object is
        /// not a T, because the as cast yields null.
        /// </summary>
        private T getValue<T>(string key) where T : class, IId
        {
            if (string.IsNullOrEmpty(key))
                return null;
            if (!TryGetValue(key, out IId value))
                return null;
            return value as T;
        }

        internal T getValue<T>(IdRef key) where T : class, IId
        {
            return key == null ? null : getValue<T>(key.ID_REF);
        }
    }
}
