using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using static bravelia.ASAP2.CONSTANTS;

namespace bravelia.ASAP2
{
	/// <summary>
	/// Base of the nodes that group other objects by name through reference lists (FUNCTION,
	/// GROUP); the lists are the A2LREFERENCE children.
	/// </summary>
	public abstract class A2LREFBASE : A2LNAMEDNODE, IA2LDescription
	{
		#region Constructor

		internal A2LREFBASE(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA)]
		public string Description { get; set; }

		/// <summary>
		/// The nodes named in the direct reference lists of this node, in list order; names that
		/// do not resolve are left out.
		/// </summary>
		[XmlIgnore, Category(CAT_DATA), Description("The list of refenced nodes within the ASAP2 hierarchy.")]
		public A2LNODE[] ReferencedNodes
		{
			get
			{
				List<A2LNODE> list = [];
				foreach (A2LREFERENCE rf in getNodeList<A2LREFERENCE>(false))
					list.AddRange(rf.ReferencedNodes);
				return list.ToArray();
			}
		}

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			Name = parameterList[i++];
			Description = parameterList[i++].unescapeStr();
			return true;
		}

		public string getDescriptionAndAnnotation(bool addUserObjects, int maxLines)
			=> getDescriptionAndAnnotation(Description, addUserObjects, maxLines);

		#endregion
	}

	/// <summary>
	/// Function of the control unit with its defined, referenced, input, output and local objects
	/// and its sub functions.
	/// </summary>
	public sealed class A2LFUNCTION : A2LREFBASE
	{
		#region Constructor

		internal A2LFUNCTION(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA), DefaultValue(null)]
		public string FunctionVersion { get; set; }

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			base.onInitFromParameter(parser, ref parameterList, startIndex);
			int i = startIndex + 2;
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case "FUNCTION_VERSION":
						FunctionVersion = parameterList[i++].unescapeStr();
						break;
				}
			}
			return true;
		}

		#endregion
	}

	/// <summary>
	/// Group of characteristics, measurements, functions and sub groups; ROOT marks a top level
	/// group.
	/// </summary>
	public sealed class A2LGROUP : A2LREFBASE
	{
		#region Constructor

		internal A2LGROUP(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA), DefaultValue(false)]
		public bool Root { get; set; }

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			base.onInitFromParameter(parser, ref parameterList, startIndex);
			int i = startIndex + 2;
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case "ROOT":
						Root = true;
						break;
				}
			}
			return true;
		}

		#endregion
	}

	/// <summary>
	/// Access rights of a user level: the groups it may see (REF_GROUP children) and whether they
	/// are read only.
	/// </summary>
	public sealed class A2LUSER_RIGHTS : A2LNAMEDNODE
	{
		#region Constructor

		internal A2LUSER_RIGHTS(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA), DefaultValue(false)]
		public bool ReadOnly { get; set; }

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			Name = parameterList[i++];
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case A2LC_ReadOnly:
						ReadOnly = true;
						break;
				}
			}
			return true;
		}

		#endregion
	}

	/// <summary>
	/// A list of object names. The keyword (the node's Type) decides in which project dictionary
	/// the names are looked up.
	/// </summary>
	public abstract class A2LREFERENCE : A2LNODE
	{
		#region Constructor

		internal A2LREFERENCE(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[Category(CAT_DATA)]
		public List<string> References { get; set; } = [];

		/// <summary>
		/// The nodes the names resolve to, in list order; names that do not resolve are left out.
		/// </summary>
		[XmlIgnore, Category(CAT_DATA), Description("The list of refenced nodes within the ASAP2 hierarchy.")]
		public A2LNODE[] ReferencedNodes
		{
			get
			{
				List<A2LNODE> list = new List<A2LNODE>(References.Count);
				A2LPROJECT project = getParent<A2LPROJECT>();
				if (project == null)
					return list.ToArray();
				foreach (string name in References)
				{
					A2LNODE node = resolve(project, name);
					if (node != null)
						list.Add(node);
				}
				return list.ToArray();
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Every parameter is a name.
		/// </summary>
		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			for (int i = startIndex; i < parameterList.Count; i++)
				References.Add(parameterList[i]);
			return true;
		}

		/// <summary>
		/// Removes the name of the node from the list; true if it was listed.
		/// </summary>
		public bool deleteNode(A2LNAMEDNODE node)
		{
			return node != null && References.Remove(node.Name);
		}

		protected virtual A2LNODE resolve(A2LPROJECT project, string name)
		{
			switch (Type)
			{
				case A2LType.DEF_CHARACTERISTIC:
				case A2LType.REF_CHARACTERISTIC:
				case A2LType.DEPENDENT_CHARACTERISTIC:
				case A2LType.VIRTUAL_CHARACTERISTIC:
					{
						project.CharDict.TryGetValue(name, out var node);
						return node;
					}
				case A2LType.REF_MEASUREMENT:
				case A2LType.IN_MEASUREMENT:
				case A2LType.OUT_MEASUREMENT:
				case A2LType.LOC_MEASUREMENT:
				case A2LType.VIRTUAL:
					{
						project.MeasDict.TryGetValue(name, out var node);
						return node;
					}
				case A2LType.REF_GROUP:
				case A2LType.SUB_GROUP:
					{
						project.GroupDict.TryGetValue(name, out var node);
						return node;
					}
				case A2LType.SUB_FUNCTION:
				case A2LType.FUNCTION_LIST:
					{
						project.FuncDict.TryGetValue(name, out var node);
						return node;
					}
				default:
					{
						// Lists that may name any object (e.g. the transformer objects).
						if (project.CharDict.TryGetValue(name, out var c))
							return c;
						if (project.MeasDict.TryGetValue(name, out var m))
							return m;
						project.BlobDict.TryGetValue(name, out var b);
						return b;
					}
			}
		}

		#endregion
	}

	/// <summary>
	/// Characteristics defined in a function.
	/// </summary>
	public sealed class A2LDEF_CHARACTERISTIC : A2LREFERENCE
	{
		internal A2LDEF_CHARACTERISTIC(int startLine) : base(startLine) { }
	}

	/// <summary>
	/// Characteristics referenced by a function or group.
	/// </summary>
	public sealed class A2LREF_CHARACTERISTIC : A2LREFERENCE
	{
		internal A2LREF_CHARACTERISTIC(int startLine) : base(startLine) { }
	}

	/// <summary>
	/// Measurements referenced by a group.
	/// </summary>
	public sealed class A2LREF_MEASUREMENT : A2LREFERENCE
	{
		internal A2LREF_MEASUREMENT(int startLine) : base(startLine) { }
	}

	/// <summary>
	/// Groups referenced by USER_RIGHTS.
	/// </summary>
	public sealed class A2LREF_GROUP : A2LREFERENCE
	{
		internal A2LREF_GROUP(int startLine) : base(startLine) { }
	}

	/// <summary>
	/// Input measurements of a function.
	/// </summary>
	public sealed class A2LIN_MEASUREMENT : A2LREFERENCE
	{
		internal A2LIN_MEASUREMENT(int startLine) : base(startLine) { }
	}

	/// <summary>
	/// Output measurements of a function.
	/// </summary>
	public sealed class A2LOUT_MEASUREMENT : A2LREFERENCE
	{
		internal A2LOUT_MEASUREMENT(int startLine) : base(startLine) { }
	}

	/// <summary>
	/// Local measurements of a function.
	/// </summary>
	public sealed class A2LLOC_MEASUREMENT : A2LREFERENCE
	{
		internal A2LLOC_MEASUREMENT(int startLine) : base(startLine) { }
	}

	/// <summary>
	/// Sub functions of a function.
	/// </summary>
	public sealed class A2LSUB_FUNCTION : A2LREFERENCE
	{
		internal A2LSUB_FUNCTION(int startLine) : base(startLine) { }
	}

	/// <summary>
	/// Sub groups of a group.
	/// </summary>
	public sealed class A2LSUB_GROUP : A2LREFERENCE
	{
		internal A2LSUB_GROUP(int startLine) : base(startLine) { }
	}

	/// <summary>
	/// Functions an object or group belongs to.
	/// </summary>
	public sealed class A2LFUNCTION_LIST : A2LREFERENCE
	{
		internal A2LFUNCTION_LIST(int startLine) : base(startLine) { }
	}
}
