/*
 * Result of a paste. Ok is 0, the warning members sit at 1 to 3, and the error members sit at 4 to
 * 8. The Description texts supply user messages.
 */
namespace bravelia.ASAP2
{
    using System.ComponentModel;

    public enum PasteResult
    {
        Ok,
        Warn,
        [Description("Values violates destination value limits.")]
        WarnDstLimitViolated,
        [Description("Values does not fit into current object.")]
        WarnDoesNotFit,
        Err,
        [Description("Required format is not available.")]
        ErrSrcFormatNotAvailable,
        [Description("Source format is not supported.")]
        ErrNotSupportedByTargetValue,
        [Description("Source value format does not fit.")]
        ErrSrcWrongValueFormat,
        [Description("Source is a non quadratic array.")]
        ErrSrcNonQuadratic,
    }

}
