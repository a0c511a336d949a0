namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// ODX object referenceable by its ID; initialize is the first init pass (registers the ID).
    /// </summary>
    public interface IId
    {
        string ID { get; set; }

        void initialize(ODXRoot odx);
    }
}
