/*
 * Produces a single categories element with one category entry per queued task, in list order.
 * Each entry's code attribute comes from the category's ShopId. Name and description are passed
 * through Cut(100). If the list is empty, an empty categories element is still returned.
 */
using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Upload
{
	public class CategoriesRequest : IContentElement
	{
		public List<ResultTask<Kategorie>> Kategorien { get; private set; }

		public CategoriesRequest()
		{
			Kategorien = new List<ResultTask<Kategorie>>();
		}

		public List<XmlNode> CreateContentNodes(XmlDocument document, DatabaseConnector unicorn, UShop shop)
		{
			var nodes = new List<XmlNode>();
			var categories = document.CreateElement("categories");
			nodes.Add(categories);

			foreach(var task in Kategorien)
			{
				Kategorie kategorie = task.Item;
				var category = document.CreateElement("category");
				category.SetAttribute("code", kategorie.ShopId);
				XmlUtils.AddSimpleElement(category, document, "name", kategorie.Name.Cut(100));
				XmlUtils.AddSimpleElement(category, document, "shortDescription", kategorie.Beschreibung.Cut(100));

				// A category with no parent gets no parent element. For the others, only the
				// parent's ShopId is written and none of its data.
				if(kategorie.OberKategorie != null)
				{
					var parent = document.CreateElement("parent");
					parent.SetAttribute("code", kategorie.OberKategorie.ShopId);
					category.AppendChild(parent);
				}

				categories.AppendChild(category);
			}

			return nodes;
		}
	}
}
