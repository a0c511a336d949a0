/*
 * Supplies string extension helpers for the ASAP2 parser that turn a token into an enum value and
 * expand backslash escapes. Enum conversion uses either Enum.TryParse or a shared per-type name
 * cache guarded by a lock, and that cache is rebuilt whenever the parser's strict setting differs
 * from the one it was built with. An unrecognised name yields default(T) and raises a warning
 * through the parser only when a node is supplied.
 */
using bravelia.Helpers;
using bravelia.ASAP2.Compu;
using bravelia.ASAP2.Exceptions;
using bravelia.ASAP2.MD;
using bravelia.ASAP2.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace bravelia.ASAP2.Helpers
{
    public static class Extensions
    {
        /// <summary>
        /// Strictness the cached dictionaries were built for; read and written only while holding
        /// the lock on mEnumTypeDicts.
        /// </summary>
        private static bool mStrictParsing;

        internal static T parseEnum<T>(this string str, A2LParser parser,
            A2LNODE node = null, bool useReflection = false) where T : struct
        {
            if (useReflection)
            {
                // Matching ignores case unless the parser is strict.
                bool success = Enum.TryParse<T>(str, !parser.StrictParsing, out T parsedEnum);
                if (!success && node != null)
                {
                    parser.onParserMessage(new ParserEventArgs(node, MessageType.Warning,
                        string.Format(Resources.strInvalidEnum, str, typeof(T).Name)));
                }
                return success ? parsedEnum : default(T);
            }

            lock (mEnumTypeDicts)
            {
                // Each switch between strict and lenient parsers discards every cached dictionary,
                // so they are rebuilt on next use.
                if (mStrictParsing != parser.StrictParsing)
                {
                    mStrictParsing = parser.StrictParsing;
                    mEnumTypeDicts.Clear();
                }

                Type enumType = typeof(T);
                if (!mEnumTypeDicts.TryGetValue(enumType, out var enumDict))
                {
                    // The comparer fixes case sensitivity for the dictionary's lifetime, which is
                    // why a strictness change must clear the cache.
                    var stringComparer = mStrictParsing ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
                    enumDict = mEnumTypeDicts[enumType] = new Dictionary<string, object>(stringComparer);
                    var enumValues = Enum.GetValues(enumType);
                    foreach (var ev in enumValues) enumDict[ev.ToString()] = ev;
                }
                bool success = enumDict.TryGetValue(str, out var parsedEnum);
                if (!success && node != null)
                {
                    parser.onParserMessage(new ParserEventArgs(node, MessageType.Warning,
                        string.Format(Resources.strInvalidEnum, str, enumType.Name)));
                }
                // Unknown names return default(T), the enum's zero value.
                return success ? (T)parsedEnum : default(T);
            }
        }

        /// <summary>
        /// conv. escaped string to unescaped string
        /// </summary>
        public static string unescapeStr(this string input)
        {
            // Created lazily at the first escape, so input without one is returned unchanged and
            // nothing is allocated.
            StringBuilder result = null;
            for (int i = 0; i < input.Length; i++)
            {
                var c = input[i];
                // A backslash in the last position has nothing to escape and is kept as a literal.
                if (c != '\\' || i >= input.Length - 1)
                {
                    result?.Append(c);
                    continue;
                }

                if (result == null)
                {
                    result = new StringBuilder();
                    // Copies the text that precedes the first backslash.
                    result.Append(input, 0, i);
                }

                // Steps past the escaped character so the loop resumes after it.
                c = input[++i];
                switch (c)
                {
                    case '\"':
                    case '\\':
                    case '`':
                        result.Append(c);
                        break;

                    case 't':
                        result.Append('\t');
                        break;

                    case 'r':
                        result.Append('\r');
                        break;

                    case 'n':
                        result.Append('\n');
                        break;

                    default:
                        // Unknown escapes keep both characters, so "\x" stays "\x".
                        result.Append(input[i - 1]);
                        result.Append(c);
                        break;
                }
            }
            return result != null ? result.ToString() : input;
        }

        // Cache the enum names per type to enable faster conversion from string to enum
        private readonly static IDictionary<Type, Dictionary<string, object>> mEnumTypeDicts =
            new Dictionary<Type, Dictionary<string, object>>();
    }
}
