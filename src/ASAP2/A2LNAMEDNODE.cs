using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2
{
	/// <summary>
	/// Base class of all nodes that carry an own name (the first parameter of their keyword).
	/// </summary>
	public abstract class A2LNAMEDNODE : A2LNODE
	{
		protected string mDisplayName;

		protected internal A2LNAMEDNODE() { }

		protected A2LNAMEDNODE(int startLine) : base(startLine) { }

		protected internal A2LNAMEDNODE(A2LNODE node, A2LNODE parent) : base(node, parent)
		{
			if (node is A2LNAMEDNODE named)
			{
				Name = named.Name;
				mDisplayName = named.mDisplayName;
			}
		}

		/// <summary>
		/// Name of this node.
		/// </summary>
		[XmlAttribute]
		[ReadOnly(true)]
		[Category(CONSTANTS.CAT_DATA)]
		public override string Name { get; set; }

		/// <summary>
		/// The DISPLAY_IDENTIFIER, or the name when none is given.
		/// </summary>
		[XmlIgnore]
		[Category(CONSTANTS.CAT_DATA)]
		public string DisplayName
		{
			get => string.IsNullOrEmpty(mDisplayName) ? Name : mDisplayName;
			set => mDisplayName = value;
		}
	}
}
