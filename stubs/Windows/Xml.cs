// Stands in for the Windows API (Windows.Data.Xml.Dom) on this machine, over System.Xml.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sx = System.Xml;

namespace Windows.Data.Xml.Dom
{
	public interface IXmlNode
	{
	}

	public sealed class XmlDocument
	{
		private Sx.XmlDocument mDocument;

		public XmlElement DocumentElement
		{
			get { return mDocument?.DocumentElement == null ? null : new XmlElement(mDocument.DocumentElement); }
		}

		// As on Windows, a DTD is refused.
		public void LoadXml(string xml)
		{
			var document = new Sx.XmlDocument { XmlResolver = null };
			var settings = new Sx.XmlReaderSettings { DtdProcessing = Sx.DtdProcessing.Prohibit, XmlResolver = null };
			using (var reader = Sx.XmlReader.Create(new StringReader(xml), settings))
			{
				document.Load(reader);
			}
			mDocument = document;
		}
	}

	public sealed class XmlElement : IXmlNode
	{
		private readonly Sx.XmlElement mElement;

		internal XmlElement(Sx.XmlElement element)
		{
			mElement = element;
		}

		public IReadOnlyList<IXmlNode> Attributes
		{
			// Each read gives a new list of read-only name and value copies, while on Windows the
			// attributes are live nodes.
			get { return mElement.Attributes.Cast<Sx.XmlAttribute>().Select(a => (IXmlNode)new XmlAttribute(a.Name, a.Value)).ToList(); }
		}
	}

	public sealed class XmlAttribute : IXmlNode
	{
		internal XmlAttribute(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }
		public string Value { get; }
	}
}
