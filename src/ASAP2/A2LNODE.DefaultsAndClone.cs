using System;
using System.Collections.Generic;

namespace bravelia.ASAP2
{
	public abstract partial class A2LNODE
	{
		#region CONSTANTS
		protected internal const string Cat_Data = CONSTANTS.CAT_DATA;
		protected internal const string Cat_DataLimit = CONSTANTS.CAT_DATA_LIMIT;
		#endregion

		#region FIELDS
		/// <summary>
		/// The conversion used when a node names no conversion (or NO_COMPU_METHOD).
		/// </summary>
		internal static readonly A2LCOMPU_METHOD mDefaultCompuMethod = new A2LCOMPU_METHOD(NoCompuMethod);

		/// <summary>
		/// The conversion used when a node names a conversion the project does not hold.
		/// </summary>
		internal static readonly A2LCOMPU_METHOD mReplaceCompuMethod = new A2LCOMPU_METHOD(NoCompuMethod);
		#endregion

		#region METHODS
		/// <summary>
		/// The first direct child of type T, or null.
		/// </summary>
		public T getNode<T>() where T : A2LNODE => getNode<T>(false);

		/// <summary>
		/// A copy of this node and its subtree (same property values) under parent; used to give
		/// nodes created from a type definition their own children.
		/// </summary>
		internal A2LNODE cloneNode(A2LNODE parent)
		{
			var node = (A2LNODE)MemberwiseClone();
			node.Parent = parent;
			if (Childs != null)
			{
				node.Childs = new List<A2LNODE>(Childs.Count);
				foreach (var child in Childs)
					node.Childs.Add(child.cloneNode(node));
			}
			return node;
		}
		#endregion
	}
}
