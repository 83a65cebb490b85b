/*
 * Base for request documents. CreateXml starts a new UTF-8 document on each call and takes its
 * root element from the subclass. It appends the header first, then each content element's nodes
 * in list order, and stores the text in Xml before returning it.
 */
using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests
{
	public abstract class Request
	{
		private readonly Header header;

		public List<IContentElement> ContentElements { get; private set; }

		public string Xml { get; private set; }

		protected abstract XmlNode CreateRequestNode(XmlDocument document);

		protected Request(Header header)
		{
			this.header = header;
			ContentElements = new List<IContentElement>();
		}

		public string CreateXml(DatabaseConnector unicorn, UShop shop)
		{
			var document = new XmlDocument();
			document.AppendChild(document.CreateXmlDeclaration("1.0", "UTF-8", string.Empty));
			var requestNode = CreateRequestNode(document);
			requestNode.AppendChild(header.CreateXmlNode(document));

			foreach(var element in ContentElements)
			{
				var nodes = element.CreateContentNodes(document, unicorn, shop);

				foreach(var node in nodes)
					requestNode.AppendChild(node);
			}

			// The root is added only after all its children are filled in, and after the
			// declaration, so the declaration stays first.
			document.AppendChild(requestNode);
			Xml = document.OuterXml;
			return Xml;
		}
	}
}
