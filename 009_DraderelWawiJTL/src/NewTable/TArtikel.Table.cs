/*
 * Maps an incoming article to its row in the wawi database's tArtikel table, and exposes that
 * table's columns as typed properties. LoadMapping fills in the article's WawiId, Name and Ean in
 * place. If the id is not yet set, it tries these lookups in order: the parent for variants, the
 * barcode (with an article-number tie break), the article number, the ShopId used as an article
 * number, the exact description name, and finally a name prefix for names ending in "...".
 * GetSteuer picks a tax rate from the delivery country's tax zone and the article's tax class.
 * Both methods first check the database version and hand off to TArtikel2 when it is below
 * JtlConnector.MinVersion. Properties read and write through the base indexer keyed by Columns
 * values, which RegisterColumns binds to column names.
 */
using System;
using System.Collections.Generic;

namespace Draderel.Wawi.JTL.NewTable
{
	using Common.Database;
	using Common.Database.Unicorn;
	using Common.Logging;
	using Common.Settings;
	using Common.Utils;
	using Interface;
	using Utils;
	using Table;

	public partial class TArtikel : WawiTable
	{
		#region mapping

		/// <summary>
		/// Fills WawiId, Name and Ean on the passed article in place. A WawiId of zero or less
		/// triggers the search chain; a positive id only refreshes the name. Passing checkHinweis
		/// false skips every CheckHinweis call. Any exception thrown inside the body is logged as a
		/// warning and not rethrown, so the caller may get an article that is only partly mapped.
		/// </summary>
		public static void LoadMapping(DatabaseConnector wawi, UShop shop, Artikel artikel, ShopSettings shopSettings, bool checkHinweis = true)
		{
			try
			{
				Log.ReleaseVerbose("map article");
				// On databases older than the minimum version the whole mapping is done by
				// TArtikel2, and none of the lookups below run.
				if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
				{
					TArtikel2.LoadMapping(wawi, artikel);
					return;
				}

				// An id of zero or less means the article is not yet tied to a database row. A
				// negative id combined with a mapped parent is handled as a variant; every other
				// case goes to the barcode and fallback searches.
				if (artikel.WawiId <= 0)
				{
					if (artikel.WawiId < 0 && artikel.Parent != null && artikel.Parent.WawiId > 0)
					{
						Log.ReleaseVerbose("article is variant, not variantcombination");

						// The variant borrows its parent's database id, so the name, EAN and hint
						// checks below all run against the parent row.
						artikel.WawiId = artikel.Parent.WawiId;
						// Only an empty name or one containing Artikel.RawPrefix is replaced here.
						// If the lookup fails, the name becomes "unknown", and the later
						// parent-name check does not undo that.
						if (!artikel.Name.HasContent() || artikel.Name.Contains(Artikel.RawPrefix))
						{
							artikel.Name = GetName(artikel.WawiId, wawi, shopSettings);
						}
						if (!artikel.Ean.HasContent(true))
						{
							// Loads the parent row only to read its Barcode. The Barcode getter
							// returns null for values that fail CheckEan, so Ean can end up null.
							TArtikel tArtikelForEan = wawi.Select<TArtikel>().Where(Columns.ID, artikel.WawiId).ExecuteFirst();
							if (tArtikelForEan != null)
							{
								ExceptionUtils.DoCatched(() => artikel.Ean = tArtikelForEan.Barcode);
							}
						}
						if (checkHinweis)
						{
							// Must run here because the return below skips the shared CheckHinweis
							// call at the end of the method.
							CheckHinweis(wawi, shop, artikel, shopSettings);
						}

						// Repeats the lookup for the same id and overwrites the name whenever a
						// real name is found, so a valid parent name always wins over the
						// marketplace name.
						var parentName = GetName(artikel.WawiId, wawi, shopSettings);
						if (parentName.HasContent() && !parentName.Equals("unknown"))
						{
							artikel.Name = parentName;
						}
						return;
					}
					else if (artikel.Ean.HasContent(true))
					{
						// Reached only when the article is not a mapped variant and carries an
						// EAN. If the barcode query finds nothing, control falls through to the
						// article-number search.
						List<TArtikel> tArtikelEan = null;
						try
						{
							// A failed query is swallowed and leaves the list null, which counts
							// as "not found".
							tArtikelEan = wawi.Select<TArtikel>().Where(Columns.Barcode, artikel.Ean).Execute();
						}
						catch { }
						if ((tArtikelEan != null) && (tArtikelEan.Count > 0))
						{
							// When several rows share the barcode, the one whose ArtNr matches
							// ArtikelNummer wins. Both sides are lower-cased and trimmed before
							// comparing. Example: rows "AB-1" and "AB-2" with ArtikelNummer " ab-2
							// " pick the second row.
							if (tArtikelEan.Count > 1)
							{
								foreach (TArtikel tArtikelPossible in tArtikelEan)
								{
									if (tArtikelPossible.ArtNr.ToLower().Trim().Equals(artikel.ArtikelNummer.ToLower().Trim()))
									{
										Log.ReleaseVerbose("found article by ean and artnr");

										artikel.WawiId = tArtikelPossible.Id;
										if (checkHinweis)
										{
											CheckHinweis(wawi, shop, artikel, shopSettings);
										}
										
										var nameByEanAndArtNr = GetName(tArtikelPossible.Id, wawi, shopSettings);
										if (nameByEanAndArtNr.HasContent() && !nameByEanAndArtNr.Equals("unknown"))
										{
											artikel.Name = nameByEanAndArtNr;
										}
										return;
									}
								}
							}
								
							// Reached with a single barcode match, or with several matches where
							// no ArtNr matched. In both cases the first row the query returned is
							// used.
							Log.ReleaseVerbose("found article by ean");

							artikel.WawiId = tArtikelEan[0].Id;
							if (checkHinweis)
							{
								// Called before returning, because the return skips the shared
								// CheckHinweis call at the end.
								CheckHinweis(wawi, shop, artikel, shopSettings);
							}
							
							var nameByEan = GetName(tArtikelEan[0].Id, wawi, shopSettings);
							if (nameByEan.HasContent() && !nameByEan.Equals("unknown"))
							{
								artikel.Name = nameByEan;
							}
							return;
						}
					}

					// Fallback chain for articles without a usable barcode match. Each step
					// accepts only exactly one hit, so an ambiguous result moves on to the next
					// step instead of guessing.
					List<TArtikel> tArtikelFallbackArtNr = null;
					try
					{
						tArtikelFallbackArtNr = wawi.Select<TArtikel>().Where(Columns.ArtNr, artikel.ArtikelNummer).Execute();
					}
					catch { }
					// Zero rows, several rows or a failed query all fall through to the ShopId
					// lookup.
					if ((tArtikelFallbackArtNr != null) && (tArtikelFallbackArtNr.Count == 1))
					{
						Log.ReleaseVerbose("found article by artnr");

						artikel.WawiId = tArtikelFallbackArtNr[0].Id;
						// An EAN already on the article is kept; only a missing one is taken from
						// the row.
						if (!artikel.Ean.HasContent(true))
						{
							ExceptionUtils.DoCatched(() => artikel.Ean = tArtikelFallbackArtNr[0].Barcode);
						}

						var nameByArtNr = GetName(tArtikelFallbackArtNr[0].Id, wawi, shopSettings);
						if (nameByArtNr.HasContent() && !nameByArtNr.Equals("unknown"))
						{
							artikel.Name = nameByArtNr;
						}
					}
					else
					{
						// Reset before the second query: if that query throws, the check below
						// must see null and not the earlier list of zero or several rows.
						tArtikelFallbackArtNr = null;
						try
						{
							// Tries the marketplace's ShopId as if it were the article number.
							tArtikelFallbackArtNr = wawi.Select<TArtikel>().Where(Columns.ArtNr, artikel.ShopId).Execute();
						}
						catch { }
						if ((tArtikelFallbackArtNr != null) && (tArtikelFallbackArtNr.Count == 1))
						{
							Log.ReleaseVerbose("found article by artnr from shopId");

							artikel.WawiId = tArtikelFallbackArtNr[0].Id;
							if (!artikel.Ean.HasContent(true))
							{
								ExceptionUtils.DoCatched(() => artikel.Ean = tArtikelFallbackArtNr[0].Barcode);
							}

							var nameByShopId = GetName(tArtikelFallbackArtNr[0].Id, wawi, shopSettings);
							if (nameByShopId.HasContent() && !nameByShopId.Equals("unknown"))
							{
								artikel.Name = nameByShopId;
							}
						}
						else
						{
							List<TArtikelBeschreibung> tArtikelFallback = null;
							try
							{
								// Exact match against the description table's name column.
								tArtikelFallback = wawi.Select<TArtikelBeschreibung>().Where(TArtikelBeschreibung.Columns.Name, artikel.Name).Execute();
							}
							catch { }
							if (tArtikelFallback != null && tArtikelFallback.Count == 1)
							{
								Log.ReleaseVerbose("found article by name");

								// The description row's Artikel column holds the article id. The
								// name is left unchanged, since it already matched exactly.
								artikel.WawiId = tArtikelFallback[0].Artikel;
								if (!artikel.Ean.HasContent(true))
								{
									try
									{
										// The description row gives only the id, so the article
										// row is loaded separately to read its Barcode. Errors
										// there are ignored and leave Ean empty.
										TArtikel tArtikelFallbackEan = wawi.Select<TArtikel>().Where(Columns.ID, artikel.WawiId).ExecuteFirst();
										if (tArtikelFallbackEan != null)
										{
											ExceptionUtils.DoCatched(
												() => artikel.Ean = tArtikelFallbackEan.Barcode
											);
										}
									}
									catch {}
								}
							}
							else if (artikel.Name.EndsWith("..."))
							{
								// Handles names cut short with "...". The prefix before the dots
								// is matched against description names.
								List<TArtikelBeschreibung> tArtikelFallbackLike = null;
								try
								{
									// Every "..." in the name is removed, not only a trailing one,
									// and single quotes are doubled for the SQL literal. Example:
									// "Tom's Mug..." becomes LIKE 'Tom''s Mug%'.
									tArtikelFallbackLike = wawi.Select<TArtikelBeschreibung>().WhereRaw(
										TArtikelBeschreibung.Columns.Name,
										string.Format("LIKE '{0}%'", artikel.Name.Replace("...", string.Empty).Replace("'", "''"))
									).Execute();
								}
								catch { }
								// The prefix must match exactly one description; several matches
								// leave the article unmapped.
								if (tArtikelFallbackLike != null && tArtikelFallbackLike.Count == 1)
								{
									Log.ReleaseVerbose("found article by name with ...");

									artikel.WawiId = tArtikelFallbackLike[0].Artikel;
									if (!artikel.Ean.HasContent(true))
									{
										try
										{
											TArtikel tArtikelFallbackEan = wawi.Select<TArtikel>().Where(Columns.ID, artikel.WawiId).ExecuteFirst();
											if (tArtikelFallbackEan != null)
											{
												ExceptionUtils.DoCatched(
													() => artikel.Ean = tArtikelFallbackEan.Barcode
												);
											}
										}
										catch {}
									}
									
									// Replaces the shortened name with the full name from the
									// database.
									var nameByNameLike = GetName(tArtikelFallbackLike[0].Artikel, wawi, shopSettings);
									if (nameByNameLike.HasContent() && !nameByNameLike.Equals("unknown"))
									{
										artikel.Name = nameByNameLike;
									}
								}
							}
						}
					}
				}
				else
				{
					// Already mapped: only the name is refreshed, and both the old and the new
					// name are logged for comparison.
					var nameFromWawi = GetName(artikel.WawiId, wawi, shopSettings);
					Log.ReleaseVerbose("artikelname from marketplace : {0}", artikel.Name);
					Log.ReleaseVerbose("found artikelname from wawidb: {0}", nameFromWawi);
					if (nameFromWawi.HasContent() && !nameFromWawi.Equals("unknown"))
					{
						artikel.Name = nameFromWawi;
					}
				}

				// Shared tail for the fallback searches and the already-mapped case. The variant
				// and barcode branches return before reaching it and call CheckHinweis themselves.
				if (checkHinweis)
				{
					CheckHinweis(wawi, shop, artikel, shopSettings);
				}
			}
			catch (Exception e)
			{
				Log.Warning(e);
			}
		}
		
