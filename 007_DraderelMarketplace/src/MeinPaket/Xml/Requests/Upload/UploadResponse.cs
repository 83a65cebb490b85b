/*
 * Reads the result of an upload request and hands it back to that request's tasks. Parse collects
 * the ids found in confirmation elements into Confirmations and those in error elements into
 * Errors, using GetId to locate the id inside each. A ProcessResults overload is then called with
 * the request that was sent. It matches those ids against the ShopId of each queued task and calls
 * OnSuccess or OnError, so Parse must run first, and ids matching no task are passed over.
 */
using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Upload
{
	public class UploadResponse : IXmlResponse
	{
		public List<string> Confirmations { get; private set; }
		public List<UploadError> Errors { get; private set; }
		public string Xml { get; private set; }

		public UploadResponse()
		{
			Confirmations = new List<string>();
			Errors = new List<UploadError>();
		}


		#region IResult

		public void Parse(DatabaseConnector unicorn, UShop shop, string xml)
		{
			Xml = xml;

			var document = new XmlDocument();
			document.LoadXml(xml);

			var xmlNamespaceManager = new XmlNamespaceManager(document.NameTable);
			// Here default is the products namespace, matching the uploadRequest root; the orders
			// response registers a different default.
			xmlNamespaceManager.AddNamespace("default", "http://www.meinpaket.de/xsd/dietmar/1.0/products");
			xmlNamespaceManager.AddNamespace("common", "http://www.meinpaket.de/xsd/dietmar/1.0/common");

			var documentElement = document.DocumentElement;

			if (documentElement != null)
			{
				// Confirmations
				var confirmationNodes = documentElement.SelectNodes("default:confirmation", xmlNamespaceManager);

				if (confirmationNodes != null)
				{
					foreach (XmlNode confirmationNode in confirmationNodes)
					{
						// Confirmations for which GetId finds no id are dropped and never reach a
						// task.
						var shopId = GetId(confirmationNode, xmlNamespaceManager);

						if (shopId != null)
						{
							Confirmations.Add(shopId);
						}
					}
				}

				// Errors
				var errorNodes = documentElement.SelectNodes("default:error", xmlNamespaceManager);

				if (errorNodes != null)
				{
					foreach (XmlNode errorNode in errorNodes)
					{
						var id = GetId(errorNode, xmlNamespaceManager);

						if (id != null)
						{
							var error = new UploadError
							{
								Id = id,
								Code = errorNode.GetString("default:errorCode", xmlNamespaceManager),
								Message = errorNode.GetString("default:errorMessage", xmlNamespaceManager),
							};

							Errors.Add(error);
						}
					}
				}
			}
		}

		#endregion IResult


		/// <summary>
		/// Tries the id sources in a fixed order: a category or category-deletion code attribute
		/// first, then a productOffer or productDeletion id, then a productDescription or
		/// productDeletion id. The first non-null value wins.
		/// </summary>
		protected string GetId(XmlNode node, XmlNamespaceManager xmlNamespaceManager)
		{
			return
				GetCategoryId(node, xmlNamespaceManager) ??
				GetProductId(node, xmlNamespaceManager) ??
				GetProductOfferId(node, xmlNamespaceManager);
		}

		public static string GetCategoryId(XmlNode node, XmlNamespaceManager xmlNamespaceManager)
		{
			var contentNode =
				node.SelectSingleNode("default:category", xmlNamespaceManager) ??
				node.SelectSingleNode("default:categoryDeletion", xmlNamespaceManager);

			if (contentNode != null)
			{
				// Categories are identified by their code attribute, not by a child element.
				return contentNode.GetAttributeValue("code");
			}

			return null;
		}

		public static string GetProductId(XmlNode node, XmlNamespaceManager xmlNamespaceManager)
		{
			var product =
				node.SelectSingleNode("default:productOffer", xmlNamespaceManager) ??
				node.SelectSingleNode("default:productDeletion", xmlNamespaceManager);

			if (product != null)
			{
				return product.GetString("common:productId", xmlNamespaceManager);
			}

			return null;
		}

		public static string GetProductOfferId(XmlNode node, XmlNamespaceManager xmlNamespaceManager)
		{
			var productOffer =
				node.SelectSingleNode("default:productDescription", xmlNamespaceManager) ??
				node.SelectSingleNode("default:productDeletion", xmlNamespaceManager);

			if (productOffer != null)
			{
				return productOffer.GetString("common:productId", xmlNamespaceManager);
			}

			return null;
		}

		/// <summary>
		/// Each confirmed id completes the first category task whose ShopId equals it; List.Find
		/// stops at the first match, so a second task with the same ShopId is not notified.
		/// </summary>
		public void ProcessResults(CategoriesRequest request)
		{
			foreach (var shopId in Confirmations)
			{
				var kategorieTask = request.Kategorien.Find(
					delegate (ResultTask<Kategorie> artikelTask)
					{
						return Equals(artikelTask.Item.ShopId, shopId);
					}
				);

				kategorieTask?.OnSuccess(null);
			}
		}

		public void ProcessResults(ProductRequest request)
		{
			// Successful uploads ---------------------------------------------------------------------------------------

			foreach (var shopId in Confirmations)
			{
				var foundTask = request.Artikel.Find(
					delegate (ResultTask<Artikel> artikelTask)
					{
						return Equals(artikelTask.Item.ShopId, shopId);
					}
				);

				foundTask?.OnSuccess(null);
			}

			// Failed uploads -------------------------------------------------------------------------------------------

			foreach (var error in Errors)
			{
				var foundTask = request.Artikel.Find(
					delegate (ResultTask<Artikel> artikelTask)
					{
						return Equals(artikelTask.Item.ShopId, error.Id);
					}
				);

				// The error text joins id and message; for example, id 4711 with the message
				// Invalid EAN gives 4711: Invalid EAN.
				foundTask?.OnError(new ItemError(error.Id + ": " + error.Message, false).ToList());
			}
		}

		/// <summary>
		/// Every confirmed id is looked up in both Kategorien and Artikel, so one id can complete a
		/// category task and an article task at the same time.
		/// </summary>
		public void ProcessResults(DeletionsRequest request)
		{
			// Successful uploads ---------------------------------------------------------------------------------------

			foreach (var shopId in Confirmations)
			{
				var kategorieTask = request.Kategorien.Find(
					delegate (ResultTask<Kategorie> artikelTask)
					{
						return Equals(artikelTask.Item.ShopId, shopId);
					}
				);

				kategorieTask?.OnSuccess(null);
			}

			foreach (var shopId in Confirmations)
			{
				var foundTask = request.Artikel.Find(
					delegate (ResultTask<Artikel> artikelTask)
					{
						return Equals(artikelTask.Item.ShopId, shopId);
					}
				);

				foundTask?.OnSuccess(null);
			}
		}
	}
}
