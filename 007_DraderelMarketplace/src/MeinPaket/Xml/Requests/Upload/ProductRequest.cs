/*
 * Builds the product upload content: a descriptions element and an offers element, each receiving
 * one entry per queued article. Both entries carry the article's ShopId as common:productId, the
 * id the upload response reports back and that is matched against the tasks in Artikel.
 * Descriptions hold names, texts, images, categories and attributes; offers hold price, tax group,
 * stock and delivery time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Upload
{
	public class ProductRequest : IContentElement
	{
		private const string CommonPrefix = "common";
		private const string CommonUrl = "http://www.meinpaket.de/xsd/dietmar/1.0/common";

		/// <summary>
		/// Callers append tasks before CreateContentNodes runs; each task's Item is the article
		/// that gets serialized.
		/// </summary>
		public List<ResultTask<Artikel>> Artikel { get; private set; }


		public ProductRequest()
		{
			Artikel = new List<ResultTask<Artikel>>();
		}


		#region IContentElement

		public List<XmlNode> CreateContentNodes(XmlDocument document, DatabaseConnector unicorn, UShop shop)
		{
			var result = new List<XmlNode>();

			var descriptions = document.CreateElement("descriptions");
			descriptions.SetAttribute("xmlns:common", CommonUrl);
			result.Add(descriptions);

			var offers = document.CreateElement("offers");
			result.Add(offers);

			foreach (var artikelTask in Artikel)
			{
				var artikel = artikelTask.Item;

				// descriptions

				var description = document.CreateElement("productDescription");

				description.AddSimpleElement(document, "productId", CommonPrefix, CommonUrl, artikel.ShopId);
				description.AddSimpleElement(document, "ean", CommonPrefix, CommonUrl, artikel.Ean);

				// Manufacturer name and part number are written together or not at all: Hersteller
				// must be set and both values need content.
				if ((artikel.Hersteller != null) && (artikel.Mpn.HasContent() && artikel.Hersteller.Name.HasContent()))
				{
					description.AddSimpleElement(document, "manufacturerName", CommonPrefix, CommonUrl, artikel.Hersteller.Name.Cut(100));
					description.AddSimpleElement(document, "manufacturerPN", CommonPrefix, CommonUrl, artikel.Mpn);
				}

				description.AddSimpleElement(document, "name", artikel.Name.Cut(100));

				// Text fallback: with a short text, both short and long descriptions are sent;
				// otherwise the long text becomes the short description, and with neither the
				// placeholder Constants.BeschreibungFolgt is used.
				if (artikel.KurzBeschreibung.HasContent())
				{
					description.AddSimpleElement(document, "shortDescription", artikel.KurzBeschreibung.Cut(200));
					description.AddSimpleElement(document, "longDescription", artikel.Beschreibung.Cut(400));
				}
				else if (artikel.Beschreibung.HasContent())
				{
					description.AddSimpleElement(document, "shortDescription", artikel.Beschreibung.Cut(200));
				}
				else
				{
					description.AddSimpleElement(document, "shortDescription", Constants.BeschreibungFolgt);
				}

				foreach (var image in artikel.ArtikelBilder)
				{
					// Images without a URL are left out; the caption is sent as given.
					if (image.Url != null)
					{
						var imageNode = document.CreateElement("image");

						imageNode.AddSimpleElement(document, "url", image.Url);
						imageNode.AddSimpleElement(document, "caption", image.Beschreibung);

						description.AppendChild(imageNode);
					}
				}

				description.AddAttributeElement(document, "marketplaceCategory", "code", artikel.PortalId);
				// Only the first category is sent; none is sent when the article has no categories.
				if (artikel.Kategorien.Any())
				{
					description.AddAttributeElement(document, "shopCategory", "code", artikel.Kategorien[0].ShopId);
				}

				foreach (var attribute in artikel.ArtikelAttribute)
				{
					var attributeNode = document.CreateElement("attribute");

					attributeNode.SetAttribute("code", attribute.ShopId);

					attributeNode.AddSimpleElement(document, "name", attribute.Titel.Cut(100));
					attributeNode.AddSimpleElement(document, "value", attribute.Wert.Cut(100));

					description.AppendChild(attributeNode);
				}

				descriptions.AppendChild(description);

				// offers

				var offer = document.CreateElement("productOffer");

				offer.AddSimpleElement(document, "productId", CommonPrefix, CommonUrl, artikel.ShopId);
				// The format follows the current culture, so the comma replace forces a dot. For
				// example, 12.5 renders as 12,50 under a German culture and is sent as 12.50.
				offer.AddSimpleElement(document, "price", $"{artikel.Preis:0.00}".Replace(',', '.'));
				offer.AddSimpleElement(document, "taxGroup", MapSteuer(artikel.MwSt));
				// Stock is floored and clamped at zero, so 3.7 becomes 3 and -2 becomes 0.
				offer.AddSimpleElement(document, "availability", System.Math.Max(0L, (long)System.Math.Floor(artikel.Lagerbestand)));
				var lieferzeit = artikel.Lieferzeit;
				// Delivery time is capped at 29 before GreaterZero is applied; 45 is passed on as
				// 29, while 5 reaches GreaterZero unchanged.
				offer.AddSimpleElement(document, "deliverytime", (lieferzeit <= 29 ? lieferzeit : 29).GreaterZero());

				offers.AppendChild(offer);
			}

			return result;
		}

		#endregion IContentElement



		/// <summary>
		/// Maps the tax rate to the marketplace tax group: NoMwSt gives Free, MwSt7 gives Reduced,
		/// and every other value falls back to Standard.
		/// </summary>
		private static string MapSteuer(Steuer steuer)
		{
			if (steuer == Steuer.NoMwSt)
			{
				return "Free";
			}

			if (steuer == Steuer.MwSt7)
			{
				return "Reduced";
			}

			return "Standard";
		}
	}
}
