namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// Object carrying an ODX DESC element as (HTML) text.
    /// </summary>
    public interface IDescription
    {
        string Description { get; set; }
    }
}
