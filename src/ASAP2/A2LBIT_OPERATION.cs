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
	/// Bit operation applied to a raw measurement value after the bit mask: a shift to the left
	/// or right and an optional sign extension.
	/// </summary>
	public sealed class A2LBIT_OPERATION : A2LNODE
	{
		#region Constructor

		internal A2LBIT_OPERATION(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA), DefaultValue(0)]
		public int LeftShift { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(0)]
		public int RightShift { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(false)]
		public bool SignExtend { get; set; }

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case "LEFT_SHIFT":
						LeftShift = (int)parameterList[i++].parse2IntVal();
						break;
					case "RIGHT_SHIFT":
						RightShift = (int)parameterList[i++].parse2IntVal();
						break;
					case A2LC_SignExtend:
						SignExtend = true;
						break;
				}
			}
			return true;
		}

		#endregion
	}
}