		/// <summary>
		/// Returns the description name for a database article id, or the sentinel "unknown" when
		/// the description cannot be loaded. Callers test for this sentinel and for empty names
		/// before overwriting an article's name.
		/// </summary>
		static string GetName(long wawiId, DatabaseConnector wawi, ShopSettings shopSettings)
		{
			TArtikelBeschreibung beschreibung = null;
			try
			{
				// Builds a throwaway Artikel carrying only the id, because GetComplete takes an
				// article. The ArticleDetailsFromShop setting is passed on as an int.
				beschreibung = TArtikelBeschreibung.GetComplete(wawi, new Artikel { WawiId = wawiId }, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));
			}
			catch { }
			if (beschreibung == null) { return "unknown"; }
			// The name can itself be null or empty; callers filter that with HasContent.
			return beschreibung.Name;
		}


		/// <summary>
		/// Returns the tax for an article delivered to the given country. The zone comes from the
		/// country, and the rate is the one stored for that zone and a tax class. Any case without
		/// a matching rate ends in GetDefaultSteuer.
		/// </summary>
		public static Steuer GetSteuer(DatabaseConnector wawi, UShop shop, Land lieferland, Artikel artikel)
		{
			if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
			{
				return TArtikel2.GetSteuer(wawi, shop, lieferland, artikel);
			}

			// A zone id of zero or less means no zone was found, so the method skips straight to
			// the default tax.
			long steuerzoneId = TSteuerzoneLand.GetSteuerzone(wawi, shop, lieferland);
			if (steuerzoneId > 0)
			{
				// Loads the article row only to learn its tax class.
				TArtikel jArtikel = wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, artikel.WawiId).ExecuteFirst();
				if (jArtikel != null)
				{
					// The rate must match both the zone and the article's class. If it does not
					// exist, the method goes to the default tax; it does not retry with the
					// standard class.
					TSteuersatz jSteuersatz = wawi.Select<TSteuersatz>().Where(TSteuersatz.Columns.Steuerzone, steuerzoneId).Where(TSteuersatz.Columns.Steuerklasse, jArtikel.Steuerklasse).ExecuteFirst();
					if (jSteuersatz != null)
					{
						return Steuer.GetSteuer(jSteuersatz.Steuersatz);
					}
				}
				else
				{
					// Used when no article row exists for the id, for example a WawiId of zero.
					// The class flagged as standard is used instead.
					TSteuerklasse jSteuerklasseStandard = wawi.Select<TSteuerklasse>().Where(TSteuerklasse.Columns.Standard, true).ExecuteFirst();
					TSteuersatz jSteuersatz = null;
					if (jSteuerklasseStandard != null)
					{
						jSteuersatz = wawi.Select<TSteuersatz>().Where(TSteuersatz.Columns.Steuerzone, steuerzoneId).Where(TSteuersatz.Columns.Steuerklasse, jSteuerklasseStandard.Id).ExecuteFirst();
					}
					else
					{
						 // With no class flagged as standard, class id 1 is queried directly.
						 jSteuersatz = wawi.Select<TSteuersatz>().Where(TSteuersatz.Columns.Steuerzone, steuerzoneId).Where(TSteuersatz.Columns.Steuerklasse, 1).ExecuteFirst();
					}
					if (jSteuersatz != null)
					{
						return Steuer.GetSteuer(jSteuersatz.Steuersatz);
					}
				}
			}
		
