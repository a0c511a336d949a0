/*
 * Model nodes for a calibration method block and its handle block. A2LCALIBRATION_METHOD reads a
 * fixed pair, the method string then its version, while A2LCALIBRATION_HANDLE reads a free list in
 * which each token is a handle number except the text keyword, whose next string becomes
 * HandleText.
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
	/// A calibration method the control unit supports (MOD_PAR); its handles are the
	/// CALIBRATION_HANDLE children.
	/// </summary>
	public sealed class A2LCALIBRATION_METHOD : A2LNODE
	{
		#region Constructor

		internal A2LCALIBRATION_METHOD(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA)]
		public string Method { get; set; }

		[XmlAttribute, Category(CAT_DATA)]
		public uint Version { get; set; }

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			// Fixed order with no keyword scan: the method at startIndex, the version right after
			// it.
			Method = parameterList[i++].unescapeStr();
			// The parsed integer is cast to uint.
			Version = (uint)parameterList[i++].parse2IntVal();
			return true;
		}

		#endregion
	}

	/// <summary>
	/// Handles of a calibration method (e.g. the addresses of its pointer tables) and a text.
	/// </summary>
	public sealed class A2LCALIBRATION_HANDLE : A2LNODE
	{
		#region Constructor

		internal A2LCALIBRATION_HANDLE(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[Category(CAT_DATA)]
		public List<long> Handles { get; set; } = [];

		[XmlAttribute, Category(CAT_DATA), DefaultValue(null)]
		public string HandleText { get; set; }

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			while (i < parameterList.Count)
			{
				// Tokens are read in order, so handles keep their file order, even those that come
				// after the text.
				string str = parameterList[i++];
				// For example, two number tokens followed by the keyword and a string give two
				// Handles and HandleText set from that string.
				if (str == "CALIBRATION_HANDLE_TEXT")
					HandleText = parameterList[i++].unescapeStr();
				else
					Handles.Add(str.parse2IntVal());
			}
			return true;
		}

		#endregion
	}
}
