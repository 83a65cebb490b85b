/*
 * Copies the data of one JTL Wawi article row (this partial TArtikel) onto a shop-side Artikel for
 * a given shop. AddBasicProperties first loads shop, application and marketplace settings, then
 * fills ids, categories, base price, texts, tax, prices, manufacturer, delivery time, stock,
 * dropshipping, warehouses, identifiers and finally the active state. Most steps sit in their own
 * try/catch, so a failing step only logs a warning and leaves its properties unchanged while later
 * steps still run. Step order matters: MwSt must exist before gross prices are computed,
 * FunktionsAttribute before the delivery-time and fake-stock rules read it, and Lieferzeit is
 * built up by repeated additions. AddLinks is separate: it pulls links out of the description HTML
 * and appends those not yet present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Interface;
using Draderel.Wawi.JTL.Table;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Exchange;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Utils;
using Draderel.Common.Logging;

/*! \addtogroup NewTables
* @{*/
namespace Draderel.Wawi.JTL.NewTable
{
    public partial class TArtikel : WawiTable
    {
        /// <summary>
        /// Fills the given artikel in place. Tables are read through wawi; the settings come from
        /// unicorn. isVako is passed on to the per-language description update near the end.
        /// </summary>
        public void AddBasicProperties(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, Artikel artikel, List<Sprache> supportedLanguages, List<Features> supportedFeatures, int maxPictures, List<FilterArtikel> filterArtikelList, bool isVako = false)
        {
            #region BasicProperties1
            try
            {
                // The first guarded block copies the key, buffer, processing time and picture
                // limit. Bearbeitungszeit is assigned here and again later.
                artikel.WawiId = Id;
                artikel.ArtikelPuffer = Puffer;
                artikel.Bearbeitungszeit = Bearbeitungszeit;
                artikel.MaxArtikelBilderCount = maxPictures;
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding first basic properties");
                Log.Warning(ex);
            }

            // The shop settings are loaded outside any try block, so an exception here ends the
            // method before categories are added. Nearly every later step reads shopSettings.
            ShopSettings shopSettings = SettingsConnector.LoadSettings(unicorn, shop);
            #endregion
            #region Kategorien
            try
            {
                // Category assignment depends on the shop settings just loaded.
                TKategorie.AddKategorien(wawi, unicorn, artikel, shop, shopSettings);
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding categories");
                Log.Warning(ex);
            }
            #endregion

            // The application settings supply GlobalPuffer, the delivery-status mapping and the
            // low-stock rules used further down. The marketplace settings supply the
            // shipping-class surcharge.
            ApplicationSettings applicationSettings = SettingsConnector.LoadSettings(unicorn);
            MarketplaceSettings marketplaceSettings = SettingsConnector.LoadSettings(unicorn, shop.Marketplace);
            artikel.GlobalPuffer = applicationSettings.GlobalPuffer;

            #region Grundpreis
            // A base price is only built when VPE is set and MassEinheit is positive. It starts
            // from the article's own unit and MassMenge. If that unit has no display code,
            // grundpreis stays null.
            Grundpreis grundpreis = null;
            try
            {
                if (VPE && MassEinheit > 0)
                {
                    TMassEinheit eigeneEinheit = wawi.Select<TMassEinheit>().Where(TMassEinheit.Columns.Id, MassEinheit).ExecuteFirst();
                    grundpreis = VPE && eigeneEinheit != null && eigeneEinheit.DisplayCode.HasContent() ? Grundpreis.Create(eigeneEinheit.DisplayCode, (double)MassMenge) : null;
                    // A different base-price unit only replaces the first result when both units
                    // share one reference unit.
                    if (grundpreis != null && GrundPreisEinheit > 0)
                    {
                        TMassEinheit grundpreisEinheit = wawi.Select<TMassEinheit>().Where(TMassEinheit.Columns.Id, GrundPreisEinheit).ExecuteFirst();
                        if (grundpreisEinheit != null && MassEinheit != GrundPreisEinheit && grundpreisEinheit.DisplayCode.HasContent())
                        {
                            double value = (double)MassMenge;
                            // Each unit resolves to its reference unit, or to itself if it has
                            // none, so the two units compare by a common root.
                            long idIntern = eigeneEinheit.BezugsMassEinheit > 0 ? eigeneEinheit.BezugsMassEinheit : eigeneEinheit.Id;
                            long idIntern2 = grundpreisEinheit.BezugsMassEinheit > 0 ? grundpreisEinheit.BezugsMassEinheit : grundpreisEinheit.Id;

                            // For example, with MassMenge 500 and an own-unit factor of 0.001,
                            // where the target unit is the reference unit itself, value becomes
                            // 500 * 0.001 = 0.5. If the target unit also has a reference, value is
                            // further divided by its factor.
                            if (idIntern == idIntern2)
                            {
                                if (eigeneEinheit.BezugsMassEinheit > 0)
                                {
                                    value = (double)MassMenge * (double)eigeneEinheit.BezugsMassEinheitFaktor;
                                }
                                if (grundpreisEinheit.BezugsMassEinheit > 0)
                                {
                                    value /= (double)grundpreisEinheit.BezugsMassEinheitFaktor;
                                }
                                Grundpreis tempObj = Grundpreis.Create(grundpreisEinheit.DisplayCode, value);
                                // If Create rejects the converted value, the unconverted base
                                // price from the own unit is kept.
                                if (tempObj != null)
                                {
                                    grundpreis = tempObj;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding grundpreis");
                Log.Warning(ex);
            }
            #endregion

            // The description is read for a throwaway Artikel that carries only the Wawi id, and
            // it is not guarded. It feeds Name now and the descriptions later.
            TArtikelBeschreibung tArtikelBeschreibung = TArtikelBeschreibung.GetComplete(wawi, new Artikel { WawiId = Id },
            Convert.ToInt32(shopSettings.ArticleDetailsFromShop));

            #region BasicProperties
            try
            {
                artikel.LastCheck = TimeStamp;
                artikel.LastChange = Mod;
                artikel.Shops = TArtikelShop.GetShops(wawi, artikel);
                artikel.ArtikelNummer = ArtNr;
                // A missing description name keeps whatever name the artikel already had.
                artikel.Name = tArtikelBeschreibung.Name ?? artikel.Name;

                // When a shop suppresses Taric or country of origin, the artikel's previous values
                // stay as they were.
                if (!shopSettings.NoTaric)
                {
                    artikel.Taric = Taric;
                }
                if (!shopSettings.NoHerkunftsland)
                {
                    artikel.Herkunftsland = Herkunftsland;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding second basic properties");
                Log.Warning(ex);
            }
            #endregion
            // AddZustand runs unguarded, between the guarded blocks.
            AddZustand(wawi, artikel);
            #region Versandklassen
            try
            {
                artikel.VersandKlasse = Versandklasse;
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding basic properties versandklasse");
                Log.Warning(ex);
            }
            #endregion
            #region NewSTeuerzone
            // The tax zone defaults to 1. It is replaced by the zone of the configured company's
            // country, or else by the zone of the "DE" row. Each lookup swallows its own errors at
            // TRACE level and just leaves the variable null.
            long kSteuerzone = 1;

            try
            {
                TFirma firma = null;
                TSteuerzoneLand steuerzoneLand = null;
                ExceptionUtils.DoCatched(() =>
                {
                    firma = wawi.Select<TFirma>().Where(TFirma.Columns.ID, shopSettings.JtlAccess.Company).ExecuteFirst();
                }, false, Log.LogLevel.TRACE);

                if (firma != null)
                {
                    ExceptionUtils.DoCatched(() =>
                    {
                        steuerzoneLand = wawi.Select<TSteuerzoneLand>().Where(TSteuerzoneLand.Columns.Iso, firma.LandISO).ExecuteFirst();
                    }, false, Log.LogLevel.TRACE);
                }
                if (steuerzoneLand == null)
                {
                    ExceptionUtils.DoCatched(() =>
                    {
                        steuerzoneLand = wawi.Select<TSteuerzoneLand>().Where(TSteuerzoneLand.Columns.Iso, "DE").ExecuteFirst();
                    }, false, Log.LogLevel.TRACE);
                }
                if (steuerzoneLand != null)
                {
                    kSteuerzone = steuerzoneLand.Steuerzone;
                }

            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }

            TSteuersatz tSteuersatz = null;
            try
            {
                // The rate is looked up by the article's tax class together with the resolved
                // zone.
                tSteuersatz = wawi.Select<TSteuersatz>().Where(TSteuersatz.Columns.Steuerklasse,
                Steuerklasse).Where(TSteuersatz.Columns.Steuerzone, kSteuerzone).ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on getting tSteuersatz");
                Log.Warning(ex);
            }

            // The fallback rate of 19 is used when no matching row exists or the lookup failed, so
            // MwSt below always has a source.
            if (tSteuersatz == null)
            {
                Log.Warning("tSteuersatz was null, creating fallback");
                tSteuersatz = new TSteuersatz { Steuersatz = 19m };
            }
            #endregion

            #region GetTLieferStatus
            TLieferStatus tLieferStatus = null;

            try
            {
                // The delivery status is looked up in the standard language when one is found, and
                // otherwise without a language filter.
                TSpracheUsed defaultLanguage = TSpracheUsed.GetStandardId(wawi);
                if (defaultLanguage != null)
                {
                    tLieferStatus = wawi.Select<TLieferStatus>().Where(TLieferStatus.Columns.ID, LieferStatus).Where(TLieferStatus.Columns.Sprache, defaultLanguage.Id).ExecuteFirst();
                }
                else
                {
                    tLieferStatus = wawi.Select<TLieferStatus>().Where(TLieferStatus.Columns.ID, LieferStatus).ExecuteFirst();
                }
                // An empty status stands in for a missing row, so the later Name reads do not
                // throw. If the lookup itself throws, tLieferStatus stays null, and the later
                // steps that use it only log warnings.
                if (tLieferStatus == null)
                {
                    tLieferStatus = new TLieferStatus();
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on getting tLieferstatus");
                Log.Warning(ex);
            }
            #endregion

            #region BasicProperties_2
            try
            {
                // MwSt must be set before the gross price below and the reduced price are
                // computed.
                artikel.MwSt = Steuer.GetSteuer(tSteuersatz.Steuersatz);
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding mwst");
                Log.Warning(ex);
            }

            try
            {
                // The list price is the net sale price converted to gross with the article's MwSt.
                artikel.Preis = JtlConnector.CalcBrutto(VKNetto, artikel.MwSt);
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding preis");
                Log.Warning(ex);
            }

            TWaehrung waehrung = null;

            try
            {
                // The default currency is kept so its EAMapping can be copied onto the artikel
                // later.
                waehrung = TWaehrung.GetDefault(wawi);
                if (waehrung != null)
                {
                    artikel.OriginalWaehrung = WaehrungsUtil.MapFromIso(waehrung.EAMapping);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }

            try
            {
                artikel.PreisUvp = UVP;
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding uvp");
                Log.Warning(ex);
            }

            // NoUvp overrides the UVP just assigned, setting it to 0.
            if (shopSettings != null && shopSettings.NoUvp)
            {
                artikel.PreisUvp = 0;
            }

            try
            {
                // A positive net special price produces both a date and a gross reduced price.
                // Otherwise the date becomes null and the reduced price 0.
                decimal sonderpreis = GetNettoSonderpreis(wawi, unicorn, shop, artikel, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));
                artikel.SonderpreisDatum = sonderpreis > 0 ? GetSonderpreisDatum(wawi, shop, artikel) : null;
                artikel.PreisReduziert = sonderpreis > 0 ? CalcBrutto(sonderpreis, artikel.MwSt) : 0;
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding reduced");
                Log.Warning(ex);
            }

            try
            {
                artikel.StaffelPreise = TPreise.GetStaffelpreise(wawi, unicorn, shop, artikel, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding staffelpreis");
                Log.Warning(ex);
            }

            try
            {
                artikel.Hersteller = THersteller.GetHersteller(wawi, Hersteller);
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding hersteller");
                Log.Warning(ex);
            }

            // NoHersteller replaces any loaded manufacturer with an empty one.
            if (shopSettings.NoHersteller)
            {
                artikel.Hersteller = new Hersteller();
            }

            #endregion
            #region BasicProperties3

            try
            {
                artikel.Bearbeitungszeit = Bearbeitungszeit;
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding bearbeitungszeit");
                Log.Warning(ex);
            }

            try
            {
                // The Wawi stock policy is true only when stock tracking is on and negative stock
                // is not allowed.
                artikel.StockPolicyWawi = (LagerAktiv && !LagerKleinerNull);
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding stockpolicy from lageraktiv and lagerkleinernull");
                Log.Warning(ex);
            }

            try
            {
                // The function attributes are read per marketplace. The processingtime,
                // deliverytimeaddition and fakebestand rules below look them up by key.
                artikel.FunktionsAttribute = TArtikelAttribut.GetAttributes(wawi, shop.Marketplace, artikel.WawiId);
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding funktionsattribute");
                Log.Warning(ex);
            }

            try
            {
                artikel.Lieferstatus = tLieferStatus.Name;
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding lieferstatusname");
                Log.Warning(ex);
            }

            // This mapping sets the base delivery time from the status name, defaulting to 0. It
            // is an assignment, so it resets Lieferzeit; with an empty name the previous value
            // stays and the additions below stack onto it. For example, mapping 2, processingtime
            // "1", Bearbeitungszeit 3, out-of-stock days 5, deliverytimeaddition "2" and a shop
            // addition of 1 give 14.
            try
            {
                if (tLieferStatus.Name.HasContent())
                {
                    artikel.Lieferzeit = (int)applicationSettings.Lieferzeit.Get(tLieferStatus.Name, 0);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding lieferzeitmapping");
                Log.Warning(ex);
            }

            try
            {
                if (artikel.FunktionsAttribute != null && artikel.FunktionsAttribute.ContainsKey("processingtime"))
                {
                    try
                    {
                        // A non-numeric value is silently ignored. Unlike deliverytimeaddition, a
                        // negative value is added as it is.
                        artikel.Lieferzeit += Convert.ToInt32(artikel.FunktionsAttribute["processingtime"]);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding processingtime");
                Log.Warning(ex);
            }

            try
            {
                artikel.Lieferzeit += Convert.ToInt32(artikel.Bearbeitungszeit);
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding bearbeitungszeit");
                Log.Warning(ex);
            }

            try
            {
                // Stock of zero or below adds the article's out-of-stock delivery days.
                if (VLagerbestandEx.GetLagerbestand(wawi, artikel) <= 0)
                {
                    artikel.Lieferzeit += LiefertageWennAusverkauft;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding delivery time on low stock");
                Log.Warning(ex);
            }

            try
            {
                // When enabled, local stock at or below the threshold adds the standard supplier's
                // time, combined from its stated and rounded average delivery times. This can
                // apply on top of the out-of-stock days above.
                if (applicationSettings.IncreaseDeliveryTimeOnLowStock)
                {
                    long lowStockIncreaseThreshold = applicationSettings.LowStockIncreaseThreshold;

                    if ((decimal)lowStockIncreaseThreshold >= VLagerbestandEx.GetLokalerBestand(wawi, artikel))
                    {
                        TLiefartikel standardLieferant = wawi.Select<TLiefartikel>().Where(TLiefartikel.Columns.ArtikelKArtikel, artikel.WawiId).Where(TLiefartikel.Columns.Standard, 1).ExecuteFirst();

                        if (standardLieferant != null)
                        {
                            artikel.Lieferzeit += MathUtils.MinGreaterZero(standardLieferant.Lieferzeit, (int)Math.Round(standardLieferant.DurchschnittlicheLieferzeit));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding delivery time on low stock");
                Log.Warning(ex);
            }

            try
            {
                if (artikel.FunktionsAttribute != null && artikel.FunktionsAttribute.ContainsKey("deliverytimeaddition"))
                {
                    try
                    {
                        // Only a positive attribute surcharge is added; values that are
                        // unparsable, zero or negative are skipped.
                        int zuschlag = Convert.ToInt32(artikel.FunktionsAttribute["deliverytimeaddition"]);
                        if (zuschlag > 0)
                        {
                            artikel.Lieferzeit += zuschlag;
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding fktrattr deliverytimeaddition");
                Log.Warning(ex);
            }

            try
            {
                if (shopSettings.DeliveryTimeShopAddition > 0)
                {
                    try
                    {
                        artikel.Lieferzeit += Convert.ToInt32(shopSettings.DeliveryTimeShopAddition);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding shop deliverytime addition");
                Log.Warning(ex);
            }

            try
            {
                if (marketplaceSettings != null)
                {
                    // The marketplace's surcharge for the article's shipping class defaults to 0,
                    // and only positive values are added.
                    long aufschlag = marketplaceSettings.VersandKlassenLieferzeitAddMapping.Get(artikel.VersandKlasse, 0);

                    if (aufschlag > 0)
                    {
                        try
                        {
                            artikel.Lieferzeit += Convert.ToInt32(aufschlag);
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding shop deliverytime addition by shippingClass");
                Log.Warning(ex);
            }

            // With a null filter list, no lookup happens and HatDropshippingLieferant ends up
            // false.
            TLiefartikel dropshippingLieferant = null;
            try
            {
                if (filterArtikelList != null)
                {
                    // The dropshipping filter turns on the dropshipping supplier lookup; when
                    // marketplace stock is managed, only suppliers reporting stock above zero count.
                    if (filterArtikelList.Any(filter => filter.Type == FilterArtikel.Dropshipping))
                    {
                        if (artikel.StockPolicy)
                            dropshippingLieferant = wawi.Select<TLiefartikel>().Where(TLiefartikel.Columns.ArtikelKArtikel, artikel.WawiId).Where(TLiefartikel.Columns.DropShipping, 1).Where(TLiefartikel.Columns.Lagerbestand, ">", 0).ExecuteFirst();
                        else
                            dropshippingLieferant = wawi.Select<TLiefartikel>().Where(TLiefartikel.Columns.ArtikelKArtikel, artikel.WawiId).Where(TLiefartikel.Columns.DropShipping, 1).ExecuteFirst();

                    }
                }
                // The stock is stored clamped at 0 whether or not any filter matched.
                decimal bestand = VLagerbestandEx.GetLagerbestand(wawi, artikel);
                artikel.LagerbestandWawi = bestand > 0 ? bestand : 0;
                artikel.HatDropshippingLieferant = dropshippingLieferant != null;
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding dropshipping");
                Log.Warning(ex);
            }

            try
            {
                // A variation child without its own dropshipping supplier inherits its parent's
                // flag.
                if (!artikel.HatDropshippingLieferant && artikel is VakoArtikel && ((VakoArtikel)artikel).Parent != null)
                {
                    artikel.HatDropshippingLieferant = ((VakoArtikel)artikel).Parent.HatDropshippingLieferant;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }

            // The list must exist before the warehouse filter appends to it and before later code
            // reads it.
            if (artikel.Lager == null)
                artikel.Lager = new List<int>();
            try
            {
                if (filterArtikelList != null)
                {
                    // The warehouse filter fills the warehouse list with warehouses that hold stock
                    // of this article. The list is never cleared here, so warehouses already present
                    // stay and one warehouse may be added more than once.
                    if (filterArtikelList.Any(filter => filter.Type == FilterArtikel.Lager))
                    {
                        List<TWarenLagerPlatzArtikel> warenPlatzArtikel = wawi.Select<TWarenLagerPlatzArtikel>().Where(TWarenLagerPlatzArtikel.Columns.Artikel, artikel.WawiId).Execute();
                        if (warenPlatzArtikel != null)
                        {
                            foreach (TWarenLagerPlatzArtikel warenPlatzArtikelTemp in warenPlatzArtikel)
                            {
                                // A failure on one storage place is swallowed, so the remaining
                                // places are still checked.
                                try
                                {
                                    TWarenLagerPlatz TWarenLagerPlatz = wawi.Select<TWarenLagerPlatz>().Where(TWarenLagerPlatz.Columns.ID, warenPlatzArtikelTemp.Id).ExecuteFirst();
                                    if (VLagerbestandProLager.GetLagerbestand(wawi, artikel, TWarenLagerPlatz.WarenLager) > 0)
                                    {
                                        artikel.Lager.Add(TWarenLagerPlatz.WarenLager);
                                    }
                                }
                                catch { }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on adding warenlagerplatzartikel");
                Log.Warning(ex);
            }
            try
            {
                artikel.EkNetto = EKNetto;
                artikel.LagerAktiv = LagerAktiv;
                artikel.MindestBestellMenge = (double)Mindestbestellmaenge;
                artikel.Staffelung = (double)Abnahmeintervall;
                artikel.Grundpreis = grundpreis;
                artikel.Homepage = TopArtikel;

                // With UseUpcInsteadEan the EAN field carries the UPC, or an empty string when UPC
                // is suppressed. With NoEan set, the field is left untouched.
                if ((!shopSettings.NoEan))
                {
                    if (shopSettings.UseUpcInsteadEan)
                    {
                        artikel.Ean = (!shopSettings.NoUpc) ? UPC : string.Empty;
                    }
                    else
                    {
                        artikel.Ean = Barcode;
                    }
                }

                if ((!shopSettings.NoIsbn))
                {
                    artikel.Isbn = ISBN;
                }

                if ((!shopSettings.NoHan))
                {
                    artikel.Mpn = HAN;
                }

                artikel.Asin = ASIN;

                // The long description falls back to the short one, then to the artikel's existing
                // text.
                artikel.Beschreibung = tArtikelBeschreibung.Beschreibung ?? tArtikelBeschreibung.KurzBeschreibung ?? artikel.Beschreibung;

                artikel.KurzBeschreibung = tArtikelBeschreibung.KurzBeschreibung ?? artikel.KurzBeschreibung;

                // The note records the Wawi key and the local time of this run.
                artikel.Anmerkung = String.Format("kArtikel:{0}   letztes Update: {1:dd.MM.yyyy HH\\:mm\\:ss}", Id, DateTime.Now);

                artikel.Suchbegriffe = Suchbegriffe;

                artikel.ArtikelGewicht = (float)ArtGewicht;

                artikel.VersandGewicht = (float)Gewicht;

                // The release date is copied only when the application checks release dates and
                // the shop does not suppress them.
                if (applicationSettings.CheckArticleReleaseDate && !shopSettings.NoErscheinungsdatum) artikel.ErscheinungsDatum = Erscheinungsdatum;
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on fourth basic properties");
                Log.Warning(ex);
            }

            #endregion

            try
            {
                // The per-language descriptions are updated after the base texts above are set.
                TArtikelBeschreibung.UpdateBeschreibung(wawi, artikel, supportedLanguages, Convert.ToInt32(shopSettings.ArticleDetailsFromShop), isVako);
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on update beschreibung");
                Log.Warning(ex);
            }

            try
            {
                if (waehrung != null)
                {
                    artikel.EAMapping = waehrung.EAMapping;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on get waehrung");
                Log.Warning(ex);
            }

            try
            {
                // The prices are set after MwSt and the currency have been resolved.
                TPreise.SetPreis(wawi, unicorn, shop, artikel, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));
            }
            catch (Exception ex)
            {
                Log.Warning("Problem on set preise");
                Log.Warning(ex);
            }

            try
            {
                // An article that is inactive in the Wawi gets a reason text besides the Wawi
                // flag.
                artikel.MultiAktiv.ValueWawi = Aktiv;
                if (!Aktiv)
                {
                    artikel.InactiveReason = "Inaktiv in JTL - Wawi";
                }

                // Without a stock policy, a stock that floors to 0 (for example 0.7) is replaced
                // by the shop's default stock.
                if (!artikel.StockPolicy && (long)Math.Floor(artikel.Lagerbestand) == 0)
                {
                    artikel.LagerbestandWawi = shopSettings.NoStockPolicyDefaultStock;
                }

                // A fakebestand attribute overrides the stock and forces the Wawi stock policy on.
                // An unparsable value is ignored.
                if (artikel.FunktionsAttribute != null && artikel.FunktionsAttribute.ContainsKey("fakebestand"))
                {
                    try
                    {
                        artikel.LagerbestandWawi = Convert.ToDecimal(artikel.FunktionsAttribute["fakebestand"]);
                        artikel.StockPolicyWawi = true;
                    }
                    catch { }
                }
                // A stock-managed article with no stock is forced inactive when supportedFeatures
                // lacks DeactivateOnArticleWithNoStock.
                if (artikel.StockPolicy && artikel.Lagerbestand <= 0 && !supportedFeatures.Contains(Features.DeactivateOnArticleWithNoStock))
                {
                    artikel.MultiAktiv.ValueFinal = false;
                    artikel.InactiveReason = "Bestandsverwaltung aktiv und Bestand <= 0 und Marktplatz unterstützt keine Bestandsverwaltung <= 0";
                }

            }
            catch (Exception ex)
            {
                Log.Warning("Problem on last add basic properties");
                Log.Warning(ex);
            }
        }

        /// <summary>
        /// Only acts when FindUrlInDesc is set. It reloads the description and appends each
        /// extracted link whose URL is non-empty and passes checkURL. Errors are logged per link,
        /// so one bad link does not stop the rest.
        /// </summary>
        public void AddLinks(DatabaseConnector wawi, Artikel artikel, ShopSettings shopSettings)
        {
            try
            {
                if (shopSettings.FindUrlInDesc)
                {
                    TArtikelBeschreibung beschreibung = TArtikelBeschreibung.GetComplete(wawi, new Artikel { WawiId = Id },
                         Convert.ToInt32(shopSettings.ArticleDetailsFromShop));
                    if (beschreibung.Beschreibung != null && beschreibung.Beschreibung.Length > 0)
                    {
                        List<HtmlLink> links = HtmlUtils.ExtractHtmlLinks(beschreibung.Beschreibung);
                        int i = 0;
                        foreach (HtmlLink link in links)
                        {
                            try
                            {
                                if (link.Url.HasContent() && HtmlUtils.checkURL(link.Url))
                                {

                                    // Links without a name are named by a counter "0", "1", and so
                                    // on. The counter advances only for such nameless links that
                                    // were accepted.
                                    ArtikelLink artikelLink = new ArtikelLink
                                    {
                                        Name = link.Name.HasContent() ? link.Name : (i++).ToString(),
                                        Url = link.Url
                                    };
                                    // A link is skipped when its name or its URL equals that of
                                    // any link already present, including links added earlier in
                                    // this loop.
                                    bool exists = false;
                                    foreach (ArtikelLink existing in artikel.ArtikelLinks)
                                    {
                                        if (existing.Name.Equals(artikelLink.Name))
                                            exists = true;
                                        if (existing.Url.Equals(artikelLink.Url))
                                            exists = true;
                                        if (exists)
                                            break;
                                    }
                                    if (!exists)
                                        artikel.ArtikelLinks.Add(artikelLink);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning(e);
            }
        }
    }
    /** @}*/
}