			// fallback
			return GetDefaultSteuer(wawi, shop, artikel);
		}
		#endregion
		
		/// <summary>
		/// Hands the Columns enum type to the base table, which the base uses together with
		/// RegisterColumns to lay out the row.
		/// </summary>
		public TArtikel() : base(typeof(Columns)) {}

		public override string ToString()
		{
			// Produces text with an empty first part, for example " (ID:5, ArtNr:A-1)" with a
			// leading space.
			return string.Format("{0} (ID:{1}, ArtNr:{2})", string.Empty, Id, ArtNr);
		}

		#region Table
		/// <summary>
		/// The database table that RegisterColumns and the accessors below refer to.
		/// </summary>
		public override string TableName { get { return "tArtikel"; } }
		#endregion

		#region RegisterColumns
		/// <summary>
		/// Binds each Columns value to its database column name. The property accessors index the
		/// row by the same values, so a new column needs a Columns value, a line here and a
		/// property, all using the same enum member.
		/// </summary>
		protected override void RegisterColumns()
		{
			RegisterColumn((int) Columns.ID,                                   "kArtikel");
			RegisterColumn((int) Columns.ArtNr,                                "cArtNr");
			RegisterColumn((int) Columns.VKNetto,                              "fVKNetto");
			RegisterColumn((int) Columns.UVP,                                  "fUVP");
			RegisterColumn((int) Columns.Anmerkung,                            "cAnmerkung");
			RegisterColumn((int) Columns.Preisliste,                           "cPreisliste");
			RegisterColumn((int) Columns.Aktiv,                                "cAktiv");
			RegisterColumn((int) Columns.Lagerbestand,                         "nLagerbestand");
			RegisterColumn((int) Columns.Mindestbestellmaenge,                 "nMindestbestellmaenge");
			RegisterColumn((int) Columns.Barcode,                              "cBarcode");
			RegisterColumn((int) Columns.Erloeskonto,                          "cErloeskonto");
			RegisterColumn((int) Columns.TopArtikel,                           "cTopArtikel");
			RegisterColumn((int) Columns.Inet,                                 "cInet");
			RegisterColumn((int) Columns.DelInet,                              "cDelInet");
			RegisterColumn((int) Columns.Gewicht,                              "fGewicht");
			RegisterColumn((int) Columns.Neu,                                  "cNeu");
			RegisterColumn((int) Columns.LagerArtikel,                         "cLagerArtikel");
			RegisterColumn((int) Columns.Teilbar,                              "cTeilbar");
			RegisterColumn((int) Columns.LagerAktiv,                           "cLagerAktiv");
			RegisterColumn((int) Columns.LagerKleinerNull,                     "cLagerKleinerNull");
			RegisterColumn((int) Columns.Midestbestand,                        "nMidestbestand");
			RegisterColumn((int) Columns.EKNetto,                              "fEKNetto");
			RegisterColumn((int) Columns.EbayPreis,                            "fEbayPreis");
			RegisterColumn((int) Columns.LagerVariation,                       "cLagerVariation");
			RegisterColumn((int) Columns.Delete,                               "nDelete");
			RegisterColumn((int) Columns.Mod,                                  "dMod");
			RegisterColumn((int) Columns.Packeinheit,                          "fPackeinheit");
			RegisterColumn((int) Columns.VPE,                                  "nVPE");
			RegisterColumn((int) Columns.VPEWert,                              "fVPEWert");
			RegisterColumn((int) Columns.Suchbegriffe,                         "cSuchbegriffe");
			RegisterColumn((int) Columns.Taric,                                "cTaric");
			RegisterColumn((int) Columns.Herkunftsland,                        "cHerkunftsland");
			RegisterColumn((int) Columns.Steuerklasse,                         "kSteuerklasse");
			RegisterColumn((int) Columns.Erstelldatum,                         "dErstelldatum");
			RegisterColumn((int) Columns.Erscheinungsdatum,                    "dErscheinungsdatum");
			RegisterColumn((int) Columns.Sort,                                 "nSort");
			RegisterColumn((int) Columns.Versandklasse,                        "kVersandklasse");
			RegisterColumn((int) Columns.ArtGewicht,                           "fArtGewicht");
			RegisterColumn((int) Columns.HAN,                                  "cHAN");
			RegisterColumn((int) Columns.Serie,                                "cSerie");
			RegisterColumn((int) Columns.ISBN,                                 "cISBN");
			RegisterColumn((int) Columns.UNNummer,                             "cUNNummer");
			RegisterColumn((int) Columns.Gefahrnr,                             "cGefahrnr");
			RegisterColumn((int) Columns.ASIN,                                 "cASIN");
			RegisterColumn((int) Columns.EigenschaftKombi,                     "kEigenschaftKombi");
			RegisterColumn((int) Columns.VaterArtikel,                         "kVaterArtikel");
			RegisterColumn((int) Columns.IstVater,                             "nIstVater");
			RegisterColumn((int) Columns.IstMindestbestand,                    "nIstMindestbestand");
			RegisterColumn((int) Columns.Abnahmeintervall,                     "fAbnahmeintervall");
			RegisterColumn((int) Columns.Stueckliste,                          "kStueckliste");
			RegisterColumn((int) Columns.UPC,                                  "cUPC");
			RegisterColumn((int) Columns.Warengruppe,                          "kWarengruppe");
			RegisterColumn((int) Columns.EPID,                                 "cEPID");
			RegisterColumn((int) Columns.MHD,                                  "nMHD");
			RegisterColumn((int) Columns.Charge,                               "nCharge");
			RegisterColumn((int) Columns.NichtBestellbar,                      "nNichtBestellbar");
			RegisterColumn((int) Columns.AmazonVK,                             "fAmazonVK");
			RegisterColumn((int) Columns.PufferTyp,                            "nPufferTyp");
			RegisterColumn((int) Columns.Puffer,                               "nPuffer");
			RegisterColumn((int) Columns.ProzentualePreisStaffelAktiv,         "nProzentualePreisStaffelAktiv");
			RegisterColumn((int) Columns.SeriennummernVerfolgung,              "nSeriennummernVerfolgung");
			RegisterColumn((int) Columns.Hersteller,                           "kHersteller");
			RegisterColumn((int) Columns.LieferStatus,                         "kLieferStatus");
			RegisterColumn((int) Columns.MassEinheit,                          "kMassEinheit");
			RegisterColumn((int) Columns.MassMenge,                            "fMassMenge");
			RegisterColumn((int) Columns.GrundPreisEinheit,                    "kGrundPreisEinheit");
			RegisterColumn((int) Columns.GrundpreisMenge,                      "fGrundpreisMenge");
			RegisterColumn((int) Columns.Breite,                               "fBreite");
			RegisterColumn((int) Columns.Hoehe,                                "fHoehe");
			RegisterColumn((int) Columns.Laenge,                               "fLaenge");
			RegisterColumn((int) Columns.VPEEinheit,                           "kVPEEinheit");
			RegisterColumn((int) Columns.LiefertageWennAusverkauft,            "nLiefertageWennAusverkauft");
			RegisterColumn((int) Columns.VerkaufsEinheit,                      "kVerkaufsEinheit");
			RegisterColumn((int) Columns.Bearbeitungszeit,                     "nBearbeitungszeit");
			RegisterColumn((int) Columns.ZulaufVerfuegbarAm,                   "dZulaufVerfuegbarAm");
			RegisterColumn((int) Columns.AutomatischeLiefertageberechnung,     "nAutomatischeLiefertageberechnung");
			RegisterColumn((int) Columns.LetzterEK,                            "fLetzterEK");
			RegisterColumn((int) Columns.DLetzterEK,                           "dLetzterEK");
			RegisterColumn((int) Columns.BenutzerLetzteAenderung,              "kBenutzerLetzteAenderung");
			RegisterColumn((int) Columns.ZulaufVerfuegbarMenge,                "nZulaufVerfuegbarMenge");
			RegisterColumn((int) Columns.NeuImSortiment,                       "dNeuImSortiment");
			RegisterColumn((int) Columns.EbayAbgleich,                         "nEbayAbgleich");
			RegisterColumn((int) Columns.AmazonFNSKU,                          "cAmazonFNSKU");
			RegisterColumn((int) Columns.Zustand,                              "kZustand");
		}
		#endregion
		
		#region Columns
		public string ArtNr
		{
			// Returned as the raw stored string, which may be null for a row without an article
			// number.
			get { return (string) this[(int) Columns.ArtNr]; }
			set { this[(int) Columns.ArtNr] = value; }
		}

		public decimal VKNetto
		{
			// Numeric columns are read through GetDecimal instead of a direct cast.
			get { return GetDecimal(Columns.VKNetto); }
			set { this[(int) Columns.VKNetto] = value; }
		}

		public decimal UVP
		{
			get { return GetDecimal(Columns.UVP); }
			set { this[(int) Columns.UVP] = value; }
		}

		public string Anmerkung
		{
			get { return (string) this[(int) Columns.Anmerkung]; }
			set { this[(int) Columns.Anmerkung] = value; }
		}

		public string Preisliste
		{
			get { return (string) this[(int) Columns.Preisliste]; }
			set { this[(int) Columns.Preisliste] = value; }
		}

		public bool Aktiv
		{
			// Stored in a character column and decoded to bool when read.
			get { return DecodeStringBool(Columns.Aktiv); }
			set { this[(int) Columns.Aktiv] = value; }
		}

		public decimal Lagerbestand
		{
			get { return GetDecimal(Columns.Lagerbestand); }
			set { this[(int) Columns.Lagerbestand] = value; }
		}

		public decimal Mindestbestellmaenge
		{
			get { return GetDecimal(Columns.Mindestbestellmaenge); }
			set { this[(int) Columns.Mindestbestellmaenge] = value; }
		}

		public string Barcode
		{
			// Returns null instead of a stored value that fails CheckEan. LoadMapping copies this
			// into artikel.Ean, so only values that pass the check or null reach the article.
			get
			{
				string tempEan = (string) this[(int) Columns.Barcode];
				if (!CheckEan(tempEan)) { return null; }
				return tempEan;
			}
			// Values that fail CheckEan are stored as null.
			set { this[(int) Columns.Barcode] = (CheckEan(value) ? value : null); }
		}

		public string Erloeskonto
		{
			get { return (string) this[(int) Columns.Erloeskonto]; }
			set { this[(int) Columns.Erloeskonto] = value; }
		}

		public bool TopArtikel
		{
			get { return DecodeStringBool(Columns.TopArtikel); }
			// Unlike Aktiv, the setter encodes the bool back into the string form.
			set { EncodeStringBool(Columns.TopArtikel, value); }
		}

		public string Inet
		{
			get { return (string) this[(int) Columns.Inet]; }
			set { this[(int) Columns.Inet] = value; }
		}

		public string DelInet
		{
			get { return (string) this[(int) Columns.DelInet]; }
			set { this[(int) Columns.DelInet] = value; }
		}

		public decimal Gewicht
		{
			get { return GetDecimal(Columns.Gewicht); }
			set { this[(int) Columns.Gewicht] = value; }
		}

		public string Neu
		{
			get { return (string) this[(int) Columns.Neu]; }
			set { this[(int) Columns.Neu] = value; }
		}

		public string LagerArtikel
		{
			get { return (string) this[(int) Columns.LagerArtikel]; }
			set { this[(int) Columns.LagerArtikel] = value; }
		}

		public string Teilbar
		{
			get { return (string) this[(int) Columns.Teilbar]; }
			set { this[(int) Columns.Teilbar] = value; }
		}

		public bool LagerAktiv
		{
			get { return DecodeStringBool(Columns.LagerAktiv); }
			set { EncodeStringBool(Columns.LagerAktiv, value); }
		}

		public bool LagerKleinerNull
		{
			get { return DecodeStringBool(Columns.LagerKleinerNull); }
			set { EncodeStringBool(Columns.LagerKleinerNull, value); }
		}

		public decimal Midestbestand
		{
			get { return GetDecimal(Columns.Midestbestand); }
			set { this[(int) Columns.Midestbestand] = value; }
		}

		public decimal EKNetto
		{
			get { return GetDecimal(Columns.EKNetto); }
			set { this[(int) Columns.EKNetto] = value; }
		}

		public decimal EbayPreis
		{
			get { return GetDecimal(Columns.EbayPreis); }
			set { this[(int) Columns.EbayPreis] = value; }
		}

		public bool LagerVariation
		{
			get { return DecodeStringBool(Columns.LagerVariation); }
			set { EncodeStringBool(Columns.LagerVariation, value); }
		}

		public byte Delete
		{
			// Flag column read as a byte through GetByte.
			get { return GetByte(Columns.Delete); }
			set { this[(int) Columns.Delete] = value; }
		}

		public DateTime? Mod
		{
			// Date columns are cast to a nullable DateTime, so an unset date stays null.
			get { return (DateTime?) this[(int) Columns.Mod]; }
			set { this[(int) Columns.Mod] = value; }
		}

		public decimal Packeinheit
		{
			get { return GetDecimal(Columns.Packeinheit); }
			set { this[(int) Columns.Packeinheit] = value; }
		}

		public bool VPE
		{
			// Stored in a numeric column, so it uses the int encoding for bools instead of the
			// string one used by the c-prefixed flags.
			get { return DecodeIntBool(Columns.VPE); }
			set { EncodeIntBool(Columns.VPE, value); }
		}

		public decimal VPEWert
		{
			get { return GetDecimal(Columns.VPEWert); }
			set { this[(int) Columns.VPEWert] = value; }
		}

		public string Suchbegriffe
		{
			get { return (string) this[(int) Columns.Suchbegriffe]; }
			set { this[(int) Columns.Suchbegriffe] = value; }
		}

		public string Taric
		{
			get { return (string) this[(int) Columns.Taric]; }
			set { this[(int) Columns.Taric] = value; }
		}

		public string Herkunftsland
		{
			get { return (string) this[(int) Columns.Herkunftsland]; }
			set { this[(int) Columns.Herkunftsland] = value; }
		}

		public int Steuerklasse
		{
			// Tax class id that GetSteuer uses to choose the rate within a tax zone.
			get { return GetInt32(Columns.Steuerklasse); }
			set { this[(int) Columns.Steuerklasse] = value; }
		}

		public DateTime? Erstelldatum
		{
			get { return (DateTime?) this[(int) Columns.Erstelldatum]; }
			set { this[(int) Columns.Erstelldatum] = value; }
		}

		public DateTime? Erscheinungsdatum
		{
			get { return (DateTime?) this[(int) Columns.Erscheinungsdatum]; }
			set { this[(int) Columns.Erscheinungsdatum] = value; }
		}

		public int Sort
		{
			get { return GetInt32(Columns.Sort); }
			set { this[(int) Columns.Sort] = value; }
		}

		public byte Versandklasse
		{
			get { return GetByte(Columns.Versandklasse); }
			set { this[(int) Columns.Versandklasse] = value; }
		}

		public decimal ArtGewicht
		{
			get { return GetDecimal(Columns.ArtGewicht); }
			set { this[(int) Columns.ArtGewicht] = value; }
		}

		public string HAN
		{
			get { return (string) this[(int) Columns.HAN]; }
			set { this[(int) Columns.HAN] = value; }
		}

		public string Serie
		{
			get { return (string) this[(int) Columns.Serie]; }
			set { this[(int) Columns.Serie] = value; }
		}

		public string ISBN
		{
			get { return (string) this[(int) Columns.ISBN]; }
			set { this[(int) Columns.ISBN] = value; }
		}

		public string UNNummer
		{
			get { return (string) this[(int) Columns.UNNummer]; }
			set { this[(int) Columns.UNNummer] = value; }
		}

		public string Gefahrnr
		{
			get { return (string) this[(int) Columns.Gefahrnr]; }
			set { this[(int) Columns.Gefahrnr] = value; }
		}

		public string ASIN
		{
			get { return (string) this[(int) Columns.ASIN]; }
			set { this[(int) Columns.ASIN] = value; }
		}

		public int EigenschaftKombi
		{
			get { return GetInt32(Columns.EigenschaftKombi); }
			set { this[(int) Columns.EigenschaftKombi] = value; }
		}

		public int VaterArtikel
		{
			get { return GetInt32(Columns.VaterArtikel); }
			set { this[(int) Columns.VaterArtikel] = value; }
		}

		public byte IstVater
		{
			get { return GetByte(Columns.IstVater); }
			set { this[(int) Columns.IstVater] = value; }
		}

		public byte IstMindestbestand
		{
			get { return GetByte(Columns.IstMindestbestand); }
			set { this[(int) Columns.IstMindestbestand] = value; }
		}

		public decimal Abnahmeintervall
		{
			get { return GetDecimal(Columns.Abnahmeintervall); }
			set { this[(int) Columns.Abnahmeintervall] = value; }
		}

		public int Stueckliste
		{
			get { return GetInt32(Columns.Stueckliste); }
			set { this[(int) Columns.Stueckliste] = value; }
		}

		public string UPC
		{
			get
			{
				// When the stored UPC fails CheckEan, the validated Barcode is returned instead.
				// That can also be null.
				string tempUPC = (string) this[(int) Columns.UPC];
				if (!CheckEan(tempUPC)) { return Barcode; }
				return tempUPC;
			}
			// The setter stores the value as given, without a CheckEan test.
			set { this[(int) Columns.UPC] = value; }
		}

		public int Warengruppe
		{
			get { return GetInt32(Columns.Warengruppe); }
			set { this[(int) Columns.Warengruppe] = value; }
		}

		public string EPID
		{
			get { return (string) this[(int) Columns.EPID]; }
			set { this[(int) Columns.EPID] = value; }
		}

		public byte MHD
		{
			get { return GetByte(Columns.MHD); }
			set { this[(int) Columns.MHD] = value; }
		}

		public byte Charge
		{
			get { return GetByte(Columns.Charge); }
			set { this[(int) Columns.Charge] = value; }
		}

		public byte NichtBestellbar
		{
			get { return GetByte(Columns.NichtBestellbar); }
			set { this[(int) Columns.NichtBestellbar] = value; }
		}

		public decimal AmazonVK
		{
			get { return GetDecimal(Columns.AmazonVK); }
			set { this[(int) Columns.AmazonVK] = value; }
		}

		public byte PufferTyp
		{
			get { return GetByte(Columns.PufferTyp); }
			set { this[(int) Columns.PufferTyp] = value; }
		}

		public int Puffer
		{
			get { return GetInt32(Columns.Puffer); }
			set { this[(int) Columns.Puffer] = value; }
		}

		public byte ProzentualePreisStaffelAktiv
		{
			get { return GetByte(Columns.ProzentualePreisStaffelAktiv); }
			set { this[(int) Columns.ProzentualePreisStaffelAktiv] = value; }
		}

		public byte SeriennummernVerfolgung
		{
			get { return GetByte(Columns.SeriennummernVerfolgung); }
			set { this[(int) Columns.SeriennummernVerfolgung] = value; }
		}

		public int Hersteller
		{
			get { return GetInt32(Columns.Hersteller); }
			set { this[(int) Columns.Hersteller] = value; }
		}

		public int LieferStatus
		{
			get { return GetInt32(Columns.LieferStatus); }
			set { this[(int) Columns.LieferStatus] = value; }
		}

		public int MassEinheit
		{
			get { return GetInt32(Columns.MassEinheit); }
			set { this[(int) Columns.MassEinheit] = value; }
		}

		public decimal MassMenge
		{
			get { return GetDecimal(Columns.MassMenge); }
			set { this[(int) Columns.MassMenge] = value; }
		}

		public int GrundPreisEinheit
		{
			get { return GetInt32(Columns.GrundPreisEinheit); }
			set { this[(int) Columns.GrundPreisEinheit] = value; }
		}

		public decimal GrundpreisMenge
		{
			get { return GetDecimal(Columns.GrundpreisMenge); }
			set { this[(int) Columns.GrundpreisMenge] = value; }
		}

		public decimal Breite
		{
			get { return GetDecimal(Columns.Breite); }
			set { this[(int) Columns.Breite] = value; }
		}

		public decimal Hoehe
		{
			get { return GetDecimal(Columns.Hoehe); }
			set { this[(int) Columns.Hoehe] = value; }
		}

		public decimal Laenge
		{
			get { return GetDecimal(Columns.Laenge); }
			set { this[(int) Columns.Laenge] = value; }
		}

		public int VPEEinheit
		{
			get { return GetInt32(Columns.VPEEinheit); }
			set { this[(int) Columns.VPEEinheit] = value; }
		}

		public int LiefertageWennAusverkauft
		{
			get { return GetInt32(Columns.LiefertageWennAusverkauft); }
			set { this[(int) Columns.LiefertageWennAusverkauft] = value; }
		}

		public int VerkaufsEinheit
		{
			get { return GetInt32(Columns.VerkaufsEinheit); }
			set { this[(int) Columns.VerkaufsEinheit] = value; }
		}

		public int Bearbeitungszeit
		{
			get { return GetInt32(Columns.Bearbeitungszeit); }
			set { this[(int) Columns.Bearbeitungszeit] = value; }
		}

		public DateTime? ZulaufVerfuegbarAm
		{
			get { return (DateTime?) this[(int) Columns.ZulaufVerfuegbarAm]; }
			set { this[(int) Columns.ZulaufVerfuegbarAm] = value; }
		}

		public byte AutomatischeLiefertageberechnung
		{
			get { return GetByte(Columns.AutomatischeLiefertageberechnung); }
			set { this[(int) Columns.AutomatischeLiefertageberechnung] = value; }
		}

		public decimal LetzterEK
		{
			get { return GetDecimal(Columns.LetzterEK); }
			set { this[(int) Columns.LetzterEK] = value; }
		}

		public DateTime? DLetzterEK
		{
			get { return (DateTime?) this[(int) Columns.DLetzterEK]; }
			set { this[(int) Columns.DLetzterEK] = value; }
		}

		public int BenutzerLetzteAenderung
		{
			get { return GetInt32(Columns.BenutzerLetzteAenderung); }
			set { this[(int) Columns.BenutzerLetzteAenderung] = value; }
		}

		public decimal ZulaufVerfuegbarMenge
		{
			// Read as a decimal, although its column name starts with "n".
			get { return GetDecimal(Columns.ZulaufVerfuegbarMenge); }
			set { this[(int) Columns.ZulaufVerfuegbarMenge] = value; }
		}

		public DateTime? NeuImSortiment
		{
			get { return (DateTime?) this[(int) Columns.NeuImSortiment]; }
			set { this[(int) Columns.NeuImSortiment] = value; }
		}

		public byte EbayAbgleich
		{
			get { return GetByte(Columns.EbayAbgleich); }
			set { this[(int) Columns.EbayAbgleich] = value; }
		}

		public string AmazonFNSKU
		{
			get { return (string) this[(int) Columns.AmazonFNSKU]; }
			set { this[(int) Columns.AmazonFNSKU] = value; }
		}

		public int Zustand
		{
			get { return GetInt32(Columns.Zustand); }
			set { this[(int) Columns.Zustand] = value; }
		}
		#endregion
	}
}
