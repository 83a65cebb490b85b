/*
 * Maps the tVersand shipment table and turns its rows into VersandInfo objects. Save writes
 * tracking number, weight and ship date back onto an existing row.
 * GetNonTrackingIdBestellVersandInfos loads every shipment whose IdentCode is null or empty and
 * groups them per delivery note and per order. The two dictionaries it passes to its private
 * helpers last for that one call. It drops shipments that UVersand.Contains reports. ToVersandInfo
 * with a connector resolves carrier name and tracking URL through a chain of fallbacks, and
 * CreateUrl fills in the URL placeholders.
 */
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Utils;
using Draderel.Wawi.JTL.NewTable;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BestellVersandInfo = Draderel.Interface.BestellVersandInfo;
using VersandInfo = Draderel.Interface.VersandInfo;
using LieferscheinVersandInfo = Draderel.Interface.LieferscheinVersandInfo;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TVersand : WawiTable
	{
		/// <summary>
		/// Order matters: each member's integer value is the slot index used by the property
		/// accessors and by RegisterColumns.
		/// </summary>
		public enum Columns
		{
			ID,
			Lieferschein,
			Benutzer,
			Logistik,
			IdentCode,
			Erstellt,
			Hinweis,
			Gewicht,
			VersandArt,
			Logistiker,
			FulfillmentCenter,
			Ankunftszeit,
			VerpackZeitSek,
			Versendet,
		}

		public TVersand()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tVersand"; } }

		/// <summary>
		/// Integer and decimal columns go through the base class getters, while string and
		/// DateTime? columns are cast straight from the indexer.
		/// </summary>
		public int Lieferschein { get { return GetInt32((int)Columns.Lieferschein); } set { this[(int)Columns.Lieferschein] = value; } }
		public int Benutzer { get { return GetInt32((int)Columns.Benutzer); } set { this[(int)Columns.Benutzer] = value; } }
		public int Logistik { get { return GetInt32((int)Columns.Logistik); } set { this[(int)Columns.Logistik] = value; } }
		/// <summary>
		/// Line breaks are stripped on read so a tracking number pasted with a trailing newline
		/// still fits into a URL; a null column value is returned as null.
		/// </summary>
		public string IdentCode { get { return ((string)this[(int)Columns.IdentCode])?.Replace("\r", string.Empty).Replace("\n", string.Empty); } set { this[(int)Columns.IdentCode] = value; } }
		public DateTime? Erstellt { get { return (DateTime?)this[(int)Columns.Erstellt]; } set { this[(int)Columns.Erstellt] = value; } }
		public string Hinweis { get { return (string)this[(int)Columns.Hinweis]; } set { this[(int)Columns.Hinweis] = value; } }
		public decimal Gewicht { get { return GetDecimal((int)Columns.Gewicht); } set { this[(int)Columns.Gewicht] = value; } }
		public int VersandArt { get { return GetInt32((int)Columns.VersandArt); } set { this[(int)Columns.VersandArt] = value; } }
		public string Logistiker { get { return (string)this[(int)Columns.Logistiker]; } set { this[(int)Columns.Logistiker] = value; } }
		public string FulfillmentCenter { get { return (string)this[(int)Columns.FulfillmentCenter]; } set { this[(int)Columns.FulfillmentCenter] = value; } }
		public DateTime? Ankunftszeit { get { return (DateTime?)this[(int)Columns.Ankunftszeit]; } set { this[(int)Columns.Ankunftszeit] = value; } }
		public int VerpackZeitSek { get { return GetInt32((int)Columns.VerpackZeitSek); } set { this[(int)Columns.VerpackZeitSek] = value; } }
		public DateTime? Versendet { get { return (DateTime?)this[(int)Columns.Versendet]; } set { this[(int)Columns.Versendet] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kVersand");
			RegisterColumn((int)Columns.Lieferschein, "kLieferschein");
			RegisterColumn((int)Columns.Benutzer, "kBenutzer");
			RegisterColumn((int)Columns.Logistik, "kLogistik");
			RegisterColumn((int)Columns.IdentCode, "cIdentCode");
			RegisterColumn((int)Columns.Erstellt, "dErstellt");
			RegisterColumn((int)Columns.Hinweis, "cHinweis");
			RegisterColumn((int)Columns.Gewicht, "fGewicht");
			RegisterColumn((int)Columns.VersandArt, "kVersandArt");
			RegisterColumn((int)Columns.Logistiker, "cLogistiker");
			RegisterColumn((int)Columns.FulfillmentCenter, "cFulfillmentCenter");
			RegisterColumn((int)Columns.Ankunftszeit, "dAnkunftszeit");
			RegisterColumn((int)Columns.VerpackZeitSek, "nVerpackZeitSek");
			RegisterColumn((int)Columns.Versendet, "dVersendet");
		}

		/// <summary>
		/// Only updates: when no row has info.WawiId as ID, nothing is written and no error is
		/// raised. On a hit, IdentCode, Gewicht and Versendet are overwritten with the info's
		/// values, even empty ones.
		/// </summary>
		public static void Save(DatabaseConnector wawi, VersandInfo info)
		{
			var tVersand = wawi.Select<TVersand>().Where(Columns.ID, info.WawiId).ExecuteFirst();

			if (tVersand != null)
			{
				tVersand.IdentCode = info.TrackingNummer;
				tVersand.Gewicht = info.Gewicht;
				tVersand.Versendet = info.Versanddatum;

				wawi.Save(tVersand);
			}
		}

		/// <summary>
		/// An order enters the result as soon as GetBestellVersandInfo loads it. It can therefore
		/// appear with an empty LieferscheinVersandInfos list when all its shipments are skipped
		/// further down.
		/// </summary>
		public static List<BestellVersandInfo> GetNonTrackingIdBestellVersandInfos(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop)
		{
			// The "AND (" opener and the ")" tail of the OR clause wrap both tests in one
			// parenthesised group, so other conditions added to the query do not bind to just one
			// of them.
			var tVersands = wawi.Select<TVersand>().Where("AND (", Columns.IdentCode, "IS NULL", string.Empty)
												 .Where("OR", Columns.IdentCode, "=", string.Empty, ")")
												 .Execute();
			// Both caches are keyed by id and hold one info object per delivery note and per
			// order, so shipments of the same note or order are merged into shared objects.
			var lieferscheinVersandInfos = new Dictionary<long, LieferscheinVersandInfo>();
			var bestellVersandInfos = new Dictionary<long, BestellVersandInfo>();

			foreach (var tVersand in tVersands)
			{
				var lieferscheinVersandInfo = GetLieferscheinVersandInfo(wawi, unicorn, shop, tVersand, lieferscheinVersandInfos);

				// Shipments whose delivery note row is missing are skipped; the same happens below
				// when the note's order row is missing.
				if (lieferscheinVersandInfo == null)
				{
					continue;
				}

				var bestellVersandInfo = GetBestellVersandInfo(wawi, bestellVersandInfos, tVersand);

				if (bestellVersandInfo == null)
				{
					continue;
				}

				// Fallback postcode for tracking URLs when there is no order, no address holder or
				// no Adresse; a null PLZ from a present Adresse is passed on as null.
				var plz = "99999";

				Anschrift anschrift;
				Adresse adresse;

				var bestellung = bestellVersandInfo.Bestellung;
				long bestellId = 0;

				if (bestellung != null)
				{
					// The delivery address wins; the customer's Anschrift is the fallback when
					// none is set.
					anschrift = bestellung.Lieferanschrift ?? bestellung.Kunde;

					if (anschrift != null)
					{
						adresse = anschrift.Adresse;
						if (adresse != null)
						{
							plz = adresse.PLZ;
						}
					}

					// bestellId stays 0 without an order, and ToVersandInfo then looks up order 0
					// if it has to derive VersandArt.
					bestellId = bestellung.WawiId;
				}

				var versandInfo = tVersand.ToVersandInfo(wawi, plz, bestellId, shop);

				// Shipments for which UVersand.Contains returns true are dropped before being
				// attached to any delivery note.
				if (UVersand.Contains(unicorn, shop, bestellung, versandInfo))
				{
					continue;
				}

				lieferscheinVersandInfo.VersandInfos.Add(versandInfo);
				// A delivery note with several shipments is listed once in its order's list.
				if (!bestellVersandInfo.LieferscheinVersandInfos.Contains(lieferscheinVersandInfo))
				{
					bestellVersandInfo.LieferscheinVersandInfos.Add(lieferscheinVersandInfo);
				}
			}

			return bestellVersandInfos.Values.ToList();
		}

		/// <summary>
		/// Returns the cached info for the shipment's delivery note. On a cache miss it loads the
		/// note, caches it and appends one minimum Artikel for each position whose order position
		/// and article rows both exist. A missing note yields null without caching that miss, so
		/// the query repeats for every shipment of that note.
		/// </summary>
		private static LieferscheinVersandInfo GetLieferscheinVersandInfo(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, TVersand tVersand, Dictionary<long, LieferscheinVersandInfo> lieferscheinVersandInfos)
		{
			var lieferscheinVersandInfo = lieferscheinVersandInfos.Get(tVersand.Lieferschein, null);

			if (lieferscheinVersandInfo != null)
			{
				return lieferscheinVersandInfo;
			}

			var tLieferschein = wawi.Select<TLieferschein>().Where(TLieferschein.Columns.ID, tVersand.Lieferschein).ExecuteFirst();

			if (tLieferschein != null)
			{
				lieferscheinVersandInfo = tLieferschein.ToLieferscheinVersandInfo();
				lieferscheinVersandInfos[lieferscheinVersandInfo.WawiId] = lieferscheinVersandInfo;
			}

			if (lieferscheinVersandInfo == null)
			{
				return null;
			}

			// Runs only when the note is loaded for the first time, so its articles are
			// appended once.
			var tLieferscheinPoss = wawi.Select<TLieferscheinPos>().Where(TLieferscheinPos.Columns.Lieferschein, tVersand.Lieferschein).Execute();

			foreach (var tLieferscheinPos in tLieferscheinPoss)
			{
				var tBestellPos = wawi.Select<TBestellpos>().Where(TBestellpos.Columns.ID, tLieferscheinPos.BestellPos).ExecuteFirst();

				if (tBestellPos == null)
				{
					continue;
				}

				var tArtikel = wawi.Select<NewTable.TArtikel>().Where(NewTable.TArtikel.Columns.ID, tBestellPos.Artikel_kArtikel).ExecuteFirst();

				if (tArtikel == null)
				{
					continue;
				}

				// Each article is built with empty language and feature lists, and the position's
				// Anzahl then overrides Menge.
				var artikel = tArtikel.CreateMinimumArtikel(wawi, unicorn, shop, new List<Sprache>(), new List<Features>(), 1);
				artikel.Menge = (long)tLieferscheinPos.Anzahl;

				lieferscheinVersandInfo.Artikel.Add(artikel);
			}

			return lieferscheinVersandInfo;
		}

		/// <summary>
		/// The cache is read and filled with the order id of the shipment's delivery note.
		/// </summary>
		private static BestellVersandInfo GetBestellVersandInfo(DatabaseConnector wawi, Dictionary<long, BestellVersandInfo> bestellVersandInfos, TVersand tVersand)
		{
			// The delivery note is queried again on every call, even when
			// GetLieferscheinVersandInfo already loaded it; only the order is cached, under the
			// note's order id.
			var tLieferschein = wawi.Select<TLieferschein>().Where(TLieferschein.Columns.ID, tVersand.Lieferschein).ExecuteFirst();
			var bestellVersandInfo = tLieferschein != null ? bestellVersandInfos.Get(tLieferschein.Bestellung, null) : null;

			if (bestellVersandInfo == null)
			{
				if (tLieferschein != null)
				{
					var tBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, tLieferschein.Bestellung).ExecuteFirst();

					if (tBestellung != null)
					{
						var bestellung = tBestellung.ToBestellung(wawi);

						bestellVersandInfo = new BestellVersandInfo(bestellung);
						bestellVersandInfos[tLieferschein.Bestellung] = bestellVersandInfo;
					}
				}
			}

			return bestellVersandInfo;
		}

		/// <summary>
		/// Copies the plain shipment fields; carrier and tracking URL stay unset.
		/// </summary>
		public VersandInfo ToVersandInfo()
		{
			return new VersandInfo
			{
				WawiId = this.Id,
				TrackingNummer = this.IdentCode,
				Gewicht = this.Gewicht,
				Versanddatum = this.Versendet,
				Hinweis = this.Hinweis,
			};
		}

		/// <summary>
		/// The carrier is taken from the tLogistik row named by Logistik, else from the Logistiker
		/// text column. While it is still empty, the shipping method's name is tried, and on newer
		/// databases its Amazon code, eBay code and URL template. Exceptions inside these lookups
		/// are logged or swallowed, and the partly filled info is returned.
		/// </summary>
		public VersandInfo ToVersandInfo(DatabaseConnector wawi, string plz, long bestellId, UShop shop)
		{
			var versandInfo = ToVersandInfo();

			try
			{
				//Logistik
				TLogistik tLogistik = null;

				// Logistik 0 or below means no carrier row; a failing query is swallowed silently
				// and treated like a missing row.
				if (this.Logistik > 0)
				{
					try
					{
						tLogistik = wawi.Select<TLogistik>().Where(TLogistik.Columns.ID, this.Logistik).ExecuteFirst();
					}
					catch
					{
					}
				}

				if (tLogistik != null)
				{
					versandInfo.Versanddienstleister = tLogistik.Name;

					// The fallback URL is set on the in-memory row only; nothing here saves it
					// back.
					if (!tLogistik.URL.HasContent())
					{
						var logistiker = LogistikerUtils.GetLogistiker(shop, tLogistik.Name);

						if (logistiker != null)
						{
							tLogistik.URL = logistiker.TrackingUrl;
						}
					}

					versandInfo.TrackingUrl = CreateUrl(tLogistik.URL, this.IdentCode, plz, this.Erstellt);
				}
				//Logistiker aus Versand
				else if (Logistiker.HasContent())
				{
					var logistiker = LogistikerUtils.GetLogistiker(shop, Logistiker);

					if (logistiker != null)
					{
						versandInfo.Versanddienstleister = logistiker.Name;
						versandInfo.TrackingUrl = CreateUrl(logistiker.TrackingUrl, this.IdentCode, plz, this.Erstellt);
					}
				}

				// VersandArt 0 is filled from the order. This assigns the property on this row, so
				// later reads in this method and by the caller see the order's value.
				if (VersandArt == 0)
				{
					try
					{
						var version = TVersion.GetVersion(wawi, shop);
						// Databases older than JtlConnector.MinVersion read the order through the
						// Table mapping, newer ones through NewTable.
						if (version < JtlConnector.MinVersion)
						{
							var tBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, bestellId).ExecuteFirst();

							if (tBestellung != null)
							{
								VersandArt = Convert.ToInt32(tBestellung.VersandArt_kVersandArt);
							}
						}
						else
						{
							var tBestellung = wawi.Select<NewTable.TBestellung>().Where(NewTable.TBestellung.Columns.ID, bestellId).ExecuteFirst();
							if (tBestellung != null)
							{
								VersandArt = Convert.ToInt32(tBestellung.VersandArt_kVersandArt);
							}
						}
					}
					catch (Exception ex)
					{
						Log.Warning(ex);
					}
				}

				// VersandArt may still be 0 here when no order was found; the name then stays
				// unknown unless a row with ID 0 exists.
				var tVersandart = wawi.Select<TVersandart>().Where(TVersandart.Columns.ID, VersandArt).ExecuteFirst();
				var tVersandartName = "unknown";

				if (tVersandart != null)
				{
					tVersandartName = tVersandart.Name;
					versandInfo.Express = tVersandart.Express;
					versandInfo.VerwiegePflicht = tVersandart.VerwiegePflicht;
					// A null flag counts as false, any positive value as true.
					versandInfo.TrackingIDPflicht = tVersandart.TrackingIDEingabePflicht.HasValue && Convert.ToInt32(tVersandart.TrackingIDEingabePflicht) > 0;

					if (!versandInfo.Versanddienstleister.HasContent())
					{
						var logistiker = LogistikerUtils.GetLogistiker(shop, tVersandart.Name);

						if (logistiker != null)
						{
							versandInfo.Versanddienstleister = logistiker.Name;
							versandInfo.TrackingUrl = CreateUrl(logistiker.TrackingUrl, this.IdentCode, plz, this.Erstellt);
						}

						var version = TVersion.GetVersion(wawi, shop);
						if (version >= JtlConnector.MinVersion)
						{
							// The NewTable mapping exposes marketplace carrier codes and a URL
							// template, each passed to GetLogistiker as a lookup key, in that
							// order.
							var tNewVersandart = wawi.Select<Draderel.Wawi.JTL.NewTable.TVersandart>().Where(Draderel.Wawi.JTL.NewTable.TVersandart.Columns.ID, this.VersandArt).ExecuteFirst();

							if (tNewVersandart != null)
							{
								if (!versandInfo.Versanddienstleister.HasContent())
								{
									logistiker = LogistikerUtils.GetLogistiker(shop, tNewVersandart.AmazonCarrierCode);
									if (logistiker != null)
									{
										versandInfo.Versanddienstleister = logistiker.Name;
										versandInfo.TrackingUrl = CreateUrl(logistiker.TrackingUrl, this.IdentCode, plz, this.Erstellt);
									}

									if (!versandInfo.Versanddienstleister.HasContent())
									{
										logistiker = LogistikerUtils.GetLogistiker(shop, tNewVersandart.EbayCarrierCode);
										if (logistiker != null)
										{
											versandInfo.Versanddienstleister = logistiker.Name;
											versandInfo.TrackingUrl = CreateUrl(logistiker.TrackingUrl, this.IdentCode, plz, this.Erstellt);
										}

										if (!versandInfo.Versanddienstleister.HasContent())
										{
											logistiker = LogistikerUtils.GetLogistiker(shop, tNewVersandart.TrackingUrlTemplate);
											if (logistiker != null)
											{
												versandInfo.Versanddienstleister = logistiker.Name;
												versandInfo.TrackingUrl = CreateUrl(logistiker.TrackingUrl, this.IdentCode, plz, this.Erstellt);
											}
										}
									}
								}
							}
						}
					}
				}

				// Reached both when no carrier matched and when a matched tLogistik row has an
				// empty Name.
				if (!versandInfo.Versanddienstleister.HasContent())
				{
					Log.Warning(string.Format("Couldnt map logistiker for versandart {0} ({1}) - please rename versandart with logistikername", tVersandartName, VersandArt));
				}
			}
			catch (Exception ex)
			{
				Log.Warning(ex);
			}

			return versandInfo;
		}

		/// <summary>
		/// Fills #IdentCode#, #PLZ#, #Tag#, #Monat# and #Jahr# in a carrier URL template. An empty
		/// template gives an empty string, and an empty tracking code returns the template
		/// untouched, placeholders included. Date placeholders are left as they are when erstellt
		/// is null.
		/// </summary>
		private static string CreateUrl(string url, string identcode, string plz, DateTime? erstellt)
		{
			try
			{
				if (!url.HasContent())
				{
					return string.Empty;
				}

				if (!identcode.HasContent())
				{
					return url;
				}

				// Only these four characters are percent-encoded; for example "AB 1&2" becomes
				// "AB%201%262".
				identcode = identcode.Replace(" ", "%20");
				identcode = identcode.Replace("&", "%26");
				identcode = identcode.Replace("=", "%3D");
				identcode = identcode.Replace("?", "%3F");

				url = url.Replace("#IdentCode#", identcode);
				url = url.Replace("#PLZ#", plz ?? string.Empty);
				if (erstellt.HasValue)
				{
					// Day and month come out two-digit and the year four-digit, all from the
					// creation date.
					url = url.Replace("#Tag#", $"{erstellt.Value:dd}");
					url = url.Replace("#Monat#", $"{erstellt:MM}");
					url = url.Replace("#Jahr#", $"{erstellt:yyyy}");
				}
			}
			catch (ArgumentNullException)
			{
			}
			catch (ArgumentException)
			{
			}
			catch (NullReferenceException)
			{
			}

			// After a caught argument or null error, the URL is returned as replaced up to that
			// point.
			return url;
		}
	}
}
