namespace bravelia.MDF {
	public sealed class RawDataRecord {
		public double Timestamp;
		public byte[] Data;

		/// <summary>
		/// Leaves Data null and Timestamp zero until callers assign them.
		/// </summary>
		public RawDataRecord() { }
	}
}
