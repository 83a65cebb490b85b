/*
 * Supplies upload content as a list holding a single categories element with no children; the
 * Artikel task list starts empty in the constructor for callers to fill.
 */
using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Upload
{
	public class VariantGroups : IContentElement
	{
		public List<ResultTask<Artikel>> Artikel { get; private set; }

		public VariantGroups()
		{
			Artikel = new List<ResultTask<Artikel>>();
		}

		#region IContentElement

		public List<XmlNode> CreateContentNodes(XmlDocument document, DatabaseConnector unicorn, UShop shop)
		{
			var result = new List<XmlNode>();

			var variantGroups = document.CreateElement("categories");
			result.Add(variantGroups);

			return result;
		}

		#endregion IContentElement
	}
}
