namespace bravelia.ASAP2
{
	/// <summary>
	/// A node with a name to display and a text built from its description and annotations.
	/// </summary>
	public interface IA2LDescription
	{
		string DisplayName { get; }

		string getDescriptionAndAnnotation(bool addUserObjects, int maxLines);
	}

	/// <summary>
	/// A memory area described in MOD_PAR (MEMORY_SEGMENT or MEMORY_LAYOUT).
	/// </summary>
	public interface IA2LMemory
	{
		bool IsReadOnly { get; }

		bool contains(uint address);

		string toUserDescriptrion();
	}

	/// <summary>
	/// A node that has work to do once the whole file is loaded; the parser calls execute on
	/// every node implementing it.
	/// </summary>
	public interface IBuildAfterLoad
	{
		void execute(A2LParser parser);
	}

	/// <summary>
	/// A data file (memory image) holding the values of a module's calibration objects.
	/// </summary>
	public interface IDataFile
	{
		/// <summary>
		/// True once a segment's data was changed after loading.
		/// </summary>
		bool IsDirty { get; set; }

		string SourceFilename { get; }

		/// <summary>
		/// The segment holding len bytes from address, or null.
		/// </summary>
		MemorySegment findMemSeg(uint address, int len = 1);
	}
}
