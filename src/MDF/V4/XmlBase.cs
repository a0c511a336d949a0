/*
 * Shared XML handling for the comment classes: parses text into a typed comment, and writes a
 * comment back as a bare XML fragment in the MDF namespace.
 */
namespace bravelia.MDF.V4
{
	using System.IO;
	using System.Text;
	using System.Xml;
	using System.Xml.Serialization;
	using bravelia.Helpers;

	public abstract class XmlBase
	{
		public const string MDF_NS = "http://www.asam.net/mdf/v4";

		private static XmlSerializerNamespaces _serializerNs;

		static XmlBase()
		{
			_serializerNs = new XmlSerializerNamespaces();
			// Mapping the empty prefix to the MDF namespace makes it the default namespace, so
			// elements are written without a prefix.
			_serializerNs.Add(string.Empty, MDF_NS);
		}

		protected internal abstract string serialize();

		private protected static T deserialize<T>(XmlSerializer serializer, string s) where T : CommentBase
		{
			try
			{
				using (StringReader sr = new StringReader(s))
				using (IgnoreNSXmlTextReader r = new IgnoreNSXmlTextReader(sr))
				{
					// With no resolver set, no external resources are fetched while parsing.
					r.XmlResolver = null;
					return (T)serializer.Deserialize(r);
				}
			}
			catch
			{ }
			// Null input, malformed XML or a wrong root type all end here and return null.
			return default;
		}

		protected internal string serialize(XmlSerializer serializer)
		{
			StringBuilder sb = new StringBuilder();
			// The XML declaration is omitted, so the result is just the root element.
			using (XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings() { OmitXmlDeclaration = true }))
				serializer.Serialize(writer, this, _serializerNs);
			return sb.ToString();
		}
	}
}
