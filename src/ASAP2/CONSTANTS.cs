namespace bravelia.ASAP2
{
	/// <summary>
	/// Property grid categories of the model's nodes.
	/// </summary>
	public static class CONSTANTS
	{
		public const string CAT_DATA = "Data";
		public const string CAT_DATA_LIMIT = "Data.Limit";
		public const string CAT_DATA_LINK = "Data.Link";
	}

	/// <summary>
	/// Holder of keyword constants shared by the IF_DATA nodes (imported with using static).
	/// </summary>
	public static class A2LC
	{
	}
}
