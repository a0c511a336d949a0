/*
 * Turns the tokens of a FIX_AXIS_PAR_LIST block into axis point values: each token from startIndex
 * to the end is parsed as a double and added in order.
 */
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
	/// The axis points of a fixed axis given as a list of values.
	/// </summary>
	public sealed class A2LFIX_AXIS_PAR_LIST : A2LNODE
	{
		#region Constructor

		internal A2LFIX_AXIS_PAR_LIST(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[Category(CAT_DATA)]
		public List<double> AxisPtsValues { get; set; } = [];

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			// Values are appended to what the list already holds; with no tokens after startIndex
			// the list stays as it was.
			for (int i = startIndex; i < parameterList.Count; i++)
				AxisPtsValues.Add(parameterList[i].parse2DoubleVal(false));
			return true;
		}

		#endregion
	}
}
