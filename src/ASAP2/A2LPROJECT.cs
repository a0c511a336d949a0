using bravelia.ASAP2.Formulas;
using bravelia.ASAP2.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2
{
	/// <summary>
	/// Arguments of the project's ModelChanged event.
	/// </summary>
	public sealed class A2LModelChangedEventArgs : EventArgs
	{
		public A2LModelChangedEventArgs(A2LChangedType changedType, A2LNODE node)
		{
			ChangedType = changedType;
			Node = node;
		}

		public A2LChangedType ChangedType { get; }

		public A2LNODE Node { get; }
	}

	/// <summary>
	/// The root node of an A2L file. Holds the dictionaries by name of the module content,
	/// filled by the parser after loading.
	/// </summary>
	public sealed class A2LPROJECT : A2LNAMEDNODE, IA2LDescription
	{
		#region constructor
		internal A2LPROJECT(int startLine) : base(startLine)
		{
			createDictionaries(StringComparer.Ordinal, true);
		}
		#endregion

		#region events
		/// <summary>
		/// Raised when a node of the project is added, changed or removed.
		/// </summary>
		public event EventHandler<A2LModelChangedEventArgs> ModelChanged;

		/// <summary>
		/// Called for the description of a node (getDescriptionAndAnnotation); the returned
		/// text is added after the node's own description.
		/// </summary>
		[XmlIgnore, Browsable(false)]
		public Func<A2LNODE, string> GetAdditiveDescription { get; set; }
		#endregion

		#region properties
		[XmlAttribute, Category(CONSTANTS.CAT_DATA)]
		public string Description { get; set; }

		/// <summary>
		/// Characteristics and axis points by name.
		/// </summary>
		[XmlIgnore, Browsable(false)]
		public Dictionary<string, A2LRECORD_LAYOUT_REF> CharDict { get; private set; }

		[XmlIgnore, Browsable(false)]
		public Dictionary<string, A2LMEASUREMENT> MeasDict { get; private set; }

		/// <summary>
		/// Compu methods by name.
		/// </summary>
		[XmlIgnore, Browsable(false)]
		public Dictionary<string, A2LCOMPU_METHOD> CompDict { get; private set; }

		[XmlIgnore, Browsable(false)]
		public Dictionary<string, A2LREFBASE> FuncDict { get; private set; }

		[XmlIgnore, Browsable(false)]
		public Dictionary<string, A2LREFBASE> GroupDict { get; private set; }

		/// <summary>
		/// The function that defines a characteristic or axis points (DEF_CHARACTERISTIC).
		/// </summary>
		[XmlIgnore, Browsable(false)]
		public Dictionary<A2LRECORD_LAYOUT_REF, A2LFUNCTION> DefFunctionDict { get; private set; }

		[XmlIgnore, Browsable(false)]
		public Dictionary<string, A2LRECORD_LAYOUT> RecLayDict { get; private set; }

		[XmlIgnore, Browsable(false)]
		public Dictionary<string, A2LTYPEDEF> TypeDefDict { get; private set; }

		[XmlIgnore, Browsable(false)]
		public Dictionary<string, A2LTRANSFORMER> TransformerDict { get; private set; }

		[XmlIgnore, Browsable(false)]
		public Dictionary<string, A2LBLOB> BlobDict { get; private set; }

		/// <summary>
		/// The compiled FORM formulas by compu method name.
		/// </summary>
		[XmlIgnore, Browsable(false)]
		public A2LFormulaDict FormulaDict { get; private set; }
		#endregion

		#region methods
		private void createDictionaries(StringComparer comparer, bool strictParsing)
		{
			CharDict = new Dictionary<string, A2LRECORD_LAYOUT_REF>(comparer);
			MeasDict = new Dictionary<string, A2LMEASUREMENT>(comparer);
			CompDict = new Dictionary<string, A2LCOMPU_METHOD>(comparer);
			FuncDict = new Dictionary<string, A2LREFBASE>(comparer);
			GroupDict = new Dictionary<string, A2LREFBASE>(comparer);
			DefFunctionDict = new Dictionary<A2LRECORD_LAYOUT_REF, A2LFUNCTION>();
			RecLayDict = new Dictionary<string, A2LRECORD_LAYOUT>(comparer);
			TypeDefDict = new Dictionary<string, A2LTYPEDEF>(comparer);
			TransformerDict = new Dictionary<string, A2LTRANSFORMER>(comparer);
			BlobDict = new Dictionary<string, A2LBLOB>(comparer);
			FormulaDict = new A2LFormulaDict(strictParsing);
		}

		/// <summary>
		/// Reads name and description; names compare case-insensitive unless parsing is strict.
		/// </summary>
		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			Name = parameterList[startIndex];
			Description = parameterList[startIndex + 1].unescapeStr();
			if (!parser.StrictParsing)
				createDictionaries(StringComparer.OrdinalIgnoreCase, false);
			return true;
		}

		internal void raiseModelChangedEvent(A2LChangedType changedType, A2LNODE node)
			=> ModelChanged?.Invoke(this, new A2LModelChangedEventArgs(changedType, node));

		internal string RaiseGetAdditiveDescription(A2LNODE node)
			=> GetAdditiveDescription?.Invoke(node);

		public string getDescriptionAndAnnotation(bool addUserObjects, int maxLines)
			=> getDescriptionAndAnnotation(Description, addUserObjects, maxLines);
		#endregion
	}

	/// <summary>
	/// The HEADER of a project: comment, version and project number.
	/// </summary>
	public sealed class A2LHEADER : A2LNODE
	{
		internal A2LHEADER(int startLine) : base(startLine) { }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA)]
		public string Description { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), DefaultValue(null)]
		public string Version { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), DefaultValue(null)]
		public string ProjectNo { get; set; }

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			Description = parameterList[i++].unescapeStr();
			while (i < parameterList.Count - 1)
			{
				switch (parameterList[i++])
				{
					case A2LC_Version: Version = parameterList[i++].unescapeStr(); break;
					case A2LC_ProjectNo: ProjectNo = parameterList[i++]; break;
				}
			}
			return true;
		}
	}

	/// <summary>
	/// A node for a keyword the model does not support; keeps the keyword as its name.
	/// </summary>
	public class A2LUNSUPPORTEDNODE : A2LNODE
	{
		private readonly string mA2LType;

		internal A2LUNSUPPORTEDNODE(int startLine, string a2lType) : base(startLine)
		{
			mA2LType = a2lType;
		}

		/// <summary>
		/// The keyword of the node.
		/// </summary>
		[XmlIgnore, ReadOnly(true), Category(CONSTANTS.CAT_DATA)]
		public override string Name { get => mA2LType; set { } }

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
			=> true;
	}
}
