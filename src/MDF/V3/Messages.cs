/*
 * Holds a message format string whose placeholder takes the channel type.
 */
namespace bravelia.MDF.V3
{
    internal static class Messages
    {
        /// <summary>
        /// {0} channel type
        /// </summary>
        internal const string Not_supported_ChannelType = "Channel type {0} is not supported by MDF version 3.";
    }
}
