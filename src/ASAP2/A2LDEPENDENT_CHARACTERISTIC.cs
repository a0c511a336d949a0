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
	/// Value of a characteristic computed by a formula from other characteristics (X1, X2, ...
	/// in the formula stand for the listed characteristics in order).
	/// </summary>
	public sealed class A2LDEPENDENT_CHARACTERISTIC : A2LREFERENCE
	{
		#region Constructor

		internal A2LDEPENDENT_CHARACTERISTIC(int startLine) : base(startLine) { }

		#endregion

		#region Override

		[XmlAttribute, Category(CAT_DATA)]
		public string Formula { get; set; }

		/// <summary>
		/// The formula comes first, the characteristic names follow.
		/// </summary>
		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			Formula = parameterList[startIndex].unescapeStr();
			return base.onInitFromParameter(parser, ref parameterList, startIndex + 1);
		}

		#endregion
	}

	/// <summary>
	/// Characteristic that has no memory of its own; its value is computed by a formula from the
	/// listed characteristics.
	/// </summary>
	public sealed class A2LVIRTUAL_CHARACTERISTIC : A2LREFERENCE
	{
		#region Constructor

		internal A2LVIRTUAL_CHARACTERISTIC(int startLine) : base(startLine) { }

		#endregion

		#region Override

		[XmlAttribute, Category(CAT_DATA)]
		public string Formula { get; set; }

		/// <summary>
		/// The formula comes first, the characteristic names follow.
		/// </summary>
		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			Formula = parameterList[startIndex].unescapeStr();
			return base.onInitFromParameter(parser, ref parameterList, startIndex + 1);
		}

		#endregion
	}

	/// <summary>
	/// The measurements a virtual measurement is computed from (through its COMPU_METHOD).
	/// </summary>
	public sealed class A2LVIRTUAL : A2LREFERENCE
	{
		internal A2LVIRTUAL(int startLine) : base(startLine) { }
	}
}
