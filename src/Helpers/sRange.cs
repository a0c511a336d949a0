namespace bravelia.Helpers
{
    /// <summary>
    /// Closed value range [Min, Max].
    /// </summary>
    public struct sRange
    {
        public double Min;
        public double Max;
    }
}
