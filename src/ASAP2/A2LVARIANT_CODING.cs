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
	/// How the variants of a characteristic are named: by number or by letter.
	/// </summary>
	public enum VAR_NAMING_TYPE
	{
		NUMERIC,
		ALPHA,
	}

	/// <summary>
	/// Variant coding of a module: the criteria (VAR_CRITERION), the characteristics that depend
	/// on them (VAR_CHARACTERISTIC) and the forbidden combinations (VAR_FORBIDDEN_COMB).
	/// </summary>
	public sealed class A2LVARIANT_CODING : A2LNODE
	{
		#region Constructor

		internal A2LVARIANT_CODING(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		/// <summary>
		/// Separator between the characteristic name and the variant extension.
		/// </summary>
		[XmlAttribute, Category(CAT_DATA), DefaultValue(".")]
		public string Separator { get; set; } = ".";

		[XmlAttribute, Category(CAT_DATA), DefaultValue(VAR_NAMING_TYPE.NUMERIC)]
		public VAR_NAMING_TYPE Naming { get; set; }

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case A2LC_VAR_SEPARATOR:
						Separator = parameterList[i++].unescapeStr();
						break;
					case A2LC_VAR_NAMING:
						Naming = parameterList[i++].parseEnum<VAR_NAMING_TYPE>(parser, this);
						break;
				}
			}
			return true;
		}

		#endregion
	}

	/// <summary>
	/// A variant criterion with its values, optionally read from a measurement or selected
	/// through a characteristic.
	/// </summary>
	public sealed class A2LVAR_CRITERION : A2LNAMEDNODE, IA2LDescription
	{
		#region Constructor

		internal A2LVAR_CRITERION(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA)]
		public string Description { get; set; }

		[Category(CAT_DATA)]
		public List<string> CriterionValues { get; set; } = [];

		[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCMeasurementRef)), DefaultValue(null)]
		public string VarMeasurement { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(null)]
		public string VarSelectionCharacteristic { get; set; }

		#endregion

		#region Override

		/// <summary>
		/// Name and description, then the values up to the first optional keyword.
		/// </summary>
		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			Name = parameterList[i++];
			Description = parameterList[i++].unescapeStr();
			while (i < parameterList.Count)
			{
				string str = parameterList[i++];
				switch (str)
				{
					case A2LC_VAR_MEASUREMENT:
						VarMeasurement = parameterList[i++];
						break;
					case A2LC_VAR_SELECTION_CHARACTERISTIC:
						VarSelectionCharacteristic = parameterList[i++];
						break;
					default:
						CriterionValues.Add(str);
						break;
				}
			}
			return true;
		}

		public string getDescriptionAndAnnotation(bool addUserObjects, int maxLines)
			=> getDescriptionAndAnnotation(Description, addUserObjects, maxLines);

		#endregion
	}

	/// <summary>
	/// A characteristic with variants: the names of the criteria it depends on, in order; the
	/// addresses of its variants are in the VAR_ADDRESS child.
	/// </summary>
	public sealed class A2LVAR_CHARACTERISTIC : A2LNAMEDNODE
	{
		#region Constructor

		internal A2LVAR_CHARACTERISTIC(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		/// <summary>
		/// The names of the criteria.
		/// </summary>
		[Category(CAT_DATA)]
		public List<string> CriterionValues { get; set; } = [];

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			Name = parameterList[i++];
			while (i < parameterList.Count)
				CriterionValues.Add(parameterList[i++]);
			return true;
		}

		#endregion
	}

	/// <summary>
	/// The addresses of the variants of a characteristic, one per allowed combination of the
	/// criterion values (the last criterion varying fastest).
	/// </summary>
	public sealed class A2LVAR_ADDRESS : A2LNODE
	{
		#region Constructor

		internal A2LVAR_ADDRESS(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[Category(CAT_DATA)]
		public List<uint> Addresses { get; set; } = [];

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			for (int i = startIndex; i < parameterList.Count; i++)
				Addresses.Add((uint)parameterList[i].parse2IntVal());
			return true;
		}

		#endregion
	}

	/// <summary>
	/// A combination of criterion values that must not occur: criterion name to value.
	/// </summary>
	public sealed class A2LVAR_FORBIDDEN_COMB : A2LNODE
	{
		#region Constructor

		internal A2LVAR_FORBIDDEN_COMB(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlIgnore, Category(CAT_DATA)]
		public Dictionary<string, string> ForbiddenDict { get; private set; } = [];

		#endregion

		#region Override

		/// <summary>
		/// Pairs of criterion name and criterion value.
		/// </summary>
		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			while (i < parameterList.Count - 1)
			{
				string criterion = parameterList[i++];
				ForbiddenDict[criterion] = parameterList[i++];
			}
			return true;
		}

		#endregion
	}
}
