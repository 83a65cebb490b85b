/*
 * Reads articles, variants, categories, images and delivery-time names from a JTL Wawi database
 * and hands them to caller callbacks. A second database, named unicorn here, supplies shop
 * settings and the queue of pending articles and variants, and stores conversion errors. Create
 * and the static helpers compare the Wawi schema version with MinVersion and switch to
 * JtlConnector2 for older schemas. GetArtikel and GetVakoArtikel take each pending entry from
 * unicorn, load its tArtikel row and fill the entry in place through UpdateArtikel and
 * UpdateChild. They then route it to onArtikel, onInactiveArtikel or onError. Shop is fixed at
 * construction and scopes every settings and queue query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using System.Data.Common;
using Draderel.Common.Exchange;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Common.Logging;
using Draderel.Utils;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Interface;
using DatabaseConnector = Draderel.Common.Database.DatabaseConnector;
using Draderel.Wawi.JTL.Table;
using static Draderel.Wawi.JTL.NewTable.TArtikel;
using System.Linq;
using ExceptionUtils = Draderel.Common.Utils.ExceptionUtils;


namespace Draderel.Wawi.JTL
{
	public partial class JtlConnector
	{
		public const int PlatformDraderel = 140;
		public const string NichtFreigegeben = "Bestellung noch nicht freigegeben";
		public const string MarktplatzAttribut = "Marktplatz";
		public const string LieferadresseOriginalAttribut = "Original Lieferadresse";
		public const string LieferadresseChangesAttribut = "Korrekturen der Lieferadresse";
		public const string MailReOriginalAttribut = "Original Rechnungsadressenmail";
		public const string MailLiOriginalAttribut = "Original Lieferadressenmail";

		/// <summary>
		/// A null wawi, or any exception while reading the version, yields a plain JtlConnector,
		/// because the catch is empty.
		/// </summary>
		public static JtlConnector Create(DatabaseConnector wawi, UShop shop)
		{
			if (wawi != null)
			{
				try
				{
					// Schemas older than MinVersion get JtlConnector2, which is returned as a
					// JtlConnector.
					if (TVersion.GetVersion(wawi, shop) < MinVersion)
					{
						return new JtlConnector2(shop);
					}
				}
				catch
				{ }
			}


			return new JtlConnector(shop);
		}

		/// <summary>
		/// The version query here is not guarded, so its exceptions reach the caller. Only the
		/// category lookup runs inside DoCatched. exists stays false unless that lambda completes.
		/// </summary>
		public static bool CategoryExists(DatabaseConnector wawi, UShop shop, UKategorie kategorie)
		{
			if (TVersion.GetVersion(wawi, shop) < MinVersion)
			{
				return JtlConnector2.CategoryExists(wawi, kategorie);
			}
			var exists = false;
			ExceptionUtils.DoCatched(() =>
			{
				// The category counts as existing when a tKategorie row with the category's
				// WawiKatId is found.
				exists = wawi.Select<NewTable.TKategorie>().Where(NewTable.TKategorie.Columns.ID, kategorie.WawiKatId).ExecuteFirst() != null;
			});
			return exists;
		}

		/// <summary>
		/// Checks run in a fixed order and the first hit returns true. First a direct image link on
		/// the article, then a link on a variant's parent. Next the property-value pictures of the
		/// variant's own values, then those of every variant listed under the article. Each check
		/// passes when a COUNT over the matching rows is greater than zero.
		/// </summary>
		public static bool HasImage(DatabaseConnector wawi, UShop shop, Interface.Artikel artikel, ArtikelBild artikelBild)
		{
			if (TVersion.GetVersion(wawi, shop) < MinVersion)
			{
				return JtlConnector2.HasImage(wawi, shop, artikel, artikelBild);
			}

			if (wawi.AggregateFunction<NewTable.TArtikelbildPlattform>(0)
				.Where(NewTable.TArtikelbildPlattform.Columns.Artikel,artikel.WawiId)
				.Where(NewTable.TArtikelbildPlattform.Columns.Id, artikelBild.WawiId)
				.Count(NewTable.TArtikelbildPlattform.Columns.Id).ExecuteInt64() > 0)
				return true;

			// The parent and the variant's own property values are checked only when the article
			// passed in is itself a variant.
			if (artikel is VakoArtikel vako)
			{
				if (vako.Parent != null && wawi.AggregateFunction<NewTable.TArtikelbildPlattform>(0)
				.Where(NewTable.TArtikelbildPlattform.Columns.Artikel, vako.Parent.WawiId)
				.Where(NewTable.TArtikelbildPlattform.Columns.Id, artikelBild.WawiId)
				.Count(NewTable.TArtikelbildPlattform.Columns.Id).ExecuteInt64() > 0)
					return true;

				// Properties without a value are skipped rather than queried.
				foreach (var eigenschaft in vako.Eigenschaften)
				{
					if (eigenschaft.Wert != null && wawi.AggregateFunction<NewTable.TEigenschaftWertPict>(0)
				.Where(NewTable.TEigenschaftWertPict.Columns.EigenschaftWert, eigenschaft.Wert.WawiId)
				.Where(NewTable.TEigenschaftWertPict.Columns.Bild, artikelBild.WawiId)
				.Count(NewTable.TEigenschaftWertPict.Columns.ID).ExecuteInt64() > 0)
						return true;
				}
			}

			// This loop runs for every article, variants included. It checks each listed variant's
			// property values against the same picture id.
			foreach (var v in artikel.VakoArtikel)
			{
				foreach (var eigenschaft in v.Eigenschaften)
				{
					if (eigenschaft.Wert != null && wawi.AggregateFunction<NewTable.TEigenschaftWertPict>(0)
				.Where(NewTable.TEigenschaftWertPict.Columns.EigenschaftWert, eigenschaft.Wert.WawiId)
				.Where(NewTable.TEigenschaftWertPict.Columns.Bild, artikelBild.WawiId)
				.Count(NewTable.TEigenschaftWertPict.Columns.ID).ExecuteInt64() > 0)
						return true;
				}
			}

			

			return false;
		}

		/// <summary>
		/// Protected, so instances come only from Create or from a derived connector such as
		/// JtlConnector2.
		/// </summary>
		protected JtlConnector(UShop shop)
		{
			Shop = shop;
		}

		public virtual UShop Shop { get; private set; }

		public virtual string Name
		{
			get
			{
				return "JTL Wawi";
			}
		}

		/// <summary>
		/// Only rows whose VaterArtikel is 0 are counted, so child rows are excluded.
		/// </summary>
		public virtual long GetArtikelCount(DatabaseConnector wawi)
		{
			return wawi.AggregateFunction<NewTable.TArtikel>(0).Count(NewTable.TArtikel.Columns.ID).Where(NewTable.TArtikel.Columns.VaterArtikel, 0).ExecuteInt64();
		}

		/// <summary>
		/// Loads every row of table D and converts it to I. A row whose Convert throws
		/// ArgumentException is skipped, and null results are dropped. Other exceptions end the
		/// call. It differs from Get only in requiring a NewTable.WawiTable row type.
		/// </summary>
		public virtual List<I> GetN<D, I>(DatabaseConnector wawi) where D : NewTable.WawiTable, ITransformable<I>, new()
		{
			var retVal = new List<I>();
			foreach (var row in wawi.Select<D>().Execute())
			{
				try
				{
					var part = row.Convert();
					if (part != null)
					{
						retVal.Add(part);
					}
				}
				catch (ArgumentException)
				{ }
			}
			return retVal;
		}

		/// <summary>
		/// Same loop as GetN, but for row types based on Table.WawiTable.
		/// </summary>
		public virtual List<I> Get<D, I>(DatabaseConnector wawi) where D : Table.WawiTable, ITransformable<I>, new()
		{
			var retVal = new List<I>();
			foreach (var row in wawi.Select<D>().Execute())
			{
				try
				{
					var part = row.Convert();
					if (part != null)
					{
						retVal.Add(part);
					}
				}
				catch (ArgumentException)
				{ }
			}
			return retVal;
		}

		/// <summary>
		/// Uses the shop's configured language when its WawiId is positive, otherwise the Wawi
		/// standard language. If neither exists, an empty list is returned.
		/// </summary>
		public virtual List<string> GetLieferzeit(DatabaseConnector wawi, DatabaseConnector unicorn)
		{
			var settings = Common.Database.Unicorn.SettingsConnector.LoadSettings(unicorn, Shop);
			var language = settings.Language.WawiId > 0 ? settings.Language : NewTable.TSpracheUsed.GetStandard(wawi);
			var retVal = new List<string>();
			if (language != null)
			{
				foreach (var row in wawi.Select<TLieferStatus>().Where(TLieferStatus.Columns.Sprache, language.WawiId).Execute())
				{
					try
					{
						retVal.Add(row.Name);
					}
					catch (ArgumentException)
					{ }
				}
			}
			return retVal;
		}

		/// <summary>
		/// Only active rows with VaterArtikel 0 are read. A null result from CreateArtikel is
		/// skipped silently. NotSupportedException and ArgumentException are logged and passed to
		/// onError, and the loop continues. Any other exception ends the whole pass.
		/// </summary>
		public virtual void GetAllActiveArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, List<Sprache> supportedLanguages, List<Features> supportedFeatures, Action<Interface.Artikel> onArtikel, Action<Exception> onError, int maxPictures)
		{
			foreach (var row in wawi.Select<NewTable.TArtikel>()
				.Where(NewTable.TArtikel.Columns.Aktiv, 'Y')
				.Where(NewTable.TArtikel.Columns.VaterArtikel, "=", 0)
				.Execute())
			{
				try
				{
					var artikel = row.CreateArtikel(wawi, unicorn, Shop, supportedLanguages, supportedFeatures, maxPictures);
					if(artikel!= null)
					{
						onArtikel(artikel);
					}	
				}
				catch (NotSupportedException e)
				{
					Log.Warning("Artikel (" + row.ArtNr + ") not supported: " + e.Message);
					onError(e);
				}
				catch (ArgumentException e)
				{
					Log.Warning("Artikel (" + row.ArtNr + ") not valid: " + e.Message);
					onError(e);
				}
			}
		}

		/// <summary>
		/// With customArtikel null, the pending articles for this shop, split and action come from
		/// unicorn. Otherwise only customArtikel is fetched. Each entry is then filled from its
		/// Wawi row and passed on.
		/// </summary>
		public virtual void GetArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, List<Sprache> supportedLanguages, List<Features> supportedFeatures,
			bool filterUnreleased, ModuloSplit split, Interface.ActionValue objectAction, Interface.Artikel customArtikel, Action<Interface.Artikel> onArtikel, Action<Interface.Artikel> onInactiveArtikel, Action<Exception> onError, int maxPictures)
		{
			Log.Verbose("GetArtikel()");
			var artikel = new List<Interface.Artikel>();
			if (customArtikel == null)
			{
				artikel = UArtikel.GetAll(unicorn, Shop, false, split, objectAction);
			}
			else
			{
				artikel = UArtikel.GetSpecific(unicorn, Shop, false, customArtikel);
			}
			if (artikel == null)
			{
				Log.Verbose("artikelList was null!");
			}
			if (artikel != null)
			{
				var artikelC = artikel.Count;
				Log.Verbose("Found {0} artikel", artikelC);
				for (var i = 0; i < artikelC; i++)
				{

					var art = artikel[i];

					// Delete entries go straight to onArtikel without any Wawi lookup.
					if (objectAction == Interface.ActionValue.Delete)
					{
						try
						{
							onArtikel(art);
						}
						catch (ThreadInterruptedException)
						{
							// ThreadInterruptedException is rethrown so the pass can be stopped.
							// Any other callback failure is logged, reported through onError, and
							// the loop moves on.
							throw;
						}
						catch (Exception e)
						{
							Log.Warning(e);
							onError(e);
						}
					}
					else
					{
						var select = wawi.Select<NewTable.TArtikel>().Where(NewTable.TArtikel.Columns.ID, art.WawiId);
						// Update, LazyUpdate and RelatedUpdate also load inactive rows, so a
						// deactivation can be reported below. For other actions the Aktiv filter
						// makes an inactive article look missing, and it then reaches
						// onInactiveArtikel through the else branch.
						if (objectAction != Interface.ActionValue.Update && objectAction != Interface.ActionValue.LazyUpdate && objectAction != Interface.ActionValue.RelatedUpdate)
						{
							select.Where(NewTable.TArtikel.Columns.Aktiv, 'Y');
						}
						Log.Verbose("Getting tArtikel");

						var tArtikel = select.ExecuteFirst();
						if (tArtikel == null)
						{
							Log.Verbose("tArtikel was null!");
						}


						if (tArtikel != null)
						{
							try
							{
								Log.Verbose("updating artikel ...");
								// UpdateArtikel fills art in place from the Wawi row. A failing
								// shop lookup is ignored and leaves art.Shops unchanged.
								tArtikel.UpdateArtikel(wawi, unicorn, Shop, supportedLanguages, art, supportedFeatures, maxPictures);
								try
								{
									art.Shops = NewTable.TArtikelShop.GetShops(wawi, art);
								}
								catch
								{ }

								Log.Verbose("... updating artikel finished!");
								if (objectAction == Interface.ActionValue.Update || objectAction == Interface.ActionValue.LazyUpdate || objectAction == Interface.ActionValue.RelatedUpdate)
								{
									if (!tArtikel.Aktiv)
									{
										Log.Verbose("artikel is inactive");
										onInactiveArtikel(art);
										continue;
									}
								}
								try
								{
									Log.Verbose("artikel is active");
									onArtikel(art);
								}
								catch (ThreadInterruptedException)
								{
									throw;
								}
								catch (Exception e)
								{
									Log.Warning(e);
									onError(e);
								}
							}
							catch (NotSupportedException e)
							{
								Log.Warning("Artikel (" + tArtikel.ArtNr + ") not supported: " + e.Message);
								UArtikel.Error(unicorn, Shop, new Interface.Artikel()
								{
									WawiId = tArtikel.Id
								}, Interface.ErrorValue.NotSupported, e.Message, new List<long>() { -1 });
							}
							catch (ArgumentException e)
							{
								Log.Warning("Artikel (" + tArtikel.ArtNr + ") not valid: " + e.Message);
								UArtikel.Error(unicorn, Shop, new Interface.Artikel()
								{
									WawiId = tArtikel.Id
								}, Interface.ErrorValue.Error, e.Message, new List<long>() { -1 });
							}
						}
						else
						{
							// No matching row, either missing or filtered out as inactive, is
							// reported as inactive.
							try
							{
								onInactiveArtikel(art);
							}
							catch (ThreadInterruptedException)
							{
								throw;
							}
							catch (Exception e)
							{
								Log.Warning(e);
								onError(e);
							}
						}
					}
				}
			}
		}
			
		/// <summary>
		/// Works like GetArtikel for variants, but looks up the parent's tArtikel row.
		/// UpdateArtikel fills the parent and UpdateChild fills the variant. Settings are loaded
		/// once per call and reused for every variant.
		/// </summary>
		public virtual void GetVakoArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, List<Sprache> supportedLanguages, List<Features> supportedFeatures,
			bool filterUnreleased, ModuloSplit split, Interface.ActionValue objectAction, Interface.Artikel customArtikel, Action<Interface.VakoArtikel> onArtikel, Action<Interface.VakoArtikel> onInactiveArtikel, Action<Exception> onError, int maxPictures, bool checkAddActionNeedet)
		{
			Log.Verbose("GetVakoArtikel()");

			var settings = Common.Database.Unicorn.SettingsConnector.LoadSettings(unicorn, Shop);

			List<Interface.VakoArtikel> artikel = null;
			if (customArtikel == null)
			{
				artikel = UVariant.GetAll(unicorn, Shop, split, objectAction);
			}
			else
			{
				artikel = UVariant.GetSpecific(unicorn, Shop, customArtikel);
			}
			if (artikel != null)
			{
				foreach (var vako in artikel)
				{
					if (objectAction == Interface.ActionValue.Delete)
					{
						try
						{
							onArtikel(vako);
						}
						catch (ThreadInterruptedException)
						{
							throw;
						}
						catch (Exception e)
						{
							Log.Warning(e);
							onError(e);
						}
						continue;
					}

					if (checkAddActionNeedet)
					{ 
						if (UVariant.ActionNotNeedetAnymore(unicorn, Shop, vako, Interface.ActionValue.LazyAdd))
						{
							Log.ReleaseVerbose("HandleVako()syncType == LazyAdd not needet anymore");
							Log.Verbose("~HandleArtikel({0})", vako);
							// Only this variant is skipped once its LazyAdd action is found to be
							// no longer needed.
							continue;
						}
					}
					var select = wawi.Select<NewTable.TArtikel>().Where(NewTable.TArtikel.Columns.ID, vako.Parent.WawiId);
					if (objectAction != Interface.ActionValue.Update && objectAction != Interface.ActionValue.LazyUpdate && objectAction != Interface.ActionValue.RelatedUpdate)
					{
						select.Where(NewTable.TArtikel.Columns.Aktiv, 'Y');
					}
					var tArtikel = select.ExecuteFirst();
					if (tArtikel != null)
					{
						try
						{
							// The parent is filled before the child. UpdateChild receives an empty
							// dictionary for this single variant.
							tArtikel.UpdateArtikel(wawi, unicorn, Shop, supportedLanguages, vako.Parent, supportedFeatures, maxPictures);
							tArtikel.UpdateChild(wawi, unicorn, Shop, supportedLanguages, new Dictionary<long, Interface.Artikel>() { }, vako.Parent, vako, supportedFeatures, settings, maxPictures);

							// A variant is treated as a configurator article when either it or its
							// parent is flagged, and the flag is copied onto the variant.
							if (vako.IsKonfiguratorartikel || (vako.Parent != null && vako.Parent.IsKonfiguratorartikel))
							{
								vako.IsKonfiguratorartikel = true;
							}


							if (vako.IsKonfiguratorartikel)
							{
								if (vako.Parent != null && vako.Parent.VakoArtikel != null)
								{
									var sentSibling = false;
									foreach (var otherVako in vako.Parent.VakoArtikel)
									{
										// In a configurator variant, the first sibling with the
										// same VakoHash is sent instead of this variant, and
										// processing moves on to the next variant in the list.
										if (vako.VakoHash.Equals(otherVako.VakoHash))
										{
											// Every property value of the matched sibling is
											// marked active before it is sent.
											foreach (var eigenschaft in otherVako.Eigenschaften)
											{
												eigenschaft.Wert.Aktiv = true;
											}

											if (!TextUtils.HasContent(otherVako.ArtikelNummer))
											{
												// A sibling without an article number takes the
												// parent row's ArtNr. An exception during the
												// assignment stays inside DoCatched.
												ExceptionUtils.DoCatched(() =>
												{
													otherVako.ArtikelNummer = tArtikel.ArtNr;
												});
											}

											if (objectAction == Interface.ActionValue.Update || objectAction == Interface.ActionValue.LazyUpdate || objectAction == Interface.ActionValue.RelatedUpdate)
											{
												if (!tArtikel.Aktiv)
												{
													onInactiveArtikel(otherVako);
													// Only this variant is finished; remaining variants
													// after an inactive configurator match are still
													// processed.
													sentSibling = true;
													break;
												}
											}

											try
											{
												onArtikel(otherVako);
											}
											catch (ThreadInterruptedException)
											{
												throw;
											}
											catch (Exception e)
											{
												Log.Warning(e);
												onError(e);
											}
											sentSibling = true;
											break;
										}
									}
									// Once a sibling has been sent, this variant needs nothing
									// more. Without a match, the code falls through to price
									// inheritance and to sending the variant itself.
									if (sentSibling)
										continue;
								}


								// A configurator variant with price 0 takes the parent price. For
								// example, 0 with a parent price of 19.90 becomes 19.90. A parent
								// price of 0 or below leaves the variant at 0.
								if (vako.Preis == 0 && vako.Parent != null && vako.Parent.Preis > 0)
									vako.Preis = vako.Parent.Preis;

								foreach (var eigenschaft in vako.Eigenschaften)
								{
									eigenschaft.Wert.Aktiv = true;
								}
							}

							// The same article-number fallback as for siblings, applied to the
							// variant itself.
							if (!TextUtils.HasContent(vako.ArtikelNummer))
							{
								ExceptionUtils.DoCatched(() =>
								{
									vako.ArtikelNummer = tArtikel.ArtNr;
								});
							}

							// For update actions an inactive parent row sends the variant to
							// onInactiveArtikel instead of onArtikel.
							if (objectAction == Interface.ActionValue.Update || objectAction == Interface.ActionValue.LazyUpdate || objectAction == Interface.ActionValue.RelatedUpdate)
							{
								if (!tArtikel.Aktiv)
								{
									onInactiveArtikel(vako);
									continue;
								}
							}

							try
							{
								onArtikel(vako);
							}
							catch (ThreadInterruptedException)
							{
								throw;
							}
							catch (Exception e)
							{
								Log.Warning(e);
								onError(e);
							}
							// Every path inside this try ends with continue. The trailing
							// onInactiveArtikel call therefore runs only when no tArtikel row was
							// found.
							continue;

						}
						catch (NotSupportedException e)
						{
							// As in GetArtikel, the error is stored in unicorn under the parent
							// row's id, and the loop moves to the next variant.
							Log.Warning("Artikel (" + tArtikel.ArtNr + ") not supported: " + e.Message);
							UArtikel.Error(unicorn, Shop, new Interface.Artikel()
							{
								WawiId = tArtikel.Id
							}, Interface.ErrorValue.NotSupported, e.Message, new List<long>() { -1 });
							continue;
						}
						catch (ArgumentException e)
						{
							Log.Warning("Artikel (" + tArtikel.ArtNr + ") not valid: " + e.Message);
							UArtikel.Error(unicorn, Shop, new Interface.Artikel()
							{
								WawiId = tArtikel.Id
							}, Interface.ErrorValue.Error, e.Message, new List<long>() { -1 });
							continue;
						}
					}
                    // Reached only when the parent row is missing, or was filtered out as inactive
                    // for a non-update action.
                    try
                    {
                        onInactiveArtikel(vako);
                    }
                    catch (ThreadInterruptedException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        Log.Warning(e);
                        onError(e);
                    }
                }
			}
		}
		
		/// <summary>
		/// Searches with a fixed set of four languages. It delegates to the GetArtikel overload
		/// that takes paging and a query, with filterUnreleased false and no split.
		/// TArtikel.CreateMinimumArtikel builds each result.
		/// </summary>
		public virtual Common.Paging<Interface.Artikel> GetMinimumArtikel(DatabaseConnector wawi, DatabaseConnector unicorn,
			Common.Paging<Interface.Artikel> paging, string query, Action<Interface.Artikel> onArtikel, int maxCount, List<Features> supportedFeatures)
		{
			var supportedLanguages = new List<Sprache>()
                {
                Sprache.Deutsch,
					Sprache.Englisch,
					Sprache.Franzoesisch,
					Sprache.Spanisch,
                };
			return GetArtikel(wawi, unicorn, supportedLanguages, supportedFeatures, false, null, paging, query, onArtikel, maxCount, NewTable.TArtikel.CreateMinimumArtikel);
		}
	}
}
