namespace bravelia.ASAP2
{
    using System.ComponentModel;

    /// <summary>
    /// Indent unit of written A2L text (A2LNODE.getIndent); 0 is two spaces.
    /// </summary>
    public enum WriterIndent
    {
        [Description("Two spaces")]
        TwoSpaces = 0,
        [Description("Tab")]
        Tab = 1
    }
}
