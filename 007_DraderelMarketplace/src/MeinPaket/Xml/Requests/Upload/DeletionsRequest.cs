/*
 * Produces a single deletions element. All product deletions come first, then all category
 * deletions, each group in list order. If both lists are empty, an empty deletions element is
 * still returned.
 */
using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Upload
{
	public class DeletionsRequest : IContentElement
	{
		public List<ResultTask<Artikel>> Artikel { get; private set; }
		public List<ResultTask<Kategorie>> Kategorien { get; private set; }

		public DeletionsRequest()
		{
			Artikel = new List<ResultTask<Artikel>>();
			Kategorien = new List<ResultTask<Kategorie>>();
		}

		public List<XmlNode> CreateContentNodes(XmlDocument document, DatabaseConnector unicorn, UShop shop)
		{
			var nodes = new List<XmlNode>();
			var deletions = document.CreateElement("deletions");
			nodes.Add(deletions);

			foreach(var task in Artikel)
			{
				Artikel artikel = task.Item;
				var product = document.CreateElement("productDeletion");
				// A product is identified by a child productId element with the common prefix and
				// namespace.
				XmlUtils.AddSimpleElement(product, document, "productId", "common",
						"http://www.meinpaket.de/xsd/dietmar/1.0/common", artikel.ShopId, false);
				deletions.AppendChild(product);
			}

			foreach(var task in Kategorien)
			{
				Kategorie kategorie = task.Item;
				var category = document.CreateElement("categoryDeletion");
				// A category is identified by its code attribute instead.
				category.SetAttribute("code", kategorie.ShopId);
				deletions.AppendChild(category);
			}

			return nodes;
		}
	}
}
