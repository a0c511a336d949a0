/*
 * Model nodes for an object's annotation. A2LANNOTATION scans keyword/value pairs for its label
 * and origin, and A2LANNOTATION_TEXT joins every remaining string of its block into one text. Both
 * unescape each string they keep.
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
	/// Annotation of an object: label, origin and an ANNOTATION_TEXT child.
	/// </summary>
	public sealed class A2LANNOTATION : A2LNODE
	{
		#region Constructor

		internal A2LANNOTATION(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA), DefaultValue(null)]
		public string Label { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(null)]
		public string Origin { get; set; }

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			while (i < parameterList.Count)
			{
				// The index moves past every token, so a token that is neither keyword is skipped
				// and the scan goes on.
				switch (parameterList[i++])
				{
					case "ANNOTATION_LABEL":
						// The value is the token right after its keyword; if the keyword repeats,
						// the last value wins.
						Label = parameterList[i++].unescapeStr();
						break;
					case "ANNOTATION_ORIGIN":
						Origin = parameterList[i++].unescapeStr();
						break;
				}
			}
			return true;
		}

		#endregion
	}

	/// <summary>
	/// Text of an annotation; each string of the block is one line.
	/// </summary>
	public sealed class A2LANNOTATION_TEXT : A2LNODE
	{
		#region Constructor

		internal A2LANNOTATION_TEXT(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA)]
		public string Text { get; set; }

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			// Every string from startIndex to the end counts as a line; there are no keywords
			// here.
			List<string> lines = [];
			for (int i = startIndex; i < parameterList.Count; i++)
				lines.Add(parameterList[i].unescapeStr());
			// Strings "a" and "b" give the text "a\nb"; no strings give an empty text.
			Text = string.Join("\n", lines);
			return true;
		}

		#endregion
	}
}
