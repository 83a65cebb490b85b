/*
 * Converts warehouse articles into a Ricardoshops product XML document and delivers it by SFTP as
 * a file upload. AddArtikel, SetArtikel and SetArtikelQuick all funnel into UploadArtikel, which
 * builds one RicardoshopsProduct per article with names, texts, price, tax, shipping costs, images
 * and attributes. Every product built is collected into one RicardoshopsProducts object, and
 * Request sends it once at the end. Shipping costs come from per-article settings, then from a
 * shipping group named in the article's function attributes, then from shop defaults. OnCreate
 * must run before uploads, since it loads the shop settings through the unicorn connection.
 */
namespace Draderel.Marketplace.Ricardoshops
	{
	#region

	using Draderel.Common.Database.Unicorn;
	using Draderel.Common.Logging;
	using Draderel.Common.Settings;
	using Draderel.Common.Settings.Shops;
	using Draderel.Interface;
	using Draderel.Interface.Exceptions;
	using Draderel.Marketplace.Ricardoshops.Schema.product;
	using Draderel.Utils;
	using Draderel.Wawi.JTL;

	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;

	#endregion

	/// <summary>
	/// Connector für Ricardoshops
	/// </summary>
	internal class RicardoshopsConnector : BatchMarketplaceConnector
		{
		#region Constants
		/// <summary>
		/// Base-Url
		/// </summary>
		private const string URL = "sftp.beta.ricardoshops.ch";
		#endregion

		#region Members
		/// <summary>
		/// Liste der erlaubten Tags in Ricardoshops
		/// </summary>
		private static readonly List<string> onlyAllowedTags = new List<string>
			{
				"p",
				"br",
				"strong",
				"strike",
				"small",
				"sub",
				"b",
				"i",
				"u",
				"ol",
				"ul",
				"li",
				"table",
				"tr",
				"td",
				"td",
				"thread",
				"tbody",
				"tfoot"
			};

		/// <summary>
		/// Login name and password handed to the SftpClient in Request together with URL.
		/// </summary>
		private static string user = "";
		private static string pass = "";
		#endregion

		/// <summary>
		/// Einstellungen des Ricardoshops
		/// </summary>
		private RicardoshopShopSettings ricardoshopSettings;

		#region "Constructors and Destructors"

		/// <summary>
		/// Initializes a new instance of the Ricardoshops Connector Definition.
		/// </summary>
		/// <param name="shop">
		/// Der Ricardoshops-Shop
		/// </param>
		public RicardoshopsConnector(UShop shop)
			: base(shop, "Ricardoshops", new[] { Features.ArtikelBasis, Features.ArtikelUpload, Features.Benachrichtigung })
			{
			// The shop is limited to German and French, matching the de and fr translations
			// written in UploadArtikel.
			this.SupportedLanguages.Clear();
			this.SupportedLanguages.Add(Sprache.Deutsch);
			this.SupportedLanguages.Add(Sprache.Franzoesisch);

			// Only Euro is declared as a supported currency, although UploadArtikel can also price
			// an article in Franken.
			this.SupportedWaehrungen.Clear();
			this.SupportedWaehrungen.Add(Waehrung.Euro);
			}

		#endregion

		/// <summary>
		/// Lädt die Einstellungen des Shops
		/// </summary>
		public override void OnCreate()
			{
			base.OnCreate();
			// Loads the shop-level settings and converts them into the Ricardoshops-specific
			// settings type.
			var shopSettings = SettingsConnector.LoadSettings(this.unicorn, this.Shop, false);
			this.ricardoshopSettings = shopSettings.To<RicardoshopShopSettings>();
			}

		#region "Properties"

		/// <summary>
		/// Overrides the batch size of the base connector with 1.
		/// </summary>
		protected override int BatchSize
			{
			get
				{
				return 1;
				}
			}

		/// <summary>
		/// Supress Time in Minutes
		/// </summary>
		public override int SuppressMinutes
			{
			// Fixed value of 5 minutes reported to the base connector.
			get
				{
				return 5;
				}
			}

		/// <summary>
		/// Returns the shared static list itself, so any change a caller makes to it affects every
		/// instance of this connector.
		/// </summary>
		public override List<string> OnlyAllowedTags
			{
			get
				{
				return onlyAllowedTags;
				}
			}

		#endregion

		/// <summary>
		/// Sendet die Artikel-Liste an den Shop
		/// </summary>
		/// <param name="artikelList">
		/// The artikel list.
		/// </param>
		public override void AddArtikel(List<ResultTask<Artikel>> artikelList)
			{
			this.UploadArtikel(UploadType.Add, artikelList);
			}

		/// <summary>
		/// Sendet die Artikel-Liste an den Shop
		/// </summary>
		/// <param name="artikelList">
		/// The artikel list.
		/// </param>
		public override void SetArtikel(List<ResultTask<Artikel>> artikelList)
			{
			this.UploadArtikel(UploadType.Set, artikelList);
			}

		/// <summary>
		/// Sendet die Artikel-Liste an den Shop
		/// </summary>
		/// <param name="artikelList">
		/// The artikel list.
		/// </param>
		public override void SetArtikelQuick(List<ResultTask<Artikel>> artikelList)
			{
			this.UploadArtikel(UploadType.SetQuick, artikelList);
			}

		/// <summary>
		/// Builds and sends one product file for all given articles; the type decides fullImport
		/// and the status, and with UploadType.Del only the reference number and the archived
		/// status are written.
		/// </summary>
		protected void UploadArtikel(UploadType type, List<ResultTask<Artikel>> artikelList)
			{
			try
				{
				Log.Transaction("Ricardoshops.UploadArtikel({0}), Type: {1}", artikelList.Map(i => i.Item).Implode(","), type);

				var product = new RicardoshopsProducts();
				// Only an Add upload is flagged as a full import; Set and SetQuick send partial
				// data.
				product.fullImport = type == UploadType.Add;

				foreach (var resultartikel in artikelList)
					{
					try
						{
						var artikel = resultartikel.Item;
						if (artikel != null)
							{
							// Loads the settings for this article; they are used further down for
							// the shipping cost groups.
							var settings = SettingsConnector.LoadSettings(this.unicorn, Shop, artikel);
							var newprod = new RicardoshopsProduct();
							newprod.refNumber = artikel.WawiId.ToString();
							// The product data block below is skipped for deletions, so an
							// archived product carries only refNumber and status.
							newprod.status = (type == UploadType.Del ? RicardoshopsStatus.archived : RicardoshopsStatus.active);

							// PRODUCT DATA
							if (type != UploadType.Del)
								{
								// The German name is always written, shortened with TextUtils.Cut
								// to 60; the French name is added only when a non-empty French
								// title exists.
								newprod.name.Add(new translation(Locale.de, TextUtils.Cut(artikel.Name, 60)));
								if (artikel.Bezeichnungen != null
									&& artikel.Bezeichnungen.ContainsKey(Sprache.Franzoesisch)
									&& artikel.Bezeichnungen[Sprache.Franzoesisch].HasContent())
									{
									newprod.name.Add(new translation(Locale.fr, TextUtils.Cut(artikel.Bezeichnungen[Sprache.Franzoesisch], 60)));
									}

								// The German summary is written only when it has at least 10
								// characters; the French summary has no minimum length.
								if (artikel.KurzBeschreibung.HasContent() && artikel.KurzBeschreibung.Length >= 10)
									{
									newprod.summary.Add(new translation(Locale.de, TextUtils.Cut(artikel.KurzBeschreibung, 255, Points.Wort)));
									}

								if (artikel.KurzBeschreibungen != null
									&& artikel.KurzBeschreibungen.ContainsKey(Sprache.Franzoesisch)
									&& artikel.KurzBeschreibungen[Sprache.Franzoesisch].HasContent())
									{
									newprod.summary.Add(new translation(Locale.fr, TextUtils.Cut(artikel.KurzBeschreibungen[Sprache.Franzoesisch], 255, Points.Wort)));
									}

								// Minimum Beschreibungslänge 20 Zeichen
								if (artikel.Beschreibung.Length < 20)
									{
									// Appends a contact sentence to descriptions shorter than 20
									// characters, which changes the article object the caller
									// passed in. A null description throws here, and the catch at
									// the end of the loop then drops this article.
									artikel.Beschreibung += "<br>Weitere Informationen erhalten Sie gerne über uns per E-Mail oder Telefon.";
									}

								// Links are removed before the German description is cut to 25000.
								newprod.description.Add(new translation(Locale.de, TextUtils.Cut(artikel.Beschreibung.RemoveLinks(), 25000, Points.Wort)));

								if (artikel.Beschreibungen != null
									&& artikel.Beschreibungen.ContainsKey(Sprache.Franzoesisch)
									&& artikel.Beschreibungen[Sprache.Franzoesisch].HasContent())
									{
									if(artikel.Beschreibungen[Sprache.Franzoesisch].Length < 20)
										{
										artikel.Beschreibungen[Sprache.Franzoesisch] += "<br>Contactez nous pour recevoir des informations supplémentaires par courriel ou téléphone.";
										}
									newprod.description.Add(new translation(Locale.fr, TextUtils.Cut(artikel.Beschreibungen[Sprache.Franzoesisch].RemoveLinks(), 25000, Points.Wort)));
									}

								// Without a PortalId the product is placed in a fixed default
								// category.
								newprod.categories.category = artikel.PortalId.HasContent() ? artikel.PortalId : "1666"; // Standart Kategorie erforderlich

								// PRICES
								if (artikel.Preise != null && artikel.Preise.ContainsKey(Waehrung.Euro) && artikel.Preise[Waehrung.Euro] > 0)
									{
									newprod.price.currency = WaehrungsUtil.ToIso(Waehrung.Euro);
									newprod.price.value = artikel.Preise[Waehrung.Euro].ToString("F", CultureInfo.GetCultureInfo("en-US").NumberFormat);
									// The recommended price is sent as originalPrice only when it
									// is higher than the chosen price.
									if (artikel.PreisUvp > artikel.Preise[Waehrung.Euro])
										{
										newprod.price.originalPrice = artikel.PreisUvp.ToString("F", CultureInfo.GetCultureInfo("en-US").NumberFormat);
										}

									// The discount is always taken from artikel.Preis, even in the
									// Euro and Franken branches. Example: Preis 50 and
									// PreisReduziert 40 give absoluteDiscount "10.00"; a reduced
									// price of 0, or one not below Preis, sends no discount.
									if (artikel.PreisReduziert > 0 && artikel.PreisReduziert < artikel.Preis)
										{
										newprod.price.absoluteDiscount = (artikel.Preis - artikel.PreisReduziert).ToString("F", CultureInfo.GetCultureInfo("en-US").NumberFormat);
										}
									}
								else if (artikel.Preise != null && artikel.Preise.ContainsKey(Waehrung.Franken) && artikel.Preise[Waehrung.Franken] > 0)
									{
									newprod.price.currency = WaehrungsUtil.ToIso(Waehrung.Franken);
									newprod.price.value = artikel.Preise[Waehrung.Franken].ToString("F", CultureInfo.GetCultureInfo("en-US").NumberFormat);
									if (artikel.PreisUvp > artikel.Preise[Waehrung.Franken])
										{
										newprod.price.originalPrice = artikel.PreisUvp.ToString("F", CultureInfo.GetCultureInfo("en-US").NumberFormat);
										}

									if (artikel.PreisReduziert > 0 && artikel.PreisReduziert < artikel.Preis)
										{
										newprod.price.absoluteDiscount = (artikel.Preis - artikel.PreisReduziert).ToString("F", CultureInfo.GetCultureInfo("en-US").NumberFormat);
										}
									}
								else
									{
									newprod.price.currency = WaehrungsUtil.ToIso(Waehrung.Euro);
									newprod.price.value = artikel.Preis.ToString("F", CultureInfo.GetCultureInfo("en-US").NumberFormat);
									if (artikel.PreisUvp > artikel.Preis)
										{
										newprod.price.originalPrice = artikel.PreisUvp.ToString("F", CultureInfo.GetCultureInfo("en-US").NumberFormat);
										}

									if (artikel.PreisReduziert > 0 && artikel.PreisReduziert < artikel.Preis)
										{
										newprod.price.absoluteDiscount = (artikel.Preis - artikel.PreisReduziert).ToString("F", CultureInfo.GetCultureInfo("en-US").NumberFormat);
										}
									}

								// TAXES
								if (artikel.MwSt == Steuer.MwSt8)
									{
									newprod.taxes.tax = Tax.CH_full_8;
									}
								else if (artikel.MwSt == Steuer.MwSt2P5)
									{
									newprod.taxes.tax = Tax.CH_low_25;
									}
								else if (artikel.MwSt == Steuer.MwSt2P8)
									{
									newprod.taxes.tax = Tax.CH_medium_28;
									}
								else
									{
									// Fallback Germany 19%
									newprod.taxes.tax = Tax.DE_full_19;
									}

								// PRODUCT STOCK
								newprod.stock = Convert.ToInt32(artikel.Lagerbestand);

								// SHIPPING
								var uploaded = false;

								// VersandKosten
								try
									{
									// Each entry of the article's shipping groups replaces
									// deliveryCosts, so the last entry enumerated wins, and
									// uploaded becomes true as soon as one entry is processed. Any
									// exception here is swallowed, and the function-attribute
									// source below is tried instead.
									foreach (var handlingTime in settings.VersandkostenGroup)
										{
										var vg = handlingTime.Value;
										//Kostenfreie Versand
										if (Convert.ToDouble(artikel.FinalPreis) > settings.ShippingCostFree
											|| MathUtils.IsApproximatelyEqual(Convert.ToDouble(artikel.FinalPreis), settings.ShippingCostFree, 0.0001))
											{
											vg = 0;
											}

										newprod.deliveryCosts = new deliveryCosts();
										// The delivery costs go in the currency of the price.
										newprod.deliveryCosts.currency = newprod.price.currency;
										newprod.deliveryCosts.Text = vg.ToString("F", CultureInfo.GetCultureInfo("en-US").NumberFormat);

										uploaded = true;
										}
									}
								catch
									{
									// ignored
									}

								// VersandPosition
								if (!uploaded && artikel.FunktionsAttribute != null
									&& artikel.FunktionsAttribute.ContainsKey("versandgruppe"))
									{
									try
										{
										// Negative Id für die Shopspezifische Liefergruppe
										var funcsettings = new Draderel.Interface.Artikel(){ WawiId = Convert.ToInt32(artikel.FunktionsAttribute["versandgruppe"])*-1};
										var funcconfig = SettingsConnector.LoadSettings(this.unicorn, this.Shop, funcsettings);
										foreach (var handlingTime in funcconfig.VersandkostenGroup)
											{
											try
												{
												var vg = handlingTime.Value;

												//Kostenfreie Versand
												if (Convert.ToDouble(artikel.FinalPreis) > funcconfig.ShippingCostFree
													|| MathUtils.IsApproximatelyEqual(Convert.ToDouble(artikel.FinalPreis), funcconfig.ShippingCostFree, 0.0001))
													{
													vg = 0;
													}

												newprod.deliveryCosts = new deliveryCosts();
												newprod.deliveryCosts.currency = newprod.price.currency;
												newprod.deliveryCosts.Text = vg.ToString("F", CultureInfo.GetCultureInfo("en-US").NumberFormat);

												uploaded = true;
												}
											catch
												{
												Log.Verbose("Funktrionsattribut mit diesen Versandkosten war schon vorhanden und hat höhere Priorität: {0}", handlingTime.Key);
												}
											}
										}
									catch(Exception ex)
										{
										Log.Verbose(ex);
										}
									}

								// Default, wenn es keine Versandkosten gibt
								if(!uploaded)
									{
									// Last resort: the shop's default shipping settings under the
									// pseudo-article id -1, using the same free-shipping rule.
									// uploaded is not set here, since nothing reads it afterwards.
									var funcsettings = new Draderel.Interface.Artikel(){ WawiId = -1 };
									var funcconfig = SettingsConnector.LoadSettings(this.unicorn, this.Shop, funcsettings);
									foreach (var handlingTime in funcconfig.VersandkostenGroup)
										{
										try
											{
											var vg = handlingTime.Value;

											//Kostenfreie Versand
											if (Convert.ToDouble(artikel.FinalPreis) > funcconfig.ShippingCostFree
												|| MathUtils.IsApproximatelyEqual(Convert.ToDouble(artikel.FinalPreis), funcconfig.ShippingCostFree, 0.0001))
												{
												vg = 0;
												}

											newprod.deliveryCosts = new deliveryCosts();
											newprod.deliveryCosts.currency = newprod.price.currency;
											newprod.deliveryCosts.Text = vg.ToString("F", CultureInfo.GetCultureInfo("en-US").NumberFormat);
											}
										catch
											{
											Log.Verbose("Versandkosten waren schon vorhanden und hatten höhere Priorität: {0}", handlingTime.Key);
											}
										}
									}

								// Manufacturer
								if (artikel.Hersteller != null && artikel.Hersteller.Name.HasContent())
									{
									newprod.attributes.Add(new attribute("manufacturer", artikel.Hersteller.Name));
									}

								// ISBN
								if (artikel.Isbn.HasContent())
									{
									newprod.attributes.Add(new attribute("isbn", artikel.Isbn));
									}

								// MPN
								if (artikel.Mpn.HasContent())
									{
									newprod.attributes.Add(new attribute("productNumber", artikel.Mpn));
									}

								// Preorderable - wenn Erscheinungsdatum in der Zukunft liegt, muss der Artikel als Vorbestellbar ausgezeichnet werden und ein Releasedate muss angegeben werden.
								if (artikel.ErscheinungsDatum != null && artikel.ErscheinungsDatum >= DateTime.Now.AddMinutes(31))
									{
									newprod.attributes.Add(new attribute("preorderable", "true"));
									newprod.attributes.Add(new attribute("release", (artikel.ErscheinungsDatum ?? DateTime.Now.AddMinutes(31)).ToString("dd.MM.yyyy")));
									}
								else
									{
									newprod.attributes.Add(new attribute("preorderable", "false"));
									}

								// Collecting Images
								var promaincontent = new List<string>();
								// promaincontent tracks every distinct URL accepted, main image
								// included, to skip duplicates and stop at 10 images.
								// proimagecontent holds only the non-default ones for the "images"
								// attribute.
								var proimagecontent = new List<string>();
								if (artikel.ArtikelBilder != null)
									{
									foreach (ArtikelBild image in artikel.ArtikelBilder)
										{
										// list images
										if (JtlConnector.HasImage(this.wawi, this.Shop, artikel, image) && image.Url.HasContent())
											{
											if (promaincontent.Count(i => i == image.Url) == 0)
												{
												if(promaincontent.Count < 10)
													{
													// A default image becomes its own mainImage
													// attribute instead of an entry in the images list.
													if (image.DefaultImage)
														{
														newprod.attributes.Add(new attribute("mainImage", image.Url));
														}
													// add imagepath to attribut list
													else
														{
														proimagecontent.Add(image.Url);
														}

													promaincontent.Add(image.Url);
													}
												}
											}
										}
									}

								if (proimagecontent.Count > 0)
									{
									var imgattribut = new attribute("images");
									foreach (var imgurl in proimagecontent)
										{
										imgattribut.entry.Add(new entry { value = imgurl });
										}

									newprod.attributes.Add(imgattribut);
									}

								// Add Searchterms
								if (artikel.Suchbegriffe.HasContent())
									{
									// Search terms are split at spaces and commas. Each piece has
									// HTML and angle brackets stripped, is cut to 100, and is
									// added as a German keyword only if content remains, so empty
									// pieces from consecutive separators are dropped.
									var temp = artikel.Suchbegriffe.Split(new[] { ' ', ',' }).ToList();
									if (temp != null && temp.Count > 0)
										{
										var keywords = new attribute("keywords");
										foreach (string term in temp)
											{
											var cuti = TextUtils.Cut(HtmlUtils.StripHtml(term, false).Replace(">", string.Empty).Replace("<", string.Empty), 100, Points.Wort);
											if (cuti.HasContent(true))
												{
												keywords.entry.Add(new entry(Locale.de, cuti));
												}
											}

										newprod.attributes.Add(keywords);
										}
									}

								// Shipping Info
								if (artikel.Lieferzeit <= 3)
									{
									newprod.attributes.Add(new attribute("shippingInfo", "range1"));
									}
								else if (artikel.Lieferzeit <= 5)
									{
									newprod.attributes.Add(new attribute("shippingInfo", "range2"));
									}
								else if (artikel.Lieferzeit <= 7)
									{
									newprod.attributes.Add(new attribute("shippingInfo", "range3"));
									}
								else if (artikel.Lieferzeit <= 10)
									{
									newprod.attributes.Add(new attribute("shippingInfo", "range4"));
									}
								else if (artikel.Lieferzeit <= 21)
									{
									newprod.attributes.Add(new attribute("shippingInfo", "range5"));
									}
								else if (artikel.Lieferzeit <= 28)
									{
									newprod.attributes.Add(new attribute("shippingInfo", "range6"));
									}
								else if (artikel.Lieferzeit <= 42)
									{
									newprod.attributes.Add(new attribute("shippingInfo", "range7"));
									}
								else if (artikel.Lieferzeit <= 56)
									{
									newprod.attributes.Add(new attribute("shippingInfo", "range8"));
									}
								else if (artikel.Lieferzeit <= 84)
									{
									newprod.attributes.Add(new attribute("shippingInfo", "range9"));
									}
								else if (artikel.Lieferzeit <= 112)
									{
									newprod.attributes.Add(new attribute("shippingInfo", "range10"));
									}
								else
									{
									newprod.attributes.Add(new attribute("shippingInfo", "range11"));
									}

								// fsk_as_age
								if (artikel.Fsk >= 0)
									{
									switch (artikel.Fsk)
										{
										case 0:
											newprod.attributes.Add(new attribute("as_age_fsk", "as_age_fsk_0"));
											break;
										case 6:
											newprod.attributes.Add(new attribute("as_age_fsk", "as_age_fsk_6"));
											break;
										case 12:
											newprod.attributes.Add(new attribute("as_age_fsk", "as_age_fsk_12"));
											break;
										case 16:
											newprod.attributes.Add(new attribute("as_age_fsk", "as_age_fsk_16"));
											break;
										default:
											newprod.attributes.Add(new attribute("as_age_fsk", "as_age_fsk_18"));
											break;
										}
									}

								// age_pegi
								if (artikel.Usk >= 3)
									{
									switch (artikel.Usk)
										{
										case 3:
											newprod.attributes.Add(new attribute("as_age_pegi", "as_age_pegi_3"));
											break;
										case 7:
											newprod.attributes.Add(new attribute("as_age_pegi", "as_age_pegi_7"));
											break;
										case 12:
											newprod.attributes.Add(new attribute("as_age_pegi", "as_age_pegi_12"));
											break;
										case 16:
											newprod.attributes.Add(new attribute("as_age_pegi", "as_age_pegi_16"));
											break;
										default:
											newprod.attributes.Add(new attribute("as_age_pegi", "as_age_pegi_18"));
											break;
										}
									}

								// SIMPLE FEATURES
								foreach (ArtikelAttribut a in artikel.ArtikelAttribute)
									{
									newprod.simpleFeatures.Add(new simpleFeature(a.WawiId.ToString(), Locale.de, a.Titel, Locale.de, a.Wert));
									}

								foreach (ArtikelAttribut m in artikel.ArtikelMerkmale)
									{
									newprod.simpleFeatures.Add(new simpleFeature(m.WawiId.ToString(), Locale.de, m.Titel, Locale.de, m.Wert));
									}

								// CUSTOMS NUMBER
								newprod.attributes.Add(new attribute("customsNumber", artikel.Taric));

								// ORIGIN COUNTRY
								newprod.attributes.Add(new attribute("originCountry", "DE"));

								// MANUFACTURER COUNTRY
								var mc = "DE";
								// The manufacturer country is the ISO2 code of the article's
								// origin country when Land.GetLand resolves it, and "DE"
								// otherwise.
								if (artikel.Herkunftsland.HasContent(true))
									{
									var land = Draderel.Interface.Land.GetLand(artikel.Herkunftsland);
									if (land != null)
										{
										mc = land.Iso2;
										}
									}

								newprod.attributes.Add(new attribute("manufacturerCountry", mc));

								// WEIGHT
								newprod.attributes.Add(new attribute("packageWeight", (artikel.ArtikelGewicht > 0 ? artikel.ArtikelGewicht : artikel.VersandGewicht).ToString("F", CultureInfo.GetCultureInfo("en-US").NumberFormat)));

								// MATERIALS DESCRIPTION
								if (newprod.attributes.Any(i => i.key.Equals("materialsDescription")) == false)
									{
									// Wenn es den Wert gibt und nicht leer ist wird dieser übernommen
									if (newprod.attributes.Any(i => i.key.Equals("material")))
										{
										var tempmat = newprod.attributes.Find(i => i.key.Equals("material"));
										if (tempmat != null && tempmat.entry.Count > 0)
											{
											if (tempmat.entry[0].value.HasContent())
												{
												newprod.attributes.Add(new attribute("materialsDescription", tempmat.entry[0].value));
												}
											else if ((tempmat.entry[0].translation.Count > 0 && tempmat.entry[0].translation[0].content.HasContent()).HasContent())
												{
												newprod.attributes.Add(new attribute("materialsDescription", tempmat.entry[0].translation[0].content));
												}
											else
												{
												// Standard-Text
												newprod.attributes.Add(new attribute("materialsDescription", "unknown"));
												}
											}
										else
											{
											// Standard-Text
											newprod.attributes.Add(new attribute("materialsDescription", "unknown"));
											}
										}
									else
										{
										// Standard-Text
										newprod.attributes.Add(new attribute("materialsDescription", "unknown"));
										}
									}
								}

							// Produkt hinzufügen
							product.products.Add(newprod);
							}
						}
					catch (Exception ex)
						{
						// A failure on one article is logged, leaves that article out of the file,
						// and lets the loop continue with the next one.
						Log.Warning(ex);
						}
					}

				// Nothing is sent when no article produced a product. Otherwise all products go
				// out in a single request.
				if (product.products.Count > 0)
					{
					this.Request(RicardoshopsRequestGroup.products, "method", product, (RicardoshopsResult succes) => { }, (RicardoshopsResult error) => { });
					}
				}
			catch (Exception ex)
				{
				// Errors outside the per-article loop, including those from the SFTP upload, are
				// only logged, so callers of AddArtikel and the other upload methods see no
				// exception.
				Log.Warning("Error on uploading");
				Log.Warning(ex);
				}
			}

		/// <summary>
		/// Die Mindestinformation, die der Shop benötigt, um den Artikel zu veröffentlichen
		/// </summary>
		public override List<ArtikelBase.Fields> AssertBase()
			{
			// Name, images, description and stock must be present before the shop will publish an
			// article.
			return new List<ArtikelBase.Fields> { ArtikelBase.Fields.Bezeichnung, ArtikelBase.Fields.ArtikelBilder, ArtikelBase.Fields.Beschreibung, ArtikelBase.Fields.Lagerbestand };
			}

		public override List<Artikel.ArtikelFields> AssertArtikel()
			{
			// The MPN is additionally required; it is sent as the productNumber attribute.
			return new List<Artikel.ArtikelFields>(new[] { Artikel.ArtikelFields.Mpn });
			}

		public override List<Kategorie.Fields> AssertKategorien()
			{
			// No category fields are required, since UploadArtikel falls back to a default
			// category.
			return new List<Kategorie.Fields>();
			}

		/// <summary>
		/// Returns the Orders
		/// </summary>
		public override List<Bestellung> Bestellungen
			{
			get
				{
				throw new System.NotImplementedException();
				}
			}

		#region Privates
		private void Request(RicardoshopsRequestGroup group, string method, object parameters, Action<RicardoshopsResult> onSuccess, Action<RicardoshopsResult> onError)
			{
			// The payload is serialized to XML, written to a temp file named after the request
			// group and the current time, and then uploaded under the same name into the SFTP
			// login directory.
			string xml = XmlUtils.Serialize(parameters);
			var datum = $"{group}_{DateTime.Now.ToString("yyyyMMddhhmmss")}";
			var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), datum + ".xml");
			System.IO.File.WriteAllText(file, xml);
			using (var sftp = new Renci.SshNet.SftpClient(URL, user, pass))
			using (var stream = System.IO.File.OpenRead(file))
				{
				// Connects only after the local file is written and opened, so a serialization or
				// write error fails before any network contact.
				sftp.Connect();
				sftp.UploadFile(stream, datum + ".xml");
				}
			}
		#endregion
		}

	}
