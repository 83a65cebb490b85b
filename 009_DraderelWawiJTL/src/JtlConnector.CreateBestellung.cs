/*
 * Writes one marketplace order into the inventory database (wawi) and then records it in the
 * unicorn database. Steps run in a fixed order: customer by e-mail, customer attributes and
 * account data, billing and delivery addresses, order number, order header, order attributes,
 * item, coupon and shipping positions, payment and payment info. Up to the commit marker every
 * insert adds its key to one shared rollupDic, and a failure calls RollUp, reports through onError
 * and returns. After the marker, errors are only logged while the order is saved to unicorn,
 * workflows fire, the total is converted, statistics are sent and onSuccess runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using Draderel;
using Draderel.Wawi;
using Draderel.Wawi.JTL;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Wawi.JTL.Procedures;
using Draderel.Wawi.JTL.Table;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Utils;
using TBestellpos = Draderel.Wawi.JTL.NewTable.TBestellpos;
using TBestellung = Draderel.Wawi.JTL.NewTable.TBestellung;
using TKunde = Draderel.Wawi.JTL.NewTable.TKunde;
using TRechnungsadresse = Draderel.Wawi.JTL.NewTable.TRechnungsadresse;
using TShop = Draderel.Wawi.JTL.NewTable.TShop;
using TSpracheUsed = Draderel.Wawi.JTL.NewTable.TSpracheUsed;
using TZahlung = Draderel.Wawi.JTL.NewTable.TZahlung;
using TLieferadresse = Draderel.Wawi.JTL.NewTable.TLieferadresse;
using TKontodaten = Draderel.Wawi.JTL.NewTable.TKontodaten;
using TVersandart = Draderel.Wawi.JTL.NewTable.TVersandart;
using TAdresse = Draderel.Wawi.JTL.NewTable.TAdresse;
using TFirma = Draderel.Wawi.JTL.NewTable.TFirma;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Wawi.JTL.Workflow;

namespace Draderel.Wawi.JTL
{ 
    public partial class JtlConnector
    {

        #region Private Methods

        /// <summary>
        /// Writes one marketplace order into the inventory database. Each row it inserts is
        /// recorded in rollupDic so that RollUp can remove them all if a later step fails. Every
        /// failure path calls RollUp and then onError, and returns without calling onSuccess.
        /// onSuccess runs only after the whole method, including the steps after the commit marker,
        /// has finished.
        /// </summary>
        private void CreateBestellung(DatabaseConnector wawi, DatabaseConnector unicorn, Bestellung bestellung, TZahlungsart tZahlungsart, String licence, String haendlerPlz, Land haendlerLand, UShop shop, String zahlungsartOriginal, ShopSettings settings, Action<Bestellung> onSuccess, Action<List<ItemError>> onError)
        {
            // Rollup on ItemError
            Dictionary<String, Int64> rollupDic = new Dictionary<String, Int64>();

            // An order counts as paid only when payment import is switched on and at least one of
            // the three paid markers is set. The same flag later decides whether a full payment is
            // written and whether the order is marked paid.
            Boolean Paid = settings.ZahlungUebernehmen && (bestellung.BestellStatus == Status.Bezahlt || bestellung.Bezahlt || bestellung.Paid);

            // An existing customer is matched by e-mail address only. When it matches, the
            // existing row is reused and its data is not overwritten, apart from the VAT ID below.
            TKunde tKunde = wawi.Select<TKunde>().Where(TKunde.Columns.EMail, bestellung.Kunde.Email).ExecuteFirst();

            // Two settings objects are used side by side. The settings parameter decides payment
            // import and the later price mapping. shopSettings, loaded here for the connector's
            // Shop, controls every other option in this method.
            ShopSettings shopSettings = SettingsConnector.LoadSettings(unicorn, Shop);
            // When true, the marketplace order ID becomes the order number itself instead of only
            // filling the external number; see the order number block further down.
            Boolean useUseMarketplaceOrderId = shopSettings.UseMarketplaceOrderId;
            // True only for the PrefixWithMarketplaceCustomerId strategy. Its effect below is to
            // append a space and the marketplace name to the shop order ID.
            Boolean useUseMarketplaceOrderIdStrategy = shopSettings.UseMarketplaceOrderIdStrategy == ShopSettings.UseMarketplaceOrderIdStrategyEnum.PrefixWithMarketplaceCustomerId;

            // The returned user supplies the company for the order number sequence and the user ID
            // stored on the order. The payment rows fetch the same user again.
            TBenutzer tBenutzer = TBenutzer.GetOrCreateUnicornBenutzer(wawi, unicorn, shop);

            //Marketplace auslesen
            String parsedMarketplace;
            // Some marketplaces are stored under a different name than their enum value. The
            // mapped name is used for the customer attribute, the order attribute, the customer
            // origin and the order number suffix, so all of them must stay consistent.
            switch (bestellung.Shop.Marketplace.ToString())
            {
                case "MeinPaket":
                    parsedMarketplace = "Allyouneed";
                    break;
                case "Tradoria":
                    parsedMarketplace = "Rakuten";
                    break;
                case "Hitmeister":
                    parsedMarketplace = "Real";
                    break;
                // Every other marketplace keeps its enum name unchanged.
                default:
                    parsedMarketplace = bestellung.Shop.Marketplace.ToString();
                    break;
            }

            //Bestellattribute Wert neu anlegen
            TBestellungAttributeKey.CreateBestellattributKey(wawi, MarktplatzAttribut);
            TBestellungAttributeKey.CreateBestellattributKey(wawi, LieferadresseOriginalAttribut);
            TBestellungAttributeKey.CreateBestellattributKey(wawi, LieferadresseChangesAttribut);
            TBestellungAttributeKey.CreateBestellattributKey(wawi, MailReOriginalAttribut);
            TBestellungAttributeKey.CreateBestellattributKey(wawi, MailLiOriginalAttribut);

            //Einstellungen
            String parsedMarketplaceSide = parsedMarketplace;
            // The first settings row supplies the default payment term. When the table has no row,
            // new customers and the order fall back to 14.
            TEinstellungen einstellungen = wawi.Select<TEinstellungen>().ExecuteFirst();

            // Only a customer not found by e-mail takes this branch, and it replaces tKunde with a
            // freshly inserted row.
            if (tKunde == null)
            {
                //Kundengruppe
                TKundenGruppe tKundenGruppe = wawi.Select<TKundenGruppe>().Where(TKundenGruppe.Columns.Standard, 1).ExecuteFirst();

                // The customer group from the settings is used only if a row with that ID exists.
                // Otherwise the default group is kept, and if no default group exists the group is
                // 0.
                Int64 KundenGruppe = shopSettings.NeukundenKundengruppe;
                // A setting of zero or less means no configured group, and the lookup is skipped.
                if (KundenGruppe > 0)
                {
                    try
                    {
                        TKundenGruppe tKundenGruppeOption = wawi.Select<TKundenGruppe>().Where(TKundenGruppe.Columns.ID, KundenGruppe).ExecuteFirst();
                        // A configured ID that has no row is ignored rather than stored, so the
                        // customer never points at a missing group.
                        if (tKundenGruppeOption != null) tKundenGruppe = tKundenGruppeOption;
                    }
                    catch (Exception Exception)
                    {
                        // A failed lookup is only logged, and the default group found above stays.
                        Log.Warning(Exception);
                    }
                }

                //Sprache
                Int32 kundenSprache = Convert.ToInt32((wawi.Select<TSpracheUsed>().Where(TSpracheUsed.Columns.ISO, bestellung.Kunde.Adresse.Land.Iso3.ToLower()).ExecuteFirst() ?? wawi.Select<TSpracheUsed>().Where(TSpracheUsed.Columns.Standard, 1).ExecuteFirst()).Id);

                //Debitorennummer
                Int32 debitorenNummer = 0;
                // With debtor numbers switched off, the new customer keeps debtor number 0.
                if (shopSettings.DebitorActive)
                {
                    // Method 0 hands out a running number. Every other method uses a collective
                    // account chosen by one of the three rules below.
                    if (shopSettings.DebitorMethod == 0)
                    {
                        // The next debtor number is the highest existing one plus one. A result of
                        // 0 is forced to 1, and the value is capped at 999999999 so that it still
                        // fits the Int32 column.
                        Int64 debitorenNummerNext = wawi.AggregateFunction<TKunde>().Max(TKunde.Columns.Debitorennr).ExecuteInt64() + 1;

                        if (debitorenNummerNext == 0)
                            debitorenNummerNext = 1;

                        // With a current maximum of 999999999 the next value would be 1000000000,
                        // which is held at 999999999, so from then on each new customer receives
                        // 999999999 again.
                        if (debitorenNummerNext > 999999999)
                            debitorenNummerNext = 999999999;

                        // The cap keeps the value inside Int32, so this conversion cannot
                        // overflow. For example, a current maximum of 41 gives 42.
                        debitorenNummer = Convert.ToInt32(debitorenNummerNext);
                    }
                    else
                    {
                        // The three collective-account checks are separate ifs, but each tests a
                        // different method value, so at most one of them assigns.
                        if (shopSettings.DebitorSammelkontenMethod == 0 && TextUtils.HasContent(shopSettings.DebitorFestesSammelkonto))
                        {
                            // A fixed collective account that cannot be parsed as Int32 falls back
                            // to 0.
                            debitorenNummer = TextUtils.CatchParseErrors<Int32>(shopSettings.DebitorFestesSammelkonto, Int32.Parse, 0);
                        }
                        // The collective account per payment method applies only when the original
                        // payment method name is a key in the settings map and its value is not
                        // empty. Otherwise the debtor number stays 0.
                        if (shopSettings.DebitorSammelkontenMethod == 1 && TextUtils.HasContent(zahlungsartOriginal) && shopSettings.DebitorSammelkontenZahlungsarten.ContainsKey(zahlungsartOriginal) && TextUtils.HasContent(shopSettings.DebitorSammelkontenZahlungsarten[zahlungsartOriginal]))
                        {
                            // For example, an original payment method "Vorkasse" whose setting is
                            // "12000" gives debtor number 12000, while a setting such as "12a"
                            // does not parse and gives 0.
                            debitorenNummer = TextUtils.CatchParseErrors<Int32>(shopSettings.DebitorSammelkontenZahlungsarten[zahlungsartOriginal], Int32.Parse, 0);
                        }
                        // The surname must have content. An empty surname leaves debtor number 0
                        // instead of reading its first character.
                        if (shopSettings.DebitorSammelkontenMethod == 2 && TextUtils.HasContent(bestellung.Kunde.Nachname))
                        {
                            // The collective account is chosen by the first letter of the trimmed,
                            // upper-cased surname. Only the letters A to Z have their own setting,
                            // so umlauts, digits and other characters use the Other account. A
                            // setting that is empty, or that does not parse, ends up as debtor
                            // number 0.
                            switch (bestellung.Kunde.Nachname.Trim().ToUpper()[0])
                            {
                                case 'A':
                                    // For example, the surname " adams" trims and upper-cases to
                                    // "ADAMS" and lands here, taking the A account.
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_A) ? shopSettings.DebitorSammelkontenNachname_A : "000000000", Int32.Parse, 0);
                                    break;
                                case 'B':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_B) ? shopSettings.DebitorSammelkontenNachname_B : "000000000", Int32.Parse, 0);
                                    break;
                                case 'C':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_C) ? shopSettings.DebitorSammelkontenNachname_C : "000000000", Int32.Parse, 0);
                                    break;
                                case 'D':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_D) ? shopSettings.DebitorSammelkontenNachname_D : "000000000", Int32.Parse, 0);
                                    break;
                                case 'E':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_E) ? shopSettings.DebitorSammelkontenNachname_E : "000000000", Int32.Parse, 0);
                                    break;
                                case 'F':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_F) ? shopSettings.DebitorSammelkontenNachname_F : "000000000", Int32.Parse, 0);
                                    break;
                                case 'G':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_G) ? shopSettings.DebitorSammelkontenNachname_G : "000000000", Int32.Parse, 0);
                                    break;
                                case 'H':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_H) ? shopSettings.DebitorSammelkontenNachname_H : "000000000", Int32.Parse, 0);
                                    break;
                                case 'I':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_I) ? shopSettings.DebitorSammelkontenNachname_I : "000000000", Int32.Parse, 0);
                                    break;
                                case 'J':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_J) ? shopSettings.DebitorSammelkontenNachname_J : "000000000", Int32.Parse, 0);
                                    break;
                                case 'K':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_K) ? shopSettings.DebitorSammelkontenNachname_K : "000000000", Int32.Parse, 0);
                                    break;
                                case 'L':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_L) ? shopSettings.DebitorSammelkontenNachname_L : "000000000", Int32.Parse, 0);
                                    break;
                                case 'M':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_M) ? shopSettings.DebitorSammelkontenNachname_M : "000000000", Int32.Parse, 0);
                                    break;
                                case 'N':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_N) ? shopSettings.DebitorSammelkontenNachname_N : "000000000", Int32.Parse, 0);
                                    break;
                                case 'O':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_O) ? shopSettings.DebitorSammelkontenNachname_O : "000000000", Int32.Parse, 0);
                                    break;
                                case 'P':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_P) ? shopSettings.DebitorSammelkontenNachname_P : "000000000", Int32.Parse, 0);
                                    break;
                                case 'Q':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_Q) ? shopSettings.DebitorSammelkontenNachname_Q : "000000000", Int32.Parse, 0);
                                    break;
                                case 'R':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_R) ? shopSettings.DebitorSammelkontenNachname_R : "000000000", Int32.Parse, 0);
                                    break;
                                case 'S':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_S) ? shopSettings.DebitorSammelkontenNachname_S : "000000000", Int32.Parse, 0);
                                    break;
                                case 'T':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_T) ? shopSettings.DebitorSammelkontenNachname_T : "000000000", Int32.Parse, 0);
                                    break;
                                case 'U':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_U) ? shopSettings.DebitorSammelkontenNachname_U : "000000000", Int32.Parse, 0);
                                    break;
                                case 'V':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_V) ? shopSettings.DebitorSammelkontenNachname_V : "000000000", Int32.Parse, 0);
                                    break;
                                case 'W':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_W) ? shopSettings.DebitorSammelkontenNachname_W : "000000000", Int32.Parse, 0);
                                    break;
                                case 'X':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_X) ? shopSettings.DebitorSammelkontenNachname_X : "000000000", Int32.Parse, 0);
                                    break;
                                case 'Y':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_Y) ? shopSettings.DebitorSammelkontenNachname_Y : "000000000", Int32.Parse, 0);
                                    break;
                                case 'Z':
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_Z) ? shopSettings.DebitorSammelkontenNachname_Z : "000000000", Int32.Parse, 0);
                                    break;
                                default:
                                    debitorenNummer = TextUtils.CatchParseErrors<Int32>(TextUtils.HasContent(shopSettings.DebitorSammelkontenNachname_Other) ? shopSettings.DebitorSammelkontenNachname_Other : "000000000", Int32.Parse, 0);
                                    break;
                            }
                        }
                    }
                }

                //Kundennummer
                String kundenNr = bestellung.Kunde.Kundennummer != null && shopSettings.UseMarketplaceCustomerId ? bestellung.Kunde.Kundennummer : GetKundenummer(wawi, tBenutzer);
                // Customer numbers are cut to 30 characters.
                kundenNr = TextUtils.Cut(kundenNr, 30);

                // Customer
                TKunde tKundeNew = new TKunde()
                {
                    KundenNr = kundenNr,
                    InetKunde = 0,
                    KundenKategorie = 0,
                    Firma = bestellung.Kunde.Firma,
                    Zusatz = bestellung.Kunde.FirmenZusatz,
                    Titel = bestellung.Kunde.Titel,
                    Anrede = TextUtils.HasContent(bestellung.Kunde.Anrede) ? bestellung.Kunde.Anrede : String.Empty,
                    Vorname = bestellung.Kunde.Vorname,
                    Name = bestellung.Kunde.Nachname,
                    ZHaenden = bestellung.Kunde.Zhd,
                    Tel = bestellung.Kunde.Telefon,
                    Mobil = bestellung.Kunde.Mobil,
                    Fax = bestellung.Kunde.Fax,
                    EMail = bestellung.Kunde.Email,
                    Strasse = bestellung.Kunde.Adresse.Straße + (TextUtils.HasContent(bestellung.Kunde.Adresse.Hausnummer) ? " " + bestellung.Kunde.Adresse.Hausnummer : String.Empty),
                    PLZ = bestellung.Kunde.Adresse.PLZ,
                    Ort = bestellung.Kunde.Adresse.Ort,
                    Bundesland = bestellung.Kunde.Adresse.Bundesland,
                    Land = bestellung.Kunde.Adresse.Land.Deutsch,
                    ISO = bestellung.Kunde.Adresse.Land.Iso2,
                    EbayName = (bestellung.Kunde != null ? (bestellung.Kunde.Benutzername ?? bestellung.Kunde.Kundennummer) : null) ?? String.Empty,
                    AdressZusatz = bestellung.Kunde.Adresse.Anmerkung, //cZusatz
                    USTID = bestellung.Kunde.UStId,
                    Sperre = "N",
                    Geburtstag = TextUtils.HasContent(bestellung.Kunde.Geburtstag) ? bestellung.Kunde.Geburtstag : "00.00.0000",
                    Buyer = 0,
                    Kreditlimit = 0,
                    Debitorennr = debitorenNummer,
                    Zahlungsart = 0,
                    Newsletter = "N",
                    Rabatt = 0,
                    Erstellt = DateTime.Now,
                    Zahlungsziel = einstellungen != null ? einstellungen.Zahlungsziel : 14,
                    KundenGruppe = tKundenGruppe != null ? Convert.ToInt32(tKundenGruppe.Id) : 0,
                    Drittland = bestellung.Kunde.Adresse.Land.Eu ? (Byte)0 : (Byte)1,
                    Sprache = kundenSprache,
                    Aktiv = "Y",
                    Mahnstopp = 0,
                    Mahnrhytmus = 0,
                    Herkunft = parsedMarketplaceSide
                };

                // From here on tKunde refers to the new row, so every later step treats new and
                // existing customers the same way.
                tKunde = tKundeNew;

                try
                {
                    // The key stored for the rollup is the Id as it stands right after Insert.
                    // Every later row that points at this customer uses the same value.
                    wawi.Insert(tKunde);
                    // Each key may be added to rollupDic only once, because Dictionary.Add throws
                    // on a duplicate key.
                    rollupDic.Add("TKunde", tKunde.Id);
                }
                catch (Exception e)
                {
                    Log.Warning("Error occured, rollup order, try again on next order sync");
                    Log.Warning(e);
                    // Nothing else has been inserted yet, so the rollup here can remove at most
                    // the customer row itself.
                    RollUp(wawi, rollupDic, bestellung);
                    // onError receives a one-element list. The return stops all later steps, so
                    // onSuccess is never called for this order.
                    onError(new ItemError("Error occured on TKunde", true).ToList());
                    return;
                }

                // Only newly created customers are logged as added; an existing customer gets no
                // such entry.
                TLog.CustomerAdded(wawi, new Kunde() { Kundennummer = tKunde.KundenNr }, null);
            }
            else if (TextUtils.HasContent(bestellung.Kunde.UStId))
            {
                // For an existing customer only the VAT ID is refreshed, and only when the order
                // carries one, so an order without a VAT ID never clears a stored one.
                tKunde.USTID = bestellung.Kunde.UStId;
                try
                {
                    // This update runs before anything has been inserted for the order. A failure
                    // is logged, and the order goes on with the VAT ID already stored.
                    wawi.Update(tKunde).Execute();
                }
                catch (Exception e)
                {
                    Log.Warning("Warning occured, no rollup needet");
                    Log.Warning(e);
                }
            }

            // The same mapped name fills both variables. The title is what ends up in attributes,
            // the customer log text and order numbers.
            String parsedMarketplaceTitle = parsedMarketplace;

            // The outer catch only logs failures of the lookup and lets the order continue. A
            // failed insert inside rolls back and returns before reaching it.
            try
            {
                // The per-marketplace customer number attribute is added only once per customer,
                // marketplace and value. A new marketplace customer number for the same customer
                // adds a second attribute row.
                if (bestellung.Kunde.Kundennummer != null)
                {
                    // For example, an order from the Hitmeister marketplace gets the attribute
                    // name "KdNr Real".
                    String attributKundenNummerName = String.Format("KdNr {0}", parsedMarketplaceTitle);

                    TKundenAttribut tKundenAttributKundenNr = wawi.Select<TKundenAttribut>()
                        .Where(TKundenAttribut.Columns.Kunde, tKunde.Id)
                        .Where(TKundenAttribut.Columns.Name, attributKundenNummerName)
                        .Where(TKundenAttribut.Columns.Value, bestellung.Kunde.Kundennummer)
                        .ExecuteFirst();
                    // The match includes the value, so a customer who ordered with marketplace
                    // numbers "A1" and later "B2" ends up with two "KdNr Real" rows.
                    if (tKundenAttributKundenNr == null)
                    {
                        tKundenAttributKundenNr = new TKundenAttribut()
                        {
                            Kunde = tKunde.Id,
                            Name = attributKundenNummerName,
                            Value = bestellung.Kunde.Kundennummer
                        };
                        try
                        {
                            wawi.Insert(tKundenAttributKundenNr);
                            // This block inserts at most one row per call, so this key is added at
                            // most once.
                            rollupDic.Add("TKundenAttribut", tKundenAttributKundenNr.Id);
                        }
                        catch (Exception e)
                        {
                            Log.Warning("Error occured, rollup order, try again on next order sync");
                            Log.Warning(e);
                            RollUp(wawi, rollupDic, bestellung);
                            onError(new ItemError("Error occured on TKundenAttribut", true).ToList());
                            return;
                        }
                        // A log entry is written only when the attribute row was really added.
                        TLog.CustomerChanged(wawi, new Kunde() { Kundennummer = tKunde.KundenNr }, String.Format("Attribut KdNr {0}: {1} hinzugefügt", parsedMarketplaceTitle, bestellung.Kunde.Kundennummer));
                    }
                }
            }
            catch (Exception Exception)
            {
                Log.Warning(Exception);
            }

            //Customer Attribute
            try
            {
                //Check for correct attribute value
                TKundenAttribut tKundenAttribut = wawi.Select<TKundenAttribut>()
                    .Where(TKundenAttribut.Columns.Kunde, tKunde.Id)
                    .Where(TKundenAttribut.Columns.Name, MarktplatzAttribut)
                    .ExecuteFirst();

                // The Marktplatz attribute holds one comma-separated list of every marketplace
                // this customer has ordered from.
                if (tKundenAttribut != null)
                {
                    // Contains is a substring test, so a marketplace name that is part of a name
                    // already in the list is not appended a second time. The list itself is
                    // comma-separated.
                    if (!TextUtils.HasContent(tKundenAttribut.Value) || !tKundenAttribut.Value.Contains(parsedMarketplaceTitle))
                    {
                        // For example, the value "Rakuten" becomes "Rakuten, Real" for an order
                        // from Real, and an empty value becomes just "Real".
                        if (TextUtils.HasContent(tKundenAttribut.Value))
                            tKundenAttribut.Value += String.Format(", {0}", parsedMarketplaceTitle);
                        else
                            tKundenAttribut.Value = parsedMarketplaceTitle;
                        // The change to the existing row is an update. It is not recorded in
                        // rollupDic, so it stays even if the order is rolled back later.
                        wawi.Update(tKundenAttribut).Execute();
                        TLog.CustomerChanged(wawi, new Kunde() { Kundennummer = tKunde.KundenNr }, String.Format("Attribut Marktplatz {0} geupdatet", parsedMarketplaceTitle));
                    }
                }
                else
                {
                    // A customer without the attribute, such as one created above, gets a row
                    // holding only this marketplace.
                    tKundenAttribut = new TKundenAttribut()
                    {
                        Kunde = tKunde.Id,
                        Name = MarktplatzAttribut,
                        Value = parsedMarketplaceTitle
                    };

                    try
                    {
                        wawi.Insert(tKundenAttribut);
                        // A separate key name keeps this row apart from the KdNr attribute
                        // inserted above, so both can sit in rollupDic at once.
                        rollupDic.Add("TKundenAttributMarktplatz", tKundenAttribut.Id);
                    }
                    catch (Exception e)
                    {
                        Log.Warning("Error occured, rollup order, try again on next order sync");
                        Log.Warning(e);
                        RollUp(wawi, rollupDic, bestellung);
                        onError(new ItemError("Error occured on TKundenAttributMarktplatz", true).ToList());
                        return;
                    }

                    TLog.CustomerChanged(wawi, new Kunde() { Kundennummer = tKunde.KundenNr }, String.Format("Attribut Marktplatz {0} hinzugefügt", parsedMarketplaceTitle));
                }
            }
            catch (Exception Exception)
            {
                Log.Warning(Exception);
            }

            //Security codes 5 Chars
            if (bestellung.ZahlungsartIstLastschrift || bestellung.ZahlungsartIstKreditkarte)
            {
                // Without payment data there is nothing to mask and no account row is written.
                if (bestellung.ZahlungDaten != null)
                {
                    if (TextUtils.HasContent(bestellung.ZahlungDaten.Kartennummer))
                    {
                        // max is the number of trailing characters that stay visible.
                        Int32 max = 5;
                        Int32 length = bestellung.ZahlungDaten.Kartennummer.Length;
                        // A card number of at least eight characters keeps only its last five
                        // characters, and stars replace the rest. A 16-digit number becomes 11
                        // stars followed by its last 5 digits. Anything shorter becomes "****", so
                        // a short number never shows more than half of its digits.
                        if (length >= max + 3)
                        {
                            String cut = string.Empty;
                            // One star is added for each hidden character, so the masked value
                            // keeps its original length. For example, 10 characters give 5 stars
                            // and the last 5.
                            for (Int32 i = 0; i < (length - max); i++)
                            {
                                cut += "*";
                            }
                            bestellung.ZahlungDaten.Kartennummer = cut + bestellung.ZahlungDaten.Kartennummer.Substring(length - max);
                        }
                        else
                            bestellung.ZahlungDaten.Kartennummer = "****";
                    }
                    if (TextUtils.HasContent(bestellung.ZahlungDaten.CVV))
                    {
                        // Any non-empty CVV becomes three stars, whatever its length.
                        bestellung.ZahlungDaten.CVV = "***";
                    }
                }
            }

            // The account lookup below compares against the masked card number and CVV. The
            // masking block above must therefore run first, or an existing row with masked data
            // would not match and a duplicate would be inserted.
            if (bestellung.ZahlungsartIstLastschrift || bestellung.ZahlungsartIstKreditkarte)
            {
                // This uses the same conditions as the masking block, so only debit and card
                // orders with payment data get an account row.
                if (bestellung.ZahlungDaten != null)
                {
                    // An existing row is reused only if every bank and card field matches exactly.
                    // If any field differs, a new account row is added for the same customer.
                    TKontodaten tKontodaten = wawi.Select<TKontodaten>().Where(TKontodaten.Columns.Kunde, tKunde.Id).Where(TKontodaten.Columns.BankName, bestellung.ZahlungDaten.Bank).Where(TKontodaten.Columns.BLZ, bestellung.ZahlungDaten.Blz).Where(TKontodaten.Columns.KontoNr, bestellung.ZahlungDaten.KontoNummer).Where(TKontodaten.Columns.Inhaber, bestellung.ZahlungDaten.Inhaber).Where(TKontodaten.Columns.KartenNr, bestellung.ZahlungDaten.Kartennummer).Where(TKontodaten.Columns.Gueltigkeit, bestellung.ZahlungDaten.Gueltigkeit).Where(TKontodaten.Columns.CVV, bestellung.ZahlungDaten.CVV).Where(TKontodaten.Columns.KartenTyp, bestellung.ZahlungDaten.KartenTyp).Where(TKontodaten.Columns.IBAN, bestellung.ZahlungDaten.IBAN).Where(TKontodaten.Columns.BIC, bestellung.ZahlungDaten.BIC).ExecuteFirst();
                    // If no row matches exactly, a new account row holding the masked values is
                    // added for this customer.
                    if (tKontodaten == null)
                    {
                        tKontodaten = new TKontodaten()
                        {
                            Kunde = Convert.ToInt32(tKunde.Id),
                            BankName = bestellung.ZahlungDaten.Bank,
                            BLZ = bestellung.ZahlungDaten.Blz,
                            KontoNr = bestellung.ZahlungDaten.KontoNummer,
                            Inhaber = bestellung.ZahlungDaten.Inhaber,
                            KartenNr = bestellung.ZahlungDaten.Kartennummer,
                            Gueltigkeit = bestellung.ZahlungDaten.Gueltigkeit,
                            CVV = bestellung.ZahlungDaten.CVV,
                            KartenTyp = bestellung.ZahlungDaten.KartenTyp,
                            IBAN = bestellung.ZahlungDaten.IBAN,
                            BIC = bestellung.ZahlungDaten.BIC
                        };
                        try
                        {
                            wawi.Insert(tKontodaten);
                            // The account row goes into rollupDic only when it was inserted here;
                            // a reused row is not part of a rollup.
                            rollupDic.Add("TKontodaten", tKontodaten.Id);
                        }
                        catch (Exception e)
                        {
                            Log.Warning("Error occured, rollup order, try again on next order sync");
                            Log.Warning(e);
                            RollUp(wawi, rollupDic, bestellung);
                            onError(new ItemError("Error occured on TKontodaten", true).ToList());
                            return;
                        }
                    }
                }
            }

            //Rechnungsanschrift
            TRechnungsadresse tRechnungsadresse = new TRechnungsadresse()
            {
                Kunde = Convert.ToInt32(tKunde.Id),
                KundenNr = tKunde.KundenNr,
                Firma = bestellung.Kunde.Firma,
                Zusatz = bestellung.Kunde.FirmenZusatz,
                Titel = bestellung.Kunde.Titel,
                Anrede = TextUtils.HasContent(bestellung.Kunde.Anrede) ? bestellung.Kunde.Anrede : String.Empty,
                Vorname = bestellung.Kunde.Vorname,
                Name = bestellung.Kunde.Nachname,
                ZHaenden = bestellung.Kunde.Zhd,
                Tel = bestellung.Kunde.Telefon,
                Mobil = bestellung.Kunde.Mobil,
                Fax = bestellung.Kunde.Fax,
                Mail = bestellung.Kunde.Email,
                Strasse = bestellung.Kunde.Adresse.Straße + (TextUtils.HasContent(bestellung.Kunde.Adresse.Hausnummer) ? " " + bestellung.Kunde.Adresse.Hausnummer : String.Empty),
                PLZ = bestellung.Kunde.Adresse.PLZ,
                Bundesland = bestellung.Kunde.Adresse.Bundesland,
                Ort = bestellung.Kunde.Adresse.Ort,
                Land = bestellung.Kunde.Adresse.Land.Deutsch,
                ISO = bestellung.Kunde.Adresse.Land.Iso2,
                AdressZusatz = bestellung.Kunde.Adresse.Anmerkung
            };

            try
            {
                // Unlike the delivery address, a billing address row is inserted for every order
                // and never reused. It copies the customer data from the order, not from the
                // stored customer row.
                wawi.Insert(tRechnungsadresse);
                rollupDic.Add("TRechnungsadresse", tRechnungsadresse.Id);
            }
            catch (Exception e)
            {
                Log.Warning("Error occured, rollup order, try again on next order sync");
                Log.Warning(e);
                RollUp(wawi, rollupDic, bestellung);
                // At this point rollupDic may hold the customer, the two customer attributes and
                // the account row, and RollUp receives all of them.
                onError(new ItemError("Error occured on TRechnungsadresse", true).ToList());
                return;
            }
            // The log text relies on the ToString of the order's customer object.
            Log.Info("Created Rechnungsadresse (" + bestellung.Kunde + ")");

            //Kundendaten
            TAdresse tAdresse;
            // A delivery address row is reused only if every field matches the stored values. Null
            // values are compared as empty strings, so the defaults used for a new row have to
            // match the defaults used in this lookup.
            if (bestellung.Lieferanschrift != null)
            {
                // Looks for an existing customer delivery address. A match is reused and nothing
                // is inserted.
                tAdresse = wawi.Select<TAdresse>()
                .Where(TAdresse.Columns.Kunde, tKunde.Id)
                .Where(TAdresse.Columns.Firma, bestellung.Lieferanschrift.Firma ?? String.Empty)
                .Where(TAdresse.Columns.Zusatz, bestellung.Lieferanschrift.FirmenZusatz ?? String.Empty)
                .Where(TAdresse.Columns.Anrede, bestellung.Lieferanschrift.Anrede ?? String.Empty)
                .Where(TAdresse.Columns.Titel, bestellung.Lieferanschrift.Titel ?? String.Empty)
                .Where(TAdresse.Columns.Vorname, bestellung.Lieferanschrift.Vorname ?? String.Empty)
                .Where(TAdresse.Columns.Name, bestellung.Lieferanschrift.Nachname ?? String.Empty)
                .Where(TAdresse.Columns.Strasse, bestellung.Lieferanschrift.Adresse != null ? (bestellung.Lieferanschrift.Adresse.Straße ?? String.Empty) + (bestellung.Lieferanschrift.Adresse.Hausnummer != null ? " " + bestellung.Lieferanschrift.Adresse.Hausnummer : String.Empty) : String.Empty)
                .Where(TAdresse.Columns.PLZ, bestellung.Lieferanschrift.Adresse.PLZ ?? String.Empty)
                .Where(TAdresse.Columns.Ort, bestellung.Lieferanschrift.Adresse.Ort ?? String.Empty)
                .Where(TAdresse.Columns.Bundesland, bestellung.Lieferanschrift.Adresse.Bundesland ?? String.Empty)
                .Where(TAdresse.Columns.Land, bestellung.Lieferanschrift.Adresse.Land != null ? bestellung.Lieferanschrift.Adresse.Land.Deutsch : bestellung.Kunde.Adresse.Land.Deutsch)
                .Where(TAdresse.Columns.ISO, bestellung.Lieferanschrift.Adresse.Land != null ? bestellung.Lieferanschrift.Adresse.Land.Iso2 : bestellung.Kunde.Adresse.Land.Iso2)
                .Where(TAdresse.Columns.Tel, bestellung.Lieferanschrift.Telefon ?? String.Empty)
                .Where(TAdresse.Columns.Mobil, bestellung.Lieferanschrift.Mobil ?? String.Empty)
                .Where(TAdresse.Columns.Fax, bestellung.Lieferanschrift.Fax ?? String.Empty)
                .Where(TAdresse.Columns.AdressZusatz, bestellung.Lieferanschrift.Adresse.Anmerkung ?? String.Empty)
                .Where(TAdresse.Columns.PostID, String.Empty)
                        .Where(TAdresse.Columns.Mail, bestellung.Lieferanschrift.Email ?? bestellung.Kunde.Email ?? String.Empty)
                .ExecuteFirst();

                // If nothing matches, a new customer address row is inserted with the same
                // null-to-empty defaults for names, street, postcode and city.
                if (tAdresse == null)
                {
                    tAdresse = new TAdresse()
                    {
                        Kunde = Convert.ToInt32(tKunde.Id),
                        InetAdresse = 0,
                        Firma = bestellung.Lieferanschrift.Firma ?? String.Empty,
                        Zusatz = bestellung.Lieferanschrift.FirmenZusatz,
                        Titel = bestellung.Lieferanschrift.Titel,
                        Anrede = bestellung.Lieferanschrift.Anrede ?? String.Empty,
                        Vorname = bestellung.Lieferanschrift.Vorname ?? String.Empty,
                        Name = bestellung.Lieferanschrift.Nachname ?? String.Empty,
                        Tel = bestellung.Lieferanschrift.Telefon,
                        Mobil = bestellung.Lieferanschrift.Mobil,
                        Fax = bestellung.Lieferanschrift.Fax,
                        Strasse = (bestellung.Lieferanschrift.Adresse.Straße ?? String.Empty) + (bestellung.Lieferanschrift.Adresse.Hausnummer != null ? " " + bestellung.Lieferanschrift.Adresse.Hausnummer : String.Empty),
                        PLZ = bestellung.Lieferanschrift.Adresse.PLZ ?? String.Empty,
                        Ort = bestellung.Lieferanschrift.Adresse.Ort ?? String.Empty,
                        Bundesland = bestellung.Lieferanschrift.Adresse.Bundesland ?? String.Empty,
                        Land = bestellung.Lieferanschrift.Adresse.Land != null ? bestellung.Lieferanschrift.Adresse.Land.Deutsch : String.Empty,
                        ISO = bestellung.Lieferanschrift.Adresse.Land != null ? bestellung.Lieferanschrift.Adresse.Land.Iso2 : String.Empty,
                        AdressZusatz = bestellung.Lieferanschrift.Adresse.Anmerkung ?? String.Empty,
                        PostID = String.Empty,
                        Mail = bestellung.Lieferanschrift.Email ?? bestellung.Kunde.Email
                    };
                    try
                    {
                        wawi.Insert(tAdresse);
                        // The key is added only when a row was inserted, so a reused address stays
                        // out of the rollup.
                        rollupDic.Add("TAdresse", tAdresse.Id);
                    }
                    catch (Exception e)
                    {
                        Log.Warning("Error occured, rollup order, try again on next order sync");
                        Log.Warning(e);
                        RollUp(wawi, rollupDic, bestellung);
                        onError(new ItemError("Error occured on TAdresse", true).ToList());
                        // The billing address is already in rollupDic here, so a failure on the
                        // customer address also removes the billing row.
                        return;
                    }
                    Log.Info("Created Kundendetails Lieferadresse (" + bestellung.Lieferanschrift + ")");
                }
            }

            //Bestellungs Lieferadresse
            TLieferadresse tLieferadresse;
            // A new order delivery address is inserted for every order, even when the customer
            // address above was reused. Without a separate delivery address the billing data is
            // copied.
            if (bestellung.Lieferanschrift != null)
            {
                // The country falls back to the billing country. The address supplement takes Zhd
                // when it has content, otherwise the address note.
                tLieferadresse = new TLieferadresse()
                {
                    Kunde = Convert.ToInt32(tKunde.Id),
                    Firma = bestellung.Lieferanschrift.Firma,
                    Zusatz = bestellung.Lieferanschrift.FirmenZusatz,
                    Titel = bestellung.Lieferanschrift.Titel,
                    Anrede = TextUtils.HasContent(bestellung.Lieferanschrift.Anrede) ? bestellung.Lieferanschrift.Anrede : String.Empty,
                    Vorname = bestellung.Lieferanschrift.Vorname,
                    Name = bestellung.Lieferanschrift.Nachname,
                    Tel = bestellung.Lieferanschrift.Telefon,
                    Mobil = bestellung.Lieferanschrift.Mobil,
                    Fax = bestellung.Lieferanschrift.Fax,
                    Mail = bestellung.Lieferanschrift.Email ?? bestellung.Kunde.Email,
                    Strasse = bestellung.Lieferanschrift.Adresse.Straße + (TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Hausnummer) ? " " + bestellung.Lieferanschrift.Adresse.Hausnummer : String.Empty),
                    PLZ = bestellung.Lieferanschrift.Adresse.PLZ,
                    Ort = bestellung.Lieferanschrift.Adresse.Ort,
                    Bundesland = bestellung.Lieferanschrift.Adresse.Bundesland,
                    Land = bestellung.Lieferanschrift.Adresse.Land != null ? bestellung.Lieferanschrift.Adresse.Land.Deutsch : bestellung.Kunde.Adresse.Land.Deutsch,
                    ISO = bestellung.Lieferanschrift.Adresse.Land != null ? bestellung.Lieferanschrift.Adresse.Land.Iso2 : bestellung.Kunde.Adresse.Land.Iso2,
                    AdressZusatz = TextUtils.HasContent(bestellung.Lieferanschrift.Zhd) ? bestellung.Lieferanschrift.Zhd : bestellung.Lieferanschrift.Adresse.Anmerkung
                };
            }
            else
            {
                // Without a delivery address the billing fields are copied, so the billing and
                // delivery rows carry the same data.
                tLieferadresse = new TLieferadresse()
                {
                    Kunde = Convert.ToInt32(tKunde.Id),
                    Firma = bestellung.Kunde.Firma,
                    Zusatz = bestellung.Kunde.FirmenZusatz,
                    Titel = bestellung.Kunde.Titel,
                    Anrede = TextUtils.HasContent(bestellung.Kunde.Anrede) ? bestellung.Kunde.Anrede : String.Empty,
                    Vorname = bestellung.Kunde.Vorname,
                    Name = bestellung.Kunde.Nachname,
                    Tel = bestellung.Kunde.Telefon,
                    Mobil = bestellung.Kunde.Mobil,
                    Fax = bestellung.Kunde.Fax,
                    Mail = bestellung.Kunde.Email,
                    Strasse = bestellung.Kunde.Adresse.Straße + (TextUtils.HasContent(bestellung.Kunde.Adresse.Hausnummer) ? " " + bestellung.Kunde.Adresse.Hausnummer : String.Empty),
                    PLZ = bestellung.Kunde.Adresse.PLZ,
                    Ort = bestellung.Kunde.Adresse.Ort,
                    Bundesland = bestellung.Kunde.Adresse.Bundesland,
                    Land = bestellung.Kunde.Adresse.Land.Deutsch,
                    ISO = bestellung.Kunde.Adresse.Land.Iso2,
                    AdressZusatz = bestellung.Kunde.Adresse.Anmerkung
                };
            }

            try
            {
                // The order header below needs the IDs of this row and of the billing row, so both
                // inserts must succeed first.
                wawi.Insert(tLieferadresse);
                rollupDic.Add("TLieferadresse", tLieferadresse.Id);
            }
            catch (Exception e)
            {
                Log.Warning("Error occured, rollup order, try again on next order sync");
                Log.Warning(e);
                RollUp(wawi, rollupDic, bestellung);
                onError(new ItemError("Error occured on TLieferadresse", true).ToList());
                // rollupDic now holds every customer-side row inserted so far, including both
                // address rows of this order.
                return;
            }

            Log.Info("Created Bestellung Lieferadresse (" + bestellung.Lieferanschrift + ")");

            //Sprache
            Sprache tSprache = shopSettings.Language ?? TSpracheUsed.GetStandard(wawi);
            // A language from the settings that has no inventory ID is replaced by the standard
            // language.
            if (tSprache.WawiId == 0)
            {
                // The standard language is also used when the settings name no language at all.
                tSprache = TSpracheUsed.GetStandard(wawi);
            }

            //Text Rechnung
            TText tText = wawi.Select<TText>()
                .Where(TText.Columns.Type, "B")
                .Where(TText.Columns.Aktiv, "Y")
                .ExecuteFirst() ?? wawi.Select<TText>()
                    .Where(TText.Columns.Type, "B")
                    .Where(TText.Columns.Aktiv, "N")
                    .ExecuteFirst() ?? wawi.Select<TText>()
                        .Where(TText.Columns.Type, " ")
                        .Where(TText.Columns.Aktiv, "Y")
                        .ExecuteFirst() ?? wawi.Select<TText>()
                            .Where(TText.Columns.Type, " ")
                            .Where(TText.Columns.Aktiv, "N")
                            .ExecuteFirst() ?? wawi.Select<TText>()
                                .Where(TText.Columns.Type, "A")
                                .Where(TText.Columns.Aktiv, "Y")
                                .ExecuteFirst() ?? wawi.Select<TText>()
                                    .Where(TText.Columns.Type, "A")
                                    .Where(TText.Columns.Aktiv, "N")
                                    .ExecuteFirst();

            //Auftrag
            String bestellNummer = String.Empty;

            //AuftragsNummer ermitteln
            String inetBestellNummer = null;
            // With marketplace order IDs enabled, the order number is the shop order ID,
            // optionally followed by the marketplace name; shop ID "123" from Real gives "123
            // Real". Otherwise the shop ID, with the same optional suffix, goes into the external
            // number field and the order number comes from the inventory's number sequence.
            if (useUseMarketplaceOrderId)
            {
                // In this branch the external number always holds the plain shop order ID.
                inetBestellNummer = bestellung.ShopId;
                if (useUseMarketplaceOrderIdStrategy)
                {
                    // For example, shop order ID "4711" from Tradoria gives order number "4711
                    // Rakuten".
                    bestellNummer = String.Format("{0} {1}", bestellung.ShopId, parsedMarketplaceTitle);
                }
                else
                {
                    bestellNummer = bestellung.ShopId;
                }
            }
            else
            {
                if (useUseMarketplaceOrderIdStrategy)
                {
                    // With the strategy set, the suffixed ID goes into the external number
                    // instead, and the order number comes from the sequence below.
                    inetBestellNummer = String.Format("{0} {1}", bestellung.ShopId, parsedMarketplaceTitle);
                }
                else
                {
                    inetBestellNummer = bestellung.ShopId;
                }

                // The stored procedure provides the next order number. Only if it returns nothing
                // is the running number table read directly.
                bestellNummer = Procedures.Wawi.GetNextNummer(wawi, "Auftrag", tBenutzer.Firma, false);
                // Only an empty result from the procedure leads to reading the running number
                // table directly.
                if (!TextUtils.HasContent(bestellNummer))
                {
                    TLaufendeNummern tLaufendeNummern;
                    // If this lookup with the configured company throws, the catch below repeats
                    // the search with the company of the connector user.
                    try
                    {
                        // The running number for the configured company is tried first, then the
                        // one for company 0. If the configured value cannot be used, the company
                        // of the connector user is tried instead.
                        tLaufendeNummern = wawi.Select<TLaufendeNummern>()
                            .Where(TLaufendeNummern.Columns.Name, "Auftrag")
                            .Where(TLaufendeNummern.Columns.Firma, shopSettings.JtlAccess.Company)
                            .ExecuteFirst() ?? wawi.Select<TLaufendeNummern>()
                                .Where(TLaufendeNummern.Columns.Name, "Auftrag")
                                .Where(TLaufendeNummern.Columns.Firma, 0)
                                .ExecuteFirst();
                    }
                    catch
                    {
                        // The fallback search also ends with company 0 as the last resort.
                        tLaufendeNummern = wawi.Select<TLaufendeNummern>()
                            .Where(TLaufendeNummern.Columns.Name, "Auftrag")
                            .Where(TLaufendeNummern.Columns.Firma, tBenutzer.Firma)
                            .ExecuteFirst() ?? wawi.Select<TLaufendeNummern>()
                                .Where(TLaufendeNummern.Columns.Name, "Auftrag")
                                .Where(TLaufendeNummern.Columns.Firma, 0)
                                .ExecuteFirst();
                    }

                    if (tLaufendeNummern != null)
                    {
                        // The order number is the prefix, the current number and the suffix joined
                        // together, and the stored counter is then advanced by one. If no running
                        // number row exists, the order number stays empty.
                        bestellNummer = String.Concat(tLaufendeNummern.Prefix, tLaufendeNummern.Nummer, tLaufendeNummern.Suffix);
                        // For example, prefix "AU", number 1000 and an empty suffix give "AU1000",
                        // and the stored counter becomes 1001 for the next order.
                        tLaufendeNummern.Nummer++;
                        // The counter update is written at once and is not recorded in rollupDic.
                        wawi.Update(tLaufendeNummern).Execute();
                    }
                }
            }

            //Firma
            Int32 firmenID = 0;
            try
            {
                // A company ID that does not convert leaves firmenID at 0, which skips the tax
                // country lookup below.
                firmenID = Convert.ToInt32(shopSettings.JtlAccess.Company);
            }
            catch
            {}

            //Berechnung der Gewichte zur Position
            foreach (Artikel artikel in bestellung.Artikel)
            {
                // The item weights have to be loaded before the default shipping method is chosen
                // and before the items are written.
                LoadArtikelWeights(wawi, Shop, artikel, shopSettings);
            }

            //Standard Versandart holen
            TVersandart defaultVersandart = TVersandart.GetDefaultShipping(wawi, bestellung, shopSettings, unicorn, shop);

            //Shop holen
            Int32 orderAsShop = 0;
            // The whole shop check is wrapped, so a failing query only logs and leaves orderAsShop
            // at 0.
            try
            {
                // A configured shop ID that no longer exists is reset to 0 and saved back, so
                // later orders skip the stale ID. Saving errors are swallowed.
                if (wawi.Select<TShop>().Where(TShop.Columns.ID, shopSettings.OrderAsShop).ExecuteFirst() != null)
                {
                    // Only a shop ID that exists in the inventory database is written onto the
                    // order.
                    orderAsShop = Convert.ToInt32(shopSettings.OrderAsShop);
                }
                else
                {
                    // The stale ID is replaced by 0 in memory first, so this order uses 0 even if
                    // saving fails.
                    shopSettings.OrderAsShop = 0;
                    ExceptionUtils.DoCatched(() =>
                        {
                            SettingsConnector.SaveSettings(unicorn, "JTLConnector", shop, shopSettings, true);
                        }
                    );
                }
            }
            catch (Exception Exception)
            {
                Log.Warning(Exception);
            }

            //Steuer Land holen
            TFirmaUstIdNr tFirmaUstIdNr = null;
            try
            {
                // A company ID of 0 means no usable company. The order then keeps the default tax
                // country DE and an empty VAT ID.
                if (firmenID > 0)
                {
                    TFirma tFirma = wawi.Select<TFirma>().Where(TFirma.Columns.ID, firmenID).ExecuteFirst();
                    if (tFirma != null)
                    {
                        //sicherung
                        String TaxCountryIso = "DE";
                        // For example, a company whose ISO column holds "AT" uses "AT". One with
                        // only a country name uses the ISO code that Land.GetLand finds for it,
                        // and otherwise DE stays.
                        if (TextUtils.HasContent(tFirma.LandISO))
                        {
                            TaxCountryIso = tFirma.LandISO;
                        }
                        else
                        {
                            Land countrySource = Land.GetLand(tFirma.Land);
                            if (countrySource != null)
                            {
                                TaxCountryIso = countrySource.Iso2;
                            }
                        }

                        // This finds the VAT ID row of the company for that tax country. If none
                        // exists, tFirmaUstIdNr stays null and the order gets DE and an empty VAT
                        // ID.
                        tFirmaUstIdNr = wawi.Select<TFirmaUstIdNr>().Where(TFirmaUstIdNr.Columns.Firma, tFirma.Id)
                            .Where(TFirmaUstIdNr.Columns.LandISO, TaxCountryIso)
                            .ExecuteFirst();
                    }
                }
            }
            catch (Exception Exception)
            {
                Log.Warning(Exception);
            }

            // Zusatzgewicht
            Decimal zusatzGewicht = 0;
            // An extra weight that cannot be converted is silently ignored, and the extra weight
            // stays 0.
            String zusatzGewichtString = TOptions.GetValue(wawi, "Zusatzgewicht");
            // An empty option leaves the extra weight at 0 without any conversion attempt.
            if (TextUtils.HasContent(zusatzGewichtString))
            {
                ExceptionUtils.DoCatched(() =>
                    {
                        // Convert.ToDecimal reads the string with the current culture, so the
                        // decimal separator in the option has to match it.
                        zusatzGewicht = Convert.ToDecimal(zusatzGewichtString);
                    }
                );
            }

            //Ampel Color
            Int64 color = shopSettings.OrderColor;
            try
            {
                // When the conversion fails, the raw setting value is kept as the colour.
                color = ColorUtils.ToLong(Convert.ToInt32(shopSettings.OrderColor));
            }
            catch { }

            //Bestellung Color
            TBestellungColor tBestellungColor;
            // Any error in finding or creating the colour row is only logged, and the order keeps
            // the numeric colour value.
            try
            {
                tBestellungColor = null;
                // Colour rows are matched on the numeric colour value alone.
                tBestellungColor = wawi.Select<TBestellungColor>().Where(TBestellungColor.Columns.Color, color).ExecuteFirst();
                // A missing colour row is created so that the order can refer to it. If the insert
                // fails, the order is still written with the colour value.
                if (tBestellungColor == null)
                {
                    try
                    {
                        tBestellungColor = new TBestellungColor()
                        {
                            Color = color,
                            Name = ""
                        };
                        // A colour row inserted here is not added to rollupDic, so it stays if the
                        // order is later rolled back.
                        wawi.Insert(tBestellungColor);
                    }
                    catch (Exception Exception)
                    {
                        Log.Warning(Exception);
                    }
                }
            }
            catch (Exception Exception)
            {
                Log.Warning(Exception);
            }

            //Bestellhinweis
            Int32 tBestellHinweis = 0;
            // The note is copied into a local, so clearing it for the order does not change
            // bestellung.Anmerkung.
            String tAnmerkung = bestellung.Anmerkung;
            try
            {
                // Both the setting and a non-empty note are required; otherwise the note goes onto
                // the order unchanged.
                if (shopSettings.UseBestellHinweisInsteadOfAnmerkung && TextUtils.HasContent(tAnmerkung))
                {
                    ExceptionUtils.DoCatched(() =>
                        {
                            // A failure inside CreateNewBestellHinweis is swallowed and leaves the
                            // hint ID at 0.
                            tBestellHinweis = Convert.ToInt32(TBestellHinweis.CreateNewBestellHinweis(wawi, tAnmerkung));
                        }
                    );
                    // The note is cleared only when an order hint was actually created, so that
                    // the text is not stored twice. If creation fails, the text stays in the note.
                    if (tBestellHinweis > 0)
                    {
                        tAnmerkung = String.Empty;
                    }
                }
            }
            catch (Exception Exception)
            {
                Log.Warning(Exception);
            }

            //Auftrag
            TBestellung tBestellung = new TBestellung()
            {
                Status = bestellung.BestellStatus == Status.NichtFreigegeben ? NichtFreigegeben : null,
                InetBestellNr = inetBestellNummer,
                BestellNr = bestellNummer,
                Rechnung_kRechnung = 0, //cRechnungsadresse
                Adresse_kAdresse = 0, //cLieferadresse
                Type = "B",
                Zahlungsziel = tKunde.Zahlungsziel > 0 ? tKunde.Zahlungsziel : einstellungen != null ? einstellungen.Zahlungsziel : 14,
                VersandArt_kVersandArt = (Int32)(defaultVersandart != null ? defaultVersandart.Id : 0),
                Rabatt = 0,
                InetBestellung = 0,
                Beschreibung = "N",
                Inet = "N",
                BestellHinweis = tBestellHinweis,
                Shop = orderAsShop,
                Logistik = 0,
                Gutschein = 0,
                IGL = 0,
                UStFrei = 0,
                Skonto = 0,
                Color = Convert.ToInt32(color),
                Storno = 0,
                ZahlungsTyp = 0,
                HatUpload = 0,
                ZusatzGewicht = zusatzGewicht,
                Waehrung = MapWaehrung(bestellung.Waehrung),
                ZahlungsArt = (Int32)tZahlungsart.Id,
                VersandBruttoPreis = bestellung.Versandkosten,
                Erstellt = bestellung.Bestelldatum,
                Bezahlt = Paid ? DateTime.Now : default(DateTime?),
                RechnungsAdresse = Convert.ToInt32(tRechnungsadresse.Id),
                LieferAdresse = Convert.ToInt32(tLieferadresse.Id),
                Anmerkung = tAnmerkung,
                Platform = PlatformDraderel,
                Firma = firmenID,
                Benutzer_kBenutzer = (Int32)tBenutzer.Id,
                Kunde_kKunde = Convert.ToInt32(tKunde.Id),
                UserName = (bestellung.Kunde != null ? (bestellung.Kunde.Benutzername ?? bestellung.Kunde.Kundennummer) : null) ?? String.Empty,
                Sprache = tSprache != null ? Convert.ToInt32(tSprache.WawiId) : 0,
                Text_kText = Convert.ToInt32(tText != null ? tText.Id : 1),
                Faktor = 1,
                KomplettAusgeliefert = false,
                VersandlandISO = tFirmaUstIdNr != null ? (TextUtils.HasContent(tFirmaUstIdNr.LandISO) ? tFirmaUstIdNr.LandISO : "DE") : "DE",
                UstId = tFirmaUstIdNr != null ? (TextUtils.HasContent(tFirmaUstIdNr.UstId) ? tFirmaUstIdNr.UstId : String.Empty) : String.Empty,
                Premium = false
            };

            //Korrigierte Adresse
            if (bestellung.LieferanschriftOriginal != null && TextUtils.HasContent(bestellung.LieferanschriftChanges))
            {
                // A status already set for an order that is not released gets the correction text
                // appended after a space. Otherwise the correction text becomes the whole status.
                tBestellung.Status = tBestellung.Status != null ? tBestellung.Status + " Adresse durch unicorn 2 korrigiert." : "Adresse durch unicorn 2 korrigiert.";
            }

            try
            {
                // The order header is created through the stored procedure wrapper. The Id read
                // right after is what the positions, attributes and payments refer to.
                Procedures.Wawi.BestellungAnlegen(wawi, tBestellung);
                rollupDic.Add("TBestellung", tBestellung.Id);
            }
            catch (Exception e)
            {
                Log.Warning("Error occured, rollup order, try again on next order sync");
                Log.Warning(e);
                RollUp(wawi, rollupDic, bestellung);
                // A failure here rolls back every customer and address row of this order, because
                // none of them is useful without the header.
                onError(new ItemError("Error occured on TBestellung", true).ToList());
                return;
            }

            // WawiId has to be set before the attributes below, because they refer to the order
            // through it.
            bestellung.WawiId = tBestellung.Id;
            // The order number is copied back as well. When the procedure and the running number
            // table both give nothing, it is still empty here.
            bestellung.WawiAuftragsNummer = bestellNummer;

            //Marketplace Attribut aufschreiben
            TBestellungAttribute bestellungAttributMarktplatz = new TBestellungAttribute()
            {
                Bestellung = bestellung.WawiId,
                Name = MarktplatzAttribut,
                Value = parsedMarketplaceTitle
            };

            try
            {
                // Every order gets the Marktplatz attribute with the mapped marketplace name.
                // Unlike the customer attribute, it holds a single name.
                wawi.Insert(bestellungAttributMarktplatz);
                rollupDic.Add("TBestellungAttribute", bestellungAttributMarktplatz.Id);
            }
            catch (Exception e)
            {
                Log.Warning("Error occured, rollup order, try again on next order sync");
                Log.Warning(e);
                RollUp(wawi, rollupDic, bestellung);
                // From here on a rollup also covers the order header, so a failed attribute insert
                // leaves no partial order behind.
                onError(new ItemError("Error occured on TBestellungAttribute", true).ToList());
                return;
            }

            //Original Re E-Mail
            if (bestellung.MailReOriginal != null && TextUtils.HasContent(bestellung.MailReOriginal))
            {
                // Long mail texts are cut to 4000 characters before they are stored.
                TBestellungAttribute bestellungAttributOriginalReMail = new TBestellungAttribute()
                {
                    Bestellung = bestellung.WawiId,
                    Name = MailReOriginalAttribut,
                    Value = TextUtils.Cut(bestellung.MailReOriginal, 4000, Points.End)
                };

                try
                {
                    wawi.Insert(bestellungAttributOriginalReMail);
                    // A failed rollupDic.Add is swallowed here, so the inserted row stays but is
                    // not part of a later rollup.
                    ExceptionUtils.DoCatched(() =>
                        {
                            rollupDic.Add("TBestellungAttributeOriginalReMail", bestellungAttributOriginalReMail.Id);
                        }
                    );
                }
                catch (Exception e)
                {
                    Log.Warning("Error occured, rollup order, try again on next order sync");
                    Log.Warning(e);
                    RollUp(wawi, rollupDic, bestellung);
                    onError(new ItemError("Error occured on TBestellungAttributeOriginalReMail", true).ToList());
                    return;
                }
            }

            //Original Li E-Mail
            if (bestellung.MailLiOriginal != null && TextUtils.HasContent(bestellung.MailLiOriginal))
            {
                TBestellungAttribute bestellungAttributOriginalLiMail = new TBestellungAttribute()
                {
                    Bestellung = bestellung.WawiId,
                    Name = MailLiOriginalAttribut,
                    Value = TextUtils.Cut(bestellung.MailLiOriginal, 4000, Points.End)
                };

                try
                {
                    wawi.Insert(bestellungAttributOriginalLiMail);
                    ExceptionUtils.DoCatched(() =>
                        {
                            rollupDic.Add("TBestellungAttributeOriginalLiMail", bestellungAttributOriginalLiMail.Id);
                        }
                    );
                }
                catch (Exception e)
                {
                    Log.Warning("Error occured, rollup order, try again on next order sync");
                    Log.Warning(e);
                    RollUp(wawi, rollupDic, bestellung);
                    onError(new ItemError("Error occured on TBestellungAttributeOriginalLiMail", true).ToList());
                    return;
                }
            }

            //Original Anschrift Attribut aufschreiben
            if (bestellung.LieferanschriftOriginal != null && TextUtils.HasContent(bestellung.LieferanschriftChanges))
            {
                // This uses the same condition as the status note above, so the corrected-address
                // status and the two address attributes always appear together.
                TBestellungAttribute bestellungAttributOriginalAdresse = new TBestellungAttribute()
                {
                    Bestellung = bestellung.WawiId,
                    Name = LieferadresseOriginalAttribut,
                    Value = TextUtils.Cut(bestellung.LieferanschriftOriginal.ToString(), 4000, Points.End)
                };

                try
                {
                    wawi.Insert(bestellungAttributOriginalAdresse);
                    rollupDic.Add("TBestellungAttributeOriginalAdresse", bestellungAttributOriginalAdresse.Id);
                }
                catch (Exception e)
                {
                    Log.Warning("Error occured, rollup order, try again on next order sync");
                    Log.Warning(e);
                    RollUp(wawi, rollupDic, bestellung);
                    onError(new ItemError("Error occured on TBestellungAttributeOriginalAdresse", true).ToList());
                    return;
                }

                // The change description is stored next to the original address as a second
                // attribute of the same order.
                TBestellungAttribute bestellungAttributChangesAdresse = new TBestellungAttribute()
                {
                    Bestellung = bestellung.WawiId,
                    Name = LieferadresseChangesAttribut,
                    Value = TextUtils.Cut(bestellung.LieferanschriftChanges, 4000, Points.End)
                };

                try
                {
                    wawi.Insert(bestellungAttributChangesAdresse);
                    rollupDic.Add("TBestellungAttributAddressChanges", bestellungAttributChangesAdresse.Id);
                }
                catch (Exception e)
                {
                    Log.Warning("Error occured, rollup order, try again on next order sync");
                    Log.Warning(e);
                    RollUp(wawi, rollupDic, bestellung);
                    onError(new ItemError("Error occured on TBestellungAttributAddressChanges", true).ToList());
                    return;
                }
            }

            //Für jede Mehrwertsteuer die Anzahl der Positionen zählen
            Dictionary<Steuer, Int32> steuerToAnzahl = new Dictionary<Steuer, Int32>();
            // sort is passed by reference through the item processing, so that the coupons and
            // shipping line continue the same position numbering.
            Int32 sort = 1;

            //Land holen
            Land deliveryCountry = bestellung.Kunde.Adresse.Land;
            // The delivery country is the country of the delivery address when it is set,
            // otherwise the billing country.
            if (bestellung.Lieferanschrift != null && bestellung.Lieferanschrift.Adresse != null && bestellung.Lieferanschrift.Adresse.Land != null) { deliveryCountry = bestellung.Lieferanschrift.Adresse.Land; }

            // The order log text starts with "mit" and collects one entry per item, coupon and
            // shipping line. For example, an item "Mug" with number "A1", shop ID "77" and price
            // 9.5 appends " Mug(A1-77) (9.50 €)," using the current culture's decimal sign.
            String arikellog = "mit";

            // The count logged is the number of items in the order, taken before any position is
            // written.
            Log.Info("Now process {0} articles", bestellung.Artikel.Count);

            // Items are handled in their list order, and sort keeps growing across them.
            foreach (Artikel artikel in bestellung.Artikel)
            {
                try
                {
                    // A failure on any single item rolls back the whole order, including any items
                    // already written.
                    ProcessArtikel(wawi, Shop, artikel, tBestellung, deliveryCountry, ref sort, shopSettings, bestellung);

                    // Building the log text never fails the order, because its errors are
                    // swallowed.
                    ExceptionUtils.DoCatched(() =>
                        {
                            arikellog += String.Format(" {0}({1}{2}) ({3} €),", artikel.Name ?? "", TextUtils.HasContent(artikel.ArtikelNummer) ? artikel.ArtikelNummer + "-" : "", artikel.ShopId ?? "", artikel.Preis.ToString("F"));
                        }
                    );
                }
                catch (Exception e)
                {
                    Log.Warning("Error occured, rollup order, try again on next order sync");
                    Log.Warning(e);
                    RollUp(wawi, rollupDic, bestellung);
                    // A failed item rolls back the header, the attributes and every customer-side
                    // row inserted for this order.
                    onError(new ItemError("Error occured on processing article", true).ToList());
                    return;
                }

                //UArtikel checkAction Remove Active Marker
                foreach (UShop uShop in unicorn.Select<UShop>().Execute())
                {
                    try
                    {
                        // For every shop known to unicorn, the active marker of the sold item is
                        // removed, and that of its parent when it has one. Each call's errors are
                        // ignored, so one shop cannot stop the others or the order.
                        UArtikel.CheckAction(unicorn, uShop, artikel, false, ActionValue.REMOVE_ACTIVE_MARKER, false, false, true, null, "JtlConnector.CreateBestellung");
                    }
                    catch
                    { }
                    try
                    {
                        if (artikel.Parent != null)
                        {
                            UArtikel.CheckAction(unicorn, uShop, artikel.Parent, false, ActionValue.REMOVE_ACTIVE_MARKER, false, false, true, null, "JtlConnector.CreateBestellung");
                        }
                    }
                    catch
                    { }
                }

                // Mehrwertsteuer
                Int32 sortSteuer = steuerToAnzahl.ContainsKey(artikel.MwSt) ? steuerToAnzahl[artikel.MwSt] : 0;
                // Counts the item positions per VAT rate. These counts feed the rate chosen for
                // the coupon and shipping lines.
                steuerToAnzahl[artikel.MwSt] = sortSteuer + 1;
            }

            //Last check for bestellung_kbestellung > 0
            if (wawi.AggregateFunction<TBestellpos>().Where(TBestellpos.Columns.Bestellung_kBestellung, bestellung.WawiId).Count(TBestellpos.Columns.ID).ExecuteInt64() == 0)
            {
                // Even when every item step succeeded, an order without a single position row
                // counts as failed and is rolled back.
                Log.Warning("Order got no active positions, rollup order, try again on next order sync");
                RollUp(wawi, rollupDic, bestellung);
                onError(new ItemError("Order got no active positions", true).ToList());
                return;
            }

            //Steuersatz rausfinden mit der höchsten Wahrscheinlichkeit
            Steuer haeufigsteSteuer = null;
            // This pass picks the highest rate among the item rates. It sets the tie-breaker for
            // the next pass.
            foreach (Steuer s in steuerToAnzahl.Keys)
            {
                //Falls leer nehme den ersten Steuersatz
                if (haeufigsteSteuer == null)
                {
                    // The first rate met is the start value, and the Dictionary's key order
                    // decides which rate that is.
                    haeufigsteSteuer = s;
                    continue;
                }

                //Falls der Satz höher ist
                if (s.Satz > haeufigsteSteuer.Satz)
                {
                    haeufigsteSteuer = s;
                    continue;
                }
            }

            //Danach den Steuersatz mit den meisten Positionen nehmen
            foreach (Steuer s in steuerToAnzahl.Keys)
            {
                //Falls leer nehme den ersten Steuersatz
                if (haeufigsteSteuer == null)
                {
                    haeufigsteSteuer = s;
                    continue;
                }

                //Falls der jeweilige Wert mehr Positionen hat
                if (steuerToAnzahl[s] > steuerToAnzahl[haeufigsteSteuer])
                {
                    // Only strictly more positions replace the current choice, so on a tie the
                    // highest rate from the first pass stays. For example, counts 7%:2 and 19%:2
                    // give 19%, while 7%:3 and 19%:2 give 7%.
                    haeufigsteSteuer = s;
                    continue;
                }
            }

            // Coupon Position haben
            foreach (Gutschein coupon in bestellung.Gutscheine)
            {
                // A coupon code of "Rabatt" becomes a plain discount line. Any other code is
                // labelled with the code, and a missing code gives just "Coupon".
                String couponAnmerkung = coupon.Code != null ? coupon.Code.Equals("Rabatt") ? "Rabatt" : "Coupon - Code: " + coupon.Code : "Coupon";

                // A coupon becomes a position of type 4 with the discount as a negative gross
                // price. For example, a coupon worth 5 gives a price of -5 at the chosen rate, or
                // at Steuer.MwSt19 when no rate was found. sort++ gives each coupon its own number
                // and leaves the next number for shipping.
                TBestellpos tBestellposCoupon = new TBestellpos()
                {
                    Artikel_kArtikel = 0,
                    Bestellung_kBestellung = Convert.ToInt32(tBestellung.Id),
                    VKPreis = -coupon.Rabatt,
                    MwSt = (haeufigsteSteuer ?? Steuer.MwSt19).Satz,
                    Anzahl = 1,
                    String = couponAnmerkung,
                    //Optional
                    Rabatt = 0,
                    VKNetto = CalcNetto(-coupon.Rabatt, (haeufigsteSteuer ?? Steuer.MwSt19).Satz),
                    ArtNr = null,
                    Type = 4,
                    Hinweis = coupon.Bemerkung,
                    HatUpload = 0,
                    Unique = null,
                    Konfigitem = 0,
                    Dropshipping = 0,
                    EKNetto = 0,
                    OrderItemId = null,
                    ItemID = null,
                    TransactionID = null,
                    AmazonBestellungPos = 0,
                    Sort = sort++,
                    BestellStueckliste = 0,
                    StringStandard = couponAnmerkung//cStringStandard
                };

                try
                {
                    Procedures.Wawi.BestellposAnlegen(wawi, tBestellposCoupon);
                    // Assigning through the indexer, unlike Add, does not throw on a second
                    // coupon. Each coupon replaces the ID stored under this key.
                    rollupDic["TBestellposCoupon"] = tBestellposCoupon.Id;
                    ExceptionUtils.DoCatched(() =>
                        {
                            arikellog += String.Format(" {0} ({1} €),", tBestellposCoupon.String, tBestellposCoupon.VKPreis.ToString("F"));
                        }
                    );
                }
                catch (Exception e)
                {
                    Log.Warning("Error occured, rollup order, try again on next order sync");
                    Log.Warning(e);
                    RollUp(wawi, rollupDic, bestellung);
                    // A failed coupon rolls back the whole order, including the item positions
                    // written before it.
                    onError(new ItemError("Error occured on tBestellposCoupon", true).ToList());
                    return;
                }
            }

            // Versandkosten anlegen als Artikel
            String versandName = !TextUtils.HasContent(bestellung.VersandDienstleister) ? "Versand" : "Versand (" + bestellung.VersandDienstleister + ")";
            try
            {
                // A named default shipping method overrides the carrier text. Otherwise carrier
                // "DHL" gives "Versand (DHL)", and no carrier gives "Versand".
                if (defaultVersandart != null && TextUtils.HasContent(defaultVersandart.Name))
                {
                    versandName = defaultVersandart.Name;
                }
            }
            catch (Exception Exception)
            {
                Log.Warning(Exception);
            }

            // Download orders get no shipping position at all.
            if (!bestellung.IsDownload)
            {
                // The shipping position takes the gross shipping cost, type 2 and the current sort
                // value without advancing it, so it comes last. It is written even when the cost
                // is zero.
                TBestellpos tBestellposVersand = new TBestellpos()
                {
                    Artikel_kArtikel = 0, //cArtNr
                    Bestellung_kBestellung = Convert.ToInt32(tBestellung.Id),
                    VKPreis = bestellung.Versandkosten,
                    MwSt = (haeufigsteSteuer ?? Steuer.MwSt19).Satz,
                    Anzahl = 1,
                    String = versandName,

                    //Optional
                    Rabatt = 0,
                    VKNetto = CalcNetto(bestellung.Versandkosten, (haeufigsteSteuer ?? Steuer.MwSt19).Satz),
                    ArtNr = null,
                    Type = 2,
                    Hinweis = null,
                    HatUpload = 0,
                    Unique = null,
                    Konfigitem = 0,
                    Dropshipping = 0,
                    EKNetto = 0,
                    OrderItemId = null,
                    ItemID = null,
                    TransactionID = null,
                    AmazonBestellungPos = 0,
                    Sort = sort,
                    BestellStueckliste = 0,
                    StringStandard = versandName//cStringStandard
                };

                try
                {
                    Procedures.Wawi.BestellposAnlegen(wawi, tBestellposVersand);
                    // Each order has at most one shipping line, so Add never meets this key twice.
                    rollupDic.Add("TBestellposVersand", tBestellposVersand.Id);
                    ExceptionUtils.DoCatched(() =>
                        {
                            arikellog += String.Format(" {0} ({1} €)", tBestellposVersand.String, tBestellposVersand.VKPreis.ToString("F"));
                        }
                    );
                }
                catch (Exception e)
                {
                    Log.Warning("Error occured, rollup order, try again on next order sync");
                    Log.Warning(e);
                    RollUp(wawi, rollupDic, bestellung);
                    // Any failure up to and including the shipping line leaves no row of this
                    // order in place once RollUp has run.
                    onError(new ItemError("Error occured on TBestellposVersand", true).ToList());
                    return;
                }
            }

            // Order Log
            TLog.OrderAdded(wawi, bestellung, arikellog);

            // Zahlung
            if (settings.ZahlungUebernehmen)
            {
                // A full payment records the total order amount. A partial payment, which requires
                // a positive value, records only the partial amount.
                if (Paid)
                {
                    // The amount is the order total before the currency conversion further down.
                    // The date falls back to now when the order has no date.
                    TZahlung tZahlung = new TZahlung()
                    {
                        Datum = bestellung.Bestelldatum ?? DateTime.Now,
                        Betrag = bestellung.Gesammtkosten,
                        Bestellung = Convert.ToInt32(tBestellung.Id),
                        Anzahlung = 0,
                        Hinweis = null,
                        KeinExport = 0,
                        SKRManuell = null,
                        Name = tZahlungsart.Name,
                        Zahlungsart = Convert.ToInt32(tZahlungsart.Id),
                        Benutzer = Convert.ToInt32(TBenutzer.GetOrCreateUnicornBenutzer(wawi, unicorn, shop).Id)
                    };

                    // The marketplace transaction ID is copied only when it has content.
                    if (TextUtils.HasContent(bestellung.ZahlungsTransactionId))
                    {
                        tZahlung.ExternalTransactionId = bestellung.ZahlungsTransactionId;
                    }

                    try
                    {
                        // A payment is skipped if one with the same order, amount and payment
                        // method already exists.
                        if (wawi.Select<TZahlung>()
                                .Where(TZahlung.Columns.Bestellung, tZahlung.Bestellung)
                                .Where(TZahlung.Columns.Betrag, tZahlung.Betrag)
                                .Where(TZahlung.Columns.Zahlungsart, tZahlung.Zahlungsart)
                                .ExecuteFirst() == null)
                        {
                            // If a payment with the same order, amount and method already exists,
                            // nothing is inserted and nothing is added to rollupDic.
                            wawi.Insert(tZahlung);
                            rollupDic.Add("TZahlung", tZahlung.Id);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warning("Error occured, rollup order, try again on next order sync");
                        Log.Warning(e);
                        RollUp(wawi, rollupDic, bestellung);
                        // A failed payment insert discards the complete order, positions included,
                        // so the next sync can write it again from scratch.
                        onError(new ItemError("Error occured on TZahlung", true).ToList());
                        return;
                    }
                }
                else if (bestellung.TeilPaid && bestellung.TeilPaidWert > 0)
                {
                    // A partial payment uses the same row shape as the full payment, with
                    // TeilPaidWert as the amount.
                    TZahlung tZahlung = new TZahlung()
                    {
                        Datum = bestellung.Bestelldatum ?? DateTime.Now,
                        Betrag = bestellung.TeilPaidWert,
                        Bestellung = Convert.ToInt32(tBestellung.Id),
                        Anzahlung = 0,
                        Hinweis = null,
                        KeinExport = 0,
                        SKRManuell = null,
                        Name = tZahlungsart.Name,
                        Zahlungsart = Convert.ToInt32(tZahlungsart.Id),
                        Benutzer = Convert.ToInt32(TBenutzer.GetOrCreateUnicornBenutzer(wawi, unicorn, shop).Id)
                    };

                    if (TextUtils.HasContent(bestellung.ZahlungsTransactionId))
                    {
                        tZahlung.ExternalTransactionId = bestellung.ZahlungsTransactionId;
                    }

                    try
                    {
                        if (wawi.Select<TZahlung>()
                                .Where(TZahlung.Columns.Bestellung, tZahlung.Bestellung)
                                .Where(TZahlung.Columns.Betrag, tZahlung.Betrag)
                                .Where(TZahlung.Columns.Zahlungsart, tZahlung.Zahlungsart)
                                .ExecuteFirst() == null)
                        {
                            wawi.Insert(tZahlung);
                            // Only one of the two payment branches runs, so the shared TZahlung
                            // key is added at most once.
                            rollupDic.Add("TZahlung", tZahlung.Id);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warning("Error occured, rollup order, try again on next order sync");
                        Log.Warning(e);
                        RollUp(wawi, rollupDic, bestellung);
                        onError(new ItemError("Error occured on TZahlung", true).ToList());
                        return;
                    }
                }

                // ORDER_SET_PAID
                TLog.OrderSetPaid(wawi, bestellung, "[1]");
            }

            //Securitycodes
            if (bestellung.ZahlungsartIstLastschrift || bestellung.ZahlungsartIstKreditkarte)
            {
                if (bestellung.ZahlungDaten != null)
                {
                    // The payment info row copies the masked card number and the starred CVV from
                    // the masking step, linked to the new order and to the order's source shop.
                    TInetzahlungsinfo tInetzahlungsinfo = new TInetzahlungsinfo()
                    {
                        Id = 99999,
                        InetBestellung = 0,
                        BankName = bestellung.ZahlungDaten.Bank,
                        BLZ = bestellung.ZahlungDaten.Blz,
                        KontoNr = bestellung.ZahlungDaten.KontoNummer,
                        KartenNr = bestellung.ZahlungDaten.Kartennummer,
                        Gueltigkeit = bestellung.ZahlungDaten.Gueltigkeit,
                        CVV = bestellung.ZahlungDaten.CVV,
                        KartenTyp = bestellung.ZahlungDaten.KartenTyp,
                        Inhaber = bestellung.ZahlungDaten.Inhaber,
                        Bestellung = Convert.ToInt32(tBestellung.Id),
                        Shop = Convert.ToInt32(bestellung.Shop.Id),
                        IBAN = bestellung.ZahlungDaten.IBAN,
                        BIC = bestellung.ZahlungDaten.BIC
                    };

                    try
                    {
                        wawi.Insert(tInetzahlungsinfo);
                        // This is the last row added to rollupDic. No step after this point calls
                        // RollUp.
                        rollupDic.Add("TInetzahlungsinfo", tInetzahlungsinfo.Id);
                    }
                    catch (Exception e)
                    {
                        Log.Warning("Error occured, rollup order, try again on next order sync");
                        Log.Warning(e);
                        RollUp(wawi, rollupDic, bestellung);
                        // This is the last point where the order can still be rolled back.
                        onError(new ItemError("Error occured on TInetzahlungsinfo", true).ToList());
                        return;
                    }
                }
            }

            //Check Value 
            try
            {
                //T_BESTELLUNG
                TBestellung tBestellung1 = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, tBestellung.Id).ExecuteFirst();
                if (tBestellung1 != null)
                {
                    // The order is read back after all positions were written. If its
                    // complete-delivery flag came back true, it is reset to false.
                    if (tBestellung1.KomplettAusgeliefert)
                    {
                        Log.Info("Fix Komplett ausgeliefert");
                        tBestellung1.KomplettAusgeliefert = false;
                        wawi.Update(tBestellung1).Execute();
                    }
                }
            }
            catch (Exception Exception)
            {
                // Errors in this check are only logged, because the order has already been written
                // in full.
                Log.Warning(Exception);
            }

            //Fix Check cStringStandard
            try
            {
                // The standard text of every position is copied from its text.
                List<TBestellpos> tBestellposList = wawi.Select<TBestellpos>().Where(TBestellpos.Columns.Bestellung_kBestellung, tBestellung.Id).Execute();
                if (tBestellposList != null)
                {
                    foreach (TBestellpos tBestellpos in tBestellposList)
                    {
                        try
                        {
                            tBestellpos.StringStandard = tBestellpos.String;
                            wawi.Update(tBestellpos).Execute();
                        }
                        catch (Exception Exception)
                        {
                            Log.Warning(Exception);
                        }
                    }
                }
            }
            catch (Exception Exception)
            {
                Log.Warning(Exception);
            }

            /* 
             * START COMMIT
             */
            //Save Pseudo Bestellung 
            UBestellung.Save(unicorn, Shop, bestellung);

            // JTL Notify Workflow
            if (shopSettings.UseJTLWorkflow)
            {
                // From the commit marker on, no step calls RollUp or onError. Workflow errors are
                // only logged, and the order stays written.
                try
                {
                    // The workflow runs only when the configured workflow assembly file exists.
                    if (System.IO.File.Exists(shopSettings.JTLWorkflowAssemblyPath))
                    {
                        // A new workflow object is built for each event. The created event fires
                        // for every order, paid or not.
                        JTLWorkflow workflow = new JTLWorkflow(wawi, unicorn, Shop, shopSettings);
                        workflow.Auftrag(bestellung, JTLWorkflow.AuftragEvent.AuftragErstellt);
                    }
                }
                catch (Exception Exception)
                {
                    Log.Warning(Exception);
                }
            }

            //Zahlung übernehmen wenn aktiv
            // JTL Notify Workflow
            if (settings.ZahlungUebernehmen & Paid)
            {
                // The paid flag in unicorn is set only for paid orders, and the paid workflow
                // event fires after the created event.
                UBestellung.SetPaid(unicorn, Shop, bestellung, true);
                if (shopSettings.UseJTLWorkflow)
                {
                    try
                    {
                        if (System.IO.File.Exists(shopSettings.JTLWorkflowAssemblyPath))
                        {
                            JTLWorkflow workflow = new JTLWorkflow(wawi, unicorn, Shop, shopSettings);
                            workflow.Auftrag(bestellung, JTLWorkflow.AuftragEvent.AuftragKomplettBezahlt);
                        }
                    }
                    catch (Exception Exception)
                    {
                        Log.Warning(Exception);
                    }
                }
            }

            //Währungskonvertierung
            if (bestellung.Waehrung != Waehrung.Undefined)
            {
                try
                {
                    // Currency conversion runs only for a defined currency. It changes only the
                    // in-memory total that statistics and onSuccess receive.
                    UKurs uKurs = UKurs.GetUKurs(unicorn, bestellung.Waehrung);

                    Decimal factor = 1;
                    // Older inventory versions read the exchange rate from the old currency table.
                    // A rate stored in unicorn takes precedence over both tables.
                    if (TVersion.GetVersion(wawi, Shop) < MinVersion)
                    {
                        factor = (uKurs != null ? UKurs.GetKurs(unicorn, bestellung.Waehrung) : Convert.ToDecimal(NewTable.TWaehrung.GetKurs(wawi, bestellung.Waehrung)));
                    }
                    else
                    {
                        factor = (uKurs != null ? UKurs.GetKurs(unicorn, bestellung.Waehrung) : Convert.ToDecimal(NewTable.TWaehrung.GetKurs(wawi, bestellung.Waehrung)));
                    }

                    // The total is divided by the rate, so with a rate of 2 a total of 100 becomes
                    // 50. A rate of zero or less leaves the total unchanged. This runs after the
                    // payment row has already stored the unconverted total.
                    bestellung.Gesammtkosten = bestellung.Gesammtkosten / (factor > 0 ? factor : 1);
                }
                catch (Exception Exception)
                {
                    // Only the message is logged, and the total keeps its unconverted value.
                    Log.Warning(Exception.Message);
                }
            }

            //Preis übernehmen
            try
            {
                foreach (Artikel artikel in bestellung.Artikel)
                {
                    // Price mapping uses the settings parameter, not shopSettings. One try
                    // surrounds the loop, so a failure skips the remaining items but not the
                    // order.
                    TArtikel.LoadMapping(wawi, shop, artikel, settings, true);
                }
            }
            catch (Exception e)
            {
                Log.Warning(e);
            }

            //Statistik
            if (Statistic.Send(bestellung, licence, haendlerLand, haendlerPlz, unicorn, shop))
            {
                // The statistic flag is set only when sending succeeded.
                UBestellung.SetStatistic(unicorn, Shop, bestellung, true);
            }

            // Positionen kopieren
            try
            {
                // The order ID is the numeric key of the inserted row, and errors from this update
                // are ignored.
                wawi.Execute("UPDATE tBestellpos SET cStringStandard = cString WHERE tBestellung_kBestellung = " + tBestellung.Id);
            }
            catch { }

            /* END COMMIT */

            onSuccess(bestellung);
        }
        #endregion Private Methods

    }
}
