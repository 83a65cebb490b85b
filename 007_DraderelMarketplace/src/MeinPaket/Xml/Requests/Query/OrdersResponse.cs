/*
 * Turns an orders query response into Bestellung objects and, for cancelled consignments, Storno
 * objects. Parse keeps the raw XML, registers the orders namespace under the prefix default and
 * the shared one under common, then treats each child of the root as one order. Each order's
 * totals, delivery method and address are read, GetStorno decides whether it is cancelled, and
 * each order entry with a product id becomes an Artikel enriched through the variant or article
 * lookup. Bestellungen and Stornos are only ever appended to, so a second Parse call adds to the
 * earlier results.
 */
using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Query
{
	public class OrdersResponse : IXmlResponse
	{
		public List<Bestellung> Bestellungen { get; private set; }
		public List<Storno> Stornos { get; private set; }
		public string Xml { get; private set; }

		/// <summary>
		/// Both lists start empty so callers can read them even when the response has no root
		/// element.
		/// </summary>
		public OrdersResponse()
		{
			Bestellungen = new List<Bestellung>();
			Stornos = new List<Storno>();
		}


		#region IResult

		public void Parse(DatabaseConnector unicorn, UShop shop, string xml)
		{
			Xml = xml;

			var document = new XmlDocument();
			document.LoadXml(xml);

			var xmlNamespaceManager = new XmlNamespaceManager(document.NameTable);
			// Every XPath below depends on these prefixes; here default maps to the orders
			// namespace, not the products namespace used by the upload response.
			xmlNamespaceManager.AddNamespace("default", "http://www.meinpaket.de/xsd/dietmar/1.0/orders");
			xmlNamespaceManager.AddNamespace("common", "http://www.meinpaket.de/xsd/dietmar/1.0/common");

			var documentElement = document.DocumentElement;

			if (documentElement != null)
			{
				foreach (XmlNode order in documentElement.ChildNodes)
				{
					// Lieferanschrift and Kunde are two separate objects built from the same
					// deliveryAddress node, and each is null when the order has none. Amounts come
					// back from GetFloat and are cast to decimal.
					var bestellung = new Bestellung
					{
						ShopId           = order.GetString("default:orderId", xmlNamespaceManager),
						Gesammtkosten    = (decimal)order.GetFloat("default:totalPrice", xmlNamespaceManager),
						Versandkosten    = (decimal)order.GetFloat("default:totalDeliveryCosts", xmlNamespaceManager), 
						VersandDienstleister = order.GetString("default:deliveryMethod", xmlNamespaceManager),
						Lieferanschrift  = GetAnschrift<Anschrift>(order, xmlNamespaceManager),
						Kunde            = GetAnschrift<Kunde>(order, xmlNamespaceManager),
					};

					// Storno.
					{
						// A cancelled order still reaches Bestellungen below; it is also listed in
						// Stornos with a reference to the same Bestellung.
						var storno = GetStorno(order, xmlNamespaceManager, bestellung);

						if (storno != null)
						{
							Stornos.Add(storno);
						}
					}

					// Items
					{
						var orderItems = order.SelectNodes("default:orderEntry", xmlNamespaceManager);

						if (orderItems != null)
						{
							foreach (XmlNode orderItem in orderItems)
							{
								var artikelSku = orderItem.GetString("common:productId", xmlNamespaceManager);

								// Entries without a common:productId are skipped entirely and
								// never added to the order.
								if (artikelSku != null)
								{
									var artikel = new Artikel
									{
										ShopId = artikelSku,
										Hersteller = new Hersteller
										{
											Name = orderItem.GetString("common:manufacturerName", xmlNamespaceManager),
											WawiId = orderItem.GetInt("common:manufacturerPN", xmlNamespaceManager)
										},

										Ean = orderItem.GetString("common:ean", xmlNamespaceManager),
										Name = orderItem.GetString("default:name", xmlNamespaceManager),
										Menge = orderItem.GetInt("default:quantity", xmlNamespaceManager),
										Preis = (decimal)orderItem.GetFloat("default:basePrice", xmlNamespaceManager),
										GesammtPreis = (decimal)orderItem.GetFloat("default:totalPrice", xmlNamespaceManager)
									};

									var vakoArtikel = new VakoArtikel(artikel)
									{
										ShopId = artikel.ShopId
									};

									// The variant lookup runs first; only when it returns false is
									// the entry treated as a plain article and updated through
									// UArtikel. Either way the Artikel is added to the order.
									if (UVariant.UpdateFromShopIdAndParent(unicorn, shop, vakoArtikel))
									{
										artikel.VakoArtikel.Add(vakoArtikel);
									}
									else
									{
										UArtikel.UpdateFromShopId(unicorn, shop, artikel);
									}

									bestellung.Artikel.Add(artikel);
								}
							}
						}
					}

					Bestellungen.Add(bestellung);
				}
			}
		}

		#endregion IResult


		private static T GetAnschrift<T>(XmlNode order, XmlNamespaceManager xmlNamespaceManager) where T : Anschrift, new()
		{
			T result = null;
			var anschrift = order.SelectSingleNode("default:deliveryAddress", xmlNamespaceManager);

			if (anschrift != null)
			{
				var kunde = new T
				{
					Anrede   = anschrift.GetString("default:salutation", xmlNamespaceManager),
					Vorname  = anschrift.GetString("default:firstName", xmlNamespaceManager),
					Nachname = anschrift.GetString("default:lastName", xmlNamespaceManager)
				};

				result = kunde;

				kunde.Adresse = new Adresse
				{
					Straße       = anschrift.GetString("default:street", xmlNamespaceManager),
					Hausnummer   = anschrift.GetString("default:houseNumber", xmlNamespaceManager),
					PLZ          = anschrift.GetString("default:zipCode", xmlNamespaceManager),
					Ort          = anschrift.GetString("default:city", xmlNamespaceManager),
					Land         = Land.GetLand(anschrift.GetString("default:country", xmlNamespaceManager) ?? string.Empty)
				};
			}

			return result;
		}


		/// <summary>
		/// Returns a Storno only when the consignment status, compared after upper-casing, is
		/// CANCELED. For example, Canceled matches, while Cancelled or a missing consignment node
		/// yields null.
		/// </summary>
		private static Storno GetStorno(XmlNode order, XmlNamespaceManager xmlNamespaceManager, Bestellung bestellung)
		{
			Storno result = null;
			var status = order.SelectSingleNode("default:consignment", xmlNamespaceManager);

			if (status != null)
			{
				var consignmentStatus = status.GetString("default:consignmentStatus", xmlNamespaceManager);

				if (consignmentStatus.HasContent() && Equals(consignmentStatus.ToUpper(), "CANCELED"))
				{
					result = new Storno(bestellung);
				}
			}

			return result;
		}
	}
}
