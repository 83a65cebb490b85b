/*
 * Imports an incoming marketplace order into the Wawi database and keeps its shop-side record in
 * the unicorn database in step. AddBestellung first settles which payment method the order uses,
 * finding or creating it in the Wawi. It then takes one of three paths: an order the unicorn side
 * already tracks goes to CheckFlags, a new one goes to CreateBestellung, and a Wawi order that
 * exists without a unicorn record is repaired. CheckFlags sends statistics once, releases the
 * order, records payment when the marketplace reports it paid and otherwise syncs the payment
 * method. GetKundenummer hands out the next customer number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Sex;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Wawi.JTL.Procedures;
using Draderel.Wawi.JTL.Table;
using Draderel.Wawi.JTL.Workflow;
using TBestellung = Draderel.Wawi.JTL.NewTable.TBestellung;
using TKunde = Draderel.Wawi.JTL.NewTable.TKunde;
using TZahlung = Draderel.Wawi.JTL.NewTable.TZahlung;
using TBestellpos = Draderel.Wawi.JTL.NewTable.TBestellpos;
using TBestellungEckDaten = Draderel.Wawi.JTL.NewTable.TBestellungEckDaten;

namespace Draderel.Wawi.JTL
{
	public partial class JtlConnector
	{
		public virtual bool AddBestellung(DatabaseConnector wawi, DatabaseConnector unicorn, Bestellung bestellung, String licence, String haendlerPlz, Land haendlerLand, Action<Bestellung> checkAddress, Action<Bestellung> onSuccess,
			Action<List<ItemError>> onError)
		{
			// The shop row decides everything below; if it is missing, no order is touched.
			var uShop = unicorn.Select<UShop>().Where(UShop.Columns.ID, bestellung.Shop.Id).ExecuteFirst();
			var settings = SettingsConnector.LoadSettings(unicorn, uShop);
			if (uShop != null)
			{
				string zahlungsart;
				string zahlungsartBestellung;
				// Picks two names: zahlungsart for the Wawi payment method and
				// zahlungsartBestellung for CreateBestellung. With the marketplace setting on and
				// Zahlungsart 1, a marketplace M and a payment P give "M: P" and "P"; if they are
				// equal, both are just "P". Any other setting value falls back to the marketplace
				// name.
				if (!settings.UseZahlungsartFromMarketplace)
				{
					zahlungsart = uShop.Marketplace.ToString();
					zahlungsartBestellung = uShop.Marketplace.ToString();
				}
				else if (bestellung.Zahlungsart.Equals(uShop.Marketplace))
				{
					zahlungsart = uShop.Marketplace.ToString();
					zahlungsartBestellung = uShop.Marketplace.ToString();
				}
				else if (settings.Zahlungsart == 0)
				{
					zahlungsart = bestellung.Zahlungsart.ToString();
					zahlungsartBestellung = bestellung.Zahlungsart.ToString();
				}
				else if (settings.Zahlungsart == 1)
				{
					zahlungsart = String.Format("{0}: {1}", uShop.Marketplace, bestellung.Zahlungsart);
					if (uShop.Marketplace.Equals(bestellung.Zahlungsart))
					{
						zahlungsart = bestellung.Zahlungsart.ToString();
					}
					zahlungsartBestellung = bestellung.Zahlungsart.ToString();
				}
				else
				{
					zahlungsart = uShop.Marketplace.ToString();
					zahlungsartBestellung = uShop.Marketplace.ToString();
				}

				// Only zahlungsart is renamed here; zahlungsartBestellung keeps the name chosen
				// above. A combined "M: P" name never matches these exact comparisons.
				if (zahlungsart.Equals("MeinPaket"))
				{
					zahlungsart = "Allyouneed";
				}

				if (zahlungsart.Equals("Tradoria"))
				{
					zahlungsart = "Rakuten";
				}

				if (zahlungsart.Equals("Hitmeister"))
				{
					zahlungsart = "Real";
				}

				TZahlungsart tZahlungsart;
				// Direct-debit orders match only rows flagged 1. Other orders match rows flagged 0
				// or null, and the parentheses keep that OR inside the name filter.
				if (bestellung.ZahlungsartIstLastschrift)
				{
					tZahlungsart = wawi.Select<TZahlungsart>().Where(TZahlungsart.Columns.Name, zahlungsart).Where(TZahlungsart.Columns.Lastschrift, "1").ExecuteFirst();
				}
				else
				{
					tZahlungsart = wawi.Select<TZahlungsart>().Where(TZahlungsart.Columns.Name, zahlungsart).Where("AND (", TZahlungsart.Columns.Lastschrift, "0")
						.Where("OR", TZahlungsart.Columns.Lastschrift, "IS NULL", string.Empty, ")").ExecuteFirst();
				}

				if (tZahlungsart == null)
				{
					// A missing payment method is created on the fly, so every later step has a
					// row to refer to.
					tZahlungsart = new TZahlungsart
					{
						Name = zahlungsart,
						Lastschrift = Convert.ToByte(bestellung.ZahlungsartIstLastschrift),
						Prioritaet = 1,
						MahnwesenAktiv = 0
					};
					wawi.Insert(tZahlungsart);
				}

				// A failure to set delivery before payment is only logged and does not stop the
				// import.
				try
				{
					if (zahlungsart.Equals(Zahlungsart.Amazon.ToString()))
					{
						tZahlungsart.AusliefernVorZahlung = 1;
						wawi.Update(tZahlungsart).Execute();
					}
				}
				catch (Exception ex)
				{
					Log.Warning(ex);
				}

				// An existing unicorn record means this order was imported before, so only its
				// flags are brought up to date.
				var uBestellung = UBestellung.GetByShopId(unicorn, uShop, bestellung);
				if (uBestellung != null)
				{
					Log.ReleaseVerbose("Bestellung already exists, {0}", bestellung.ShopId);
					CheckFlags(wawi, unicorn, bestellung, uBestellung, tZahlungsart, licence, haendlerPlz, haendlerLand, uShop, settings);
				}
				else
				{
					var tBestellung = TBestellung.GetByShopId(wawi, unicorn, uShop, bestellung);
					if (tBestellung == null)
					{
						// Fills a salutation only when none is given. An unknown gender is first
						// guessed from the first name, with null treated as empty. Male gives
						// "Herr", female gives "Frau", and anything else leaves it empty.
						if (bestellung.Kunde != null && !TextUtils.HasContent(bestellung.Kunde.Anrede))
						{
							if (bestellung.Kunde.Geschlecht == Geschlecht.Unknown)
							{
								bestellung.Kunde.Geschlecht = Sex.GetSex(unicorn, bestellung.Kunde.Vorname ?? string.Empty);
							}

							bestellung.Kunde.Anrede = bestellung.Kunde.Geschlecht == Geschlecht.Männlich
								? "Herr"
								: bestellung.Kunde.Geschlecht == Geschlecht.Weiblich
									? "Frau"
									: string.Empty;
						}

						if (bestellung.Lieferanschrift != null && !TextUtils.HasContent(bestellung.Lieferanschrift.Anrede))
						{
							if (bestellung.Lieferanschrift.Geschlecht == Geschlecht.Unknown)
							{
								bestellung.Lieferanschrift.Geschlecht = Sex.GetSex(unicorn, bestellung.Lieferanschrift.Vorname ?? string.Empty);
							}

							bestellung.Lieferanschrift.Anrede = bestellung.Lieferanschrift.Geschlecht == Geschlecht.Männlich
								? "Herr"
								: bestellung.Lieferanschrift.Geschlecht == Geschlecht.Weiblich
									? "Frau"
									: string.Empty;
						}

						// The address check runs after salutations are filled, so the callback
						// sees the completed customer and delivery address.
						ExceptionUtils.DoCatched(() => { checkAddress(bestellung); });

						Log.ReleaseVerbose("Bestellung is new, {0}", bestellung.ShopId);
						CreateBestellung(wawi, unicorn, bestellung, tZahlungsart, licence, haendlerPlz, haendlerLand, uShop, zahlungsartBestellung, settings, onSuccess, onError);
					}
					else
					{
						// WawiId is set before the order can be deleted, and CreateBestellung may
						// overwrite it.
						bestellung.WawiId = tBestellung.Id;
						var posList = wawi.Select<TBestellpos>().Where(TBestellpos.Columns.Bestellung_kBestellung, tBestellung.Id).Execute();
						// A Wawi order without positions counts as broken. It is deleted and built
						// again from scratch.
						if (posList == null || posList.Count == 0)
						{
							Procedures.Wawi.BestellungLoeschen(wawi, tBestellung.Id);
							Log.ReleaseVerbose("Bestellung is new, {0}", bestellung.ShopId);
							CreateBestellung(wawi, unicorn, bestellung, tZahlungsart, licence, haendlerPlz, haendlerLand, uShop, zahlungsartBestellung, settings, onSuccess, onError);
						}
						else
						{
							// The Wawi order is complete but unicorn lacks its record, so the
							// record is saved and the remaining steps of CheckFlags are repeated
							// here. Any error is only logged.
							try
							{
								Log.ReleaseVerbose("Bestellung exists, but was corrupt, {0}", bestellung.ShopId);
								UBestellung.Save(unicorn, this.Shop, bestellung);
								if (settings.ZahlungUebernehmen && bestellung.Bezahlt)
								{
									UBestellung.SetPaid(unicorn, this.Shop, bestellung, true);
									if (settings.UseJTLWorkflow)
									{
										try
										{
											// The workflow only runs when the configured assembly
											// file exists on disk.
											if (File.Exists(settings.JTLWorkflowAssemblyPath))
											{
												var workflow = new JTLWorkflow(wawi, unicorn, this.Shop, settings);
												workflow.Auftrag(bestellung, JTLWorkflow.AuftragEvent.AuftragKomplettBezahlt);
											}
										}
										catch (Exception ex)
										{
											Log.Warning(ex);
										}
									}
								}

								if (bestellung.Waehrung != Waehrung.Undefined)
								{
									try
									{
										// A rate kept in unicorn is used first; otherwise the Wawi
										// currency table supplies it. Both version branches do the
										// same thing.
										UKurs uKurs = UKurs.GetUKurs(unicorn, bestellung.Waehrung);

										decimal kurs = 1;
										if (TVersion.GetVersion(wawi, uShop) < MinVersion)
										{
											kurs = uKurs != null ? UKurs.GetKurs(unicorn, bestellung.Waehrung) : Convert.ToDecimal(NewTable.TWaehrung.GetKurs(wawi, bestellung.Waehrung));
										}
										else
										{
											kurs = uKurs != null ? UKurs.GetKurs(unicorn, bestellung.Waehrung) : Convert.ToDecimal(NewTable.TWaehrung.GetKurs(wawi, bestellung.Waehrung));
										}

										// Converts the total for statistics, e.g. 110 at rate 1.1
										// becomes 100. A rate of zero or less divides by 1. If
										// anything throws, the total stays unconverted.
										bestellung.Gesammtkosten = bestellung.Gesammtkosten / (kurs > 0 ? kurs : 1);
									}
									catch (Exception ex)
									{
										Log.Warning(ex.Message);
									}
								}

								try
								{
									foreach (var artikel in bestellung.Artikel)
									{
										TArtikel.LoadMapping(wawi, uShop, artikel, settings, true);
									}
								}
								catch (Exception ex)
								{
									Log.Warning(ex);
								}

								// The statistic flag is set only when sending succeeds, so a
								// failed send is tried again on a later import.
								if (Statistic.Send(bestellung, licence, haendlerLand, haendlerPlz, unicorn, uShop))
								{
									UBestellung.SetStatistic(unicorn, this.Shop, bestellung, true);
								}
							}
							catch (Exception ex)
							{
								Log.Warning(ex);
							}
						}
					}
				}
			}

			// Returns true on every path, including when no shop row matches. Other outcomes reach
			// the callbacks only through CreateBestellung.
			return true;
		}

		/// <summary>
		/// Brings an already imported order up to date in three separate steps: statistics,
		/// release, and payment or payment-method sync. Each step checks its own condition, so one
		/// call may run several of them.
		/// </summary>
		private void CheckFlags(DatabaseConnector wawi, DatabaseConnector unicorn, Bestellung bestellung, UBestellung uBestellung, TZahlungsart tZahlungsart, String licence, String haendlerPlz,
			Land haendlerLand, UShop uShop, ShopSettings settings)
		{
			// The payment below books the order's own total, not the one converted for statistics.
			decimal gesammtkosten = bestellung.Gesammtkosten;
			// Statistics go out at most once per order. Cancelled orders send a cancellation
			// instead of the converted total.
			if (!uBestellung.Statistic)
			{
				if (!uBestellung.Canceled)
				{
					if (bestellung.Waehrung != Waehrung.Undefined)
					{
						try
						{
							UKurs uKurs = UKurs.GetUKurs(unicorn, bestellung.Waehrung);

							decimal kurs = 1;
							if (TVersion.GetVersion(wawi, uShop) < MinVersion)
							{
								kurs = uKurs != null ? UKurs.GetKurs(unicorn, bestellung.Waehrung) : Convert.ToDecimal(NewTable.TWaehrung.GetKurs(wawi, bestellung.Waehrung));
							}
							else
							{
								kurs = uKurs != null ? UKurs.GetKurs(unicorn, bestellung.Waehrung) : Convert.ToDecimal(NewTable.TWaehrung.GetKurs(wawi, bestellung.Waehrung));
							}

							bestellung.Gesammtkosten = bestellung.Gesammtkosten / (kurs > 0 ? kurs : 1);
						}
						catch (Exception ex)
						{
							Log.Warning(ex.Message);
						}
					}

					try
					{
						foreach (var artikel in bestellung.Artikel)
						{
							TArtikel.LoadMapping(wawi, uShop, artikel, settings, true);
						}
					}
					catch (Exception ex)
					{
						Log.Warning(ex);
					}

					if (Statistic.Send(bestellung, licence, haendlerLand, haendlerPlz, unicorn, uShop))
					{
						Log.ReleaseVerbose("Bestellung set statistics, {0}", bestellung.ShopId);
						UBestellung.SetStatistic(unicorn, this.Shop, bestellung, true);
					}
				}
				else
				{
					if (Statistic.SendCancelled(bestellung, licence))
					{
						Log.ReleaseVerbose("Bestellung set statistics, {0}", bestellung.ShopId);
						UBestellung.SetStatistic(unicorn, this.Shop, bestellung, true);
					}
				}
			}

			// Runs for any known status or any paid flag, so the Wawi order is saved even when its
			// status text does not change.
			if (bestellung.BestellStatus != Status.Unknown || bestellung.Bezahlt || bestellung.Paid)
			{
				var tBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, uBestellung.WawiOrderId).ExecuteFirst();
				// When the stored Wawi id no longer exists, TBestellungAlt may map it to a newer
				// order id. Lookup errors are swallowed and leave the order unresolved.
				if (tBestellung == null)
				{
					try
					{
						var wawiOrderId = TBestellungAlt.GetNewWawiOrderId(wawi, uBestellung.WawiOrderId);
						if (wawiOrderId > 0)
						{
							tBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, wawiOrderId).ExecuteFirst();
						}
					}
					catch
					{
					}
				}

				if (tBestellung != null)
				{
					// BESTELLUNG FREIGEBEN
					if(tBestellung.Status == null)
						tBestellung.Status = string.Empty;
					string status = tBestellung.Status;
					if (bestellung.BestellStatus == Status.InBearbeitung || bestellung.BestellStatus == Status.Offen)
					{
						// Removes the NichtFreigegeben marker from the status text. The payment
						// method is applied here too unless the settings forbid changing it.
						tBestellung.Status = status.Replace(NichtFreigegeben, string.Empty);
						if (!settings.ZahlungsartNichtAendern)
						{
							tBestellung.ZahlungsArt = (int)tZahlungsart.Id;
						}
					}

					Log.ReleaseVerbose("Bestellung freigeben, {0}", bestellung.ShopId);
					Procedures.Wawi.BestellungAendern(wawi, tBestellung);
				}
			}

			bool dataInWawiPaid = uBestellung.Paid;

			bool dataFromMarketplacePaid = (bestellung.BestellStatus == Status.Bezahlt || bestellung.Bezahlt || bestellung.Paid);
			// Payment is recorded only on the change from unpaid in unicorn to paid on the
			// marketplace, so an order already marked paid is not booked twice.
			if (!dataInWawiPaid && dataFromMarketplacePaid)
			{
				// BESTELLUNG BEZAHLT
				Log.ReleaseVerbose("Bestellung bezahlt setzen, {0}", bestellung.ShopId);
				var tBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, uBestellung.WawiOrderId).ExecuteFirst();
				if (tBestellung == null)
				{
					try
					{
						var wawiOrderId = TBestellungAlt.GetNewWawiOrderId(wawi, uBestellung.WawiOrderId);
						if (wawiOrderId > 0)
						{
							tBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, wawiOrderId).ExecuteFirst();
						}
					}
					catch
					{
					}
				}
				// The paid flag is set once the Wawi order is found, before the payment row is
				// written, so an error below is not retried on the next import; a missing order is.
				if (tBestellung != null)
					UBestellung.SetPaid(unicorn, this.Shop, bestellung, true);

				if (settings.ZahlungUebernehmen && tBestellung != null)
				{
					tBestellung.Bezahlt = DateTime.Now;
					TZahlung tZahlung = new TZahlung();
					tZahlung.Datum = DateTime.Now;
					tZahlung.Betrag = gesammtkosten;
					tZahlung.Bestellung = (int)tBestellung.Id;
					tZahlung.Anzahlung = 0;
					tZahlung.Hinweis = null;
					tZahlung.KeinExport = 0;
					tZahlung.SKRManuell = null;
					tZahlung.Name = tZahlungsart.Name;
					tZahlung.Zahlungsart = (int)tZahlungsart.Id;
					tZahlung.Benutzer = (int)TBenutzer.GetOrCreateUnicornBenutzer(wawi, unicorn, uShop).Id;
					// Normalises spellings such as "Pay-Pal" or "pay pal" to "paypal". For PayPal,
					// a payment matching order, name, user, amount and method only refreshes the
					// summary data and returns. That skips the log entry, the order save and the
					// workflow.
					if (bestellung.Zahlungsart.ToString().ToLower().Trim().Replace(" ", string.Empty).Replace("-", string.Empty)
						.Equals("paypal"))
					{
						if (wawi.Select<TZahlung>()
							.Where(TZahlung.Columns.Bestellung, tZahlung.Bestellung)
							.Where(TZahlung.Columns.Name, tZahlung.Name)
							.Where(TZahlung.Columns.Benutzer, tZahlung.Benutzer)
							.Where(TZahlung.Columns.Betrag, tZahlung.Betrag)
							.Where(TZahlung.Columns.Zahlungsart, tZahlung.Zahlungsart)
							.ExecuteFirst() != null)
						{
							ExceptionUtils.DoCatched(() => { AktualisiereBestellungEckdaten(bestellung, wawi, this.Shop, unicorn, settings); });
							return;
						}
					}

					// Any other payment is inserted unless one with the same order, amount and
					// method exists. The log and the order save still run either way.
					if (wawi.Select<TZahlung>().Where(TZahlung.Columns.Bestellung, tZahlung.Bestellung).Where(TZahlung.Columns.Betrag, tZahlung.Betrag).Where(TZahlung.Columns.Zahlungsart, tZahlung.Zahlungsart)
							.ExecuteFirst() == null)
					{
						wawi.Insert(tZahlung);
					}

					TLog.OrderSetPaid(wawi, bestellung, "[2]");
					Procedures.Wawi.BestellungAendern(wawi, tBestellung);
					try
					{
						// Wert and Zahlung take bestellung.Gesammtkosten. That value may already
						// be divided by the exchange rate if statistics were sent earlier in this
						// call, unlike the payment amount. Errors here are only logged verbosely.
						var tBestellungEckDaten = wawi.Select<TBestellungEckDaten>()
							.Where(TBestellungEckDaten.Columns.ID, tBestellung.Id)
							.ExecuteFirst();
						if (tBestellungEckDaten != null)
						{
							Log.Info("Update Bestellung Eckdaten");
							tBestellungEckDaten.Wert = bestellung.Gesammtkosten;
							tBestellungEckDaten.Zahlung = bestellung.Gesammtkosten;
							Procedures.Wawi.BestellungEckdatenAktualisieren(wawi, tBestellung.Id);
							ExceptionUtils.DoCatched(() => { AktualisiereBestellungEckdaten(bestellung, wawi, this.Shop, unicorn, settings); });
						}
					}
					catch (Exception ex)
					{
						Log.Verbose(ex);
					}

                    // Fires the fully paid workflow event after the payment is stored, again only
                    // if the assembly file exists.
                    if (settings.UseJTLWorkflow)
					{
						try
						{
							if (File.Exists(settings.JTLWorkflowAssemblyPath))
							{
								var workflow = new JTLWorkflow(wawi, unicorn, this.Shop, settings);
								workflow.Auftrag(bestellung, JTLWorkflow.AuftragEvent.AuftragKomplettBezahlt);
							}
						}
						catch (Exception ex)
						{
							Log.Warning(ex);
						}
					}
				}
			}
			else
			{
				try
				{
					// For orders not newly paid, the Wawi order's payment method is brought in
					// line with the resolved one, unless the settings forbid it.
					if (!settings.ZahlungsartNichtAendern)
					{
						TBestellung tBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, uBestellung.WawiOrderId).ExecuteFirst();
						if (tBestellung == null)
						{
							try
							{
								var wawiOrderId = TBestellungAlt.GetNewWawiOrderId(wawi, uBestellung.WawiOrderId);
								if (wawiOrderId > 0)
								{
									tBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, wawiOrderId).ExecuteFirst();
								}
							}
							catch
							{}
						}
						if (tBestellung != null && tBestellung.ZahlungsArt != tZahlungsart.Id)
						{
							// The method is read again by id, or by name if the id finds nothing.
							// A method named Unknown is never applied.
							TZahlungsart newTZahlungsart = wawi.Select<TZahlungsart>().Where(TZahlungsart.Columns.ID, tZahlungsart.Id).ExecuteFirst()
							                             ?? wawi.Select<TZahlungsart>().Where(TZahlungsart.Columns.Name, tZahlungsart.Name).ExecuteFirst();

							if (newTZahlungsart != null)
							{
								if (!newTZahlungsart.Name.Equals(Zahlungsart.Unknown.ToString()))
								{
									tBestellung.ZahlungsArt = (int)newTZahlungsart.Id;
									Log.ReleaseVerbose("Bestellung Zahlungsart setzen, {0}", bestellung.ShopId);
									Procedures.Wawi.BestellungAendern(wawi, tBestellung);
									TLog.OrderChanged(wawi, bestellung, String.Format("Zahlungsart gesetzt: {0}({1})", newTZahlungsart.Name, newTZahlungsart.Id));
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					Log.Warning(ex);
				}
			}
		}

		/// <summary>
		/// Returns the next customer number for the user's company. It asks the Wawi procedure
		/// first and falls back to the running number table.
		/// </summary>
		private string GetKundenummer(DatabaseConnector wawi, TBenutzer tBenutzer)
		{
			string kundenummer = Procedures.Wawi.GetNextNummer(wawi, "Kunde", tBenutzer.Firma, false);

			if (TextUtils.HasContent(kundenummer))
			{
				return kundenummer;
			}

			// The company's own counter is preferred; the shared counter of company 0 is used when
			// the company has none.
			var laufendeNummer = wawi.Select<TLaufendeNummern>().Where(TLaufendeNummern.Columns.Firma, tBenutzer.Firma).Where(TLaufendeNummern.Columns.Name, "Kunde").ExecuteFirst()
				?? wawi.Select<TLaufendeNummern>().Where(TLaufendeNummern.Columns.Firma, 0).Where(TLaufendeNummern.Columns.Name, "Kunde").ExecuteFirst();

			if (laufendeNummer != null)
			{
				// Returns the current value and stores the next, e.g. prefix "K", number 1005 and
				// an empty suffix give "K1005", leaving 1006 in the row.
				kundenummer = laufendeNummer.Prefix + laufendeNummer.Nummer + laufendeNummer.Suffix;
				laufendeNummer.Nummer++;
				wawi.Update(laufendeNummer).Execute();
			}
			else
			{
				// With no counter at all, a new one starts at 1 for the user's company. A null
				// prefix and suffix add nothing, so the result is "1" and the stored row holds 2.
				laufendeNummer = new TLaufendeNummern
				{
					Name = "Kunde",
					Nummer = 1,
					Firma = tBenutzer.Firma,
					Table = "tkunde",
					Column = "cKundenNr"
				};
				kundenummer = laufendeNummer.Prefix + laufendeNummer.Nummer + laufendeNummer.Suffix;
				laufendeNummer.Nummer++;
				wawi.Insert(laufendeNummer);
			}
			return kundenummer;
		}
	}
}
