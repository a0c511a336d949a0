/*
 * Writer output order choices coded 0 to 3, with Description texts for display. None keeps the
 * order read from the source.
 */
namespace bravelia.ASAP2
{
    using System.ComponentModel;

    public enum WriterSortMode
    {
        [Description("Not ordered (as read from source)")]
        None = 0,
        [Description("Sort by name")]
        ByName = 1,
        [Description("Sort by object type")]
        ByTypeAndName = 2,
        [Description("Sort by object address")]
        ByAddressAndName = 3
    }
}
