/*
 * Turns a Wawi article row and its related Wawi rows into the shop-side Artikel model, and
 * refreshes variation property names and EAN values from the Wawi. The static entry points first
 * compare the Wawi schema version with JtlConnector.MinVersion and hand older databases to
 * TArtikel2. CreateMinimumArtikel reads settings through the unicorn connection and tax, delivery
 * status, stock, variation, picture and condition data through the wawi connection. It then
 * applies the article filters and the per-article settings, merges stored error and inactive
 * messages, and finally adjusts stock and active state. AddZustand fills the condition fields that
 * the build step copies onto the article.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Wawi.JTL.Table;
using Draderel.Interface;
using Draderel.Common.Exchange;
using Draderel.Utils;
using Draderel.Common.Settings;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Database;
using Draderel.Common.Logging;
using Draderel.Common.Utils;

#endregion

namespace Draderel.Wawi.JTL.NewTable
{
    public partial class TArtikel : WawiTable
    {
        #region Static Functions

        /// <summary>
        /// Copies the current Wawi names of each variation property, and of its chosen value, onto
        /// the article's variations; anything whose Wawi row is missing keeps its present text.
        /// </summary>
        public static void Update(DatabaseConnector wawi, UShop shop, Artikel artikel)
        {
            // Older Wawi schemas are handled entirely by TArtikel2, and nothing below runs for
            // them.
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                TArtikel2.Update(wawi, shop, artikel);
                return;
            }

            foreach (VakoArtikel vako in artikel.VakoArtikel)
            {
                foreach (WertEigenschaft eigenschaft in vako.Eigenschaften)
                {
                    // The property row is found by the WawiId carried on the shop-side property.
                    TEigenschaft tEigenschaft = wawi.Select<TEigenschaft>().Where(TEigenschaft.Columns.ID, eigenschaft.WawiId).ExecuteFirst();
                    // Only one language row is read, with no language filter, so with several
                    // languages the name comes from whichever row the query returns first.
                    TEigenschaftSprache tEigenschaftSprache = tEigenschaft == null ? null : wawi.Select<TEigenschaftSprache>().Where(TEigenschaftSprache.Columns.Eigenschaft, tEigenschaft.Id).ExecuteFirst();

                    // Both rows must exist; otherwise the name already on the property is left
                    // unchanged.
                    if (tEigenschaft != null && tEigenschaftSprache != null)
                        eigenschaft.Name = tEigenschaftSprache.Name;

                    // The value row decides whether the value is touched. What gets written is the
                    // value's name from its first language row.
                    TEigenschaftwert tWert = eigenschaft.Wert == null ? null : wawi.Select<TEigenschaftwert>().Where(TEigenschaftwert.Columns.ID, eigenschaft.Wert.WawiId).ExecuteFirst();
                    if (tWert != null)
                        eigenschaft.Wert.Wert = tWert.Convert(wawi).Wert;
                }
            }
        }

        /// <summary>
        /// Gives the code the shop treats as EAN: the UPC column when the shop setting asks for
        /// UPC, else the Barcode column.
        /// </summary>
        public static Option<string> GetEan(DatabaseConnector wawi, UShop shop, Artikel artikel, ShopSettings settings)
        {
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                // This TArtikel2 overload takes no shop argument.
                return TArtikel2.GetEan(wawi, artikel, settings);
            }
            else
            {
                if (settings.UseUpcInsteadEan)
                {
                    // Both branches read the same TArtikel row by WawiId and differ only in the
                    // column projected.
                    return Option<TArtikel>.Create(wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, artikel.WawiId).ExecuteFirst()).Map(tArtikel => tArtikel.UPC);
                }
                else
                {
                    return Option<TArtikel>.Create(wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, artikel.WawiId).ExecuteFirst()).Map(tArtikel => tArtikel.Barcode);
                }
            }
        }

        #endregion

        #region Functions

        /// <summary>
        /// Builds a fresh Artikel holding only what AddBasicProperties fills in; the last argument
        /// is passed as null.
        /// </summary>
        public Artikel CreateChangeArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Sprache> supportedLanguages, List<Features> supportedFeatures, int maxPictures)
        {
            Artikel returnArtikel = new Artikel();
            this.AddBasicProperties(wawi, unicorn, shop, returnArtikel, supportedLanguages, supportedFeatures, maxPictures, null);
            return returnArtikel;
        }

        /// <summary>
        /// Static convenience form that forwards to the instance overload on the given row.
        /// </summary>
        public static Artikel CreateMinimumArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, TArtikel artikel, List<Sprache> supportedLanguages, List<Features> supportedFeatures, int maxPictures)
        {
            return artikel.CreateMinimumArtikel(wawi, unicorn, shop, supportedLanguages, supportedFeatures, maxPictures);
        }

        /// <summary>
        /// Builds the full shop-side article for this Wawi row. Later steps read values set by
        /// earlier ones: WawiId comes before every per-article query, MwSt before Preis and
        /// PreisReduziert, and the filters and settings before the stock and active-state
        /// adjustments at the end.
        /// </summary>
        public Artikel CreateMinimumArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Sprache> supportedLanguages, List<Features> supportedFeatures, int maxPictures)
        {
            // The global settings supply the stock buffer. The shop settings decide EAN versus
            // UPC, the fallback stock, the attribute inheritance flag and the
            // ArticleDetailsFromShop value.
            ApplicationSettings settings = SettingsConnector.LoadSettings(unicorn);
            ShopSettings shopSettings = SettingsConnector.LoadSettings(unicorn, shop, false);
            // ArticleDetailsFromShop is converted to an int here and again for the special price,
            // price and description lookups below, so all of them receive the same value.
            TArtikelBeschreibung tBeschreibung = TArtikelBeschreibung.GetComplete(wawi, new Artikel() { WawiId = this.Id }, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));

            // Tax zone used when neither the company's country nor the DE row yields one.
            long defaultSteuerzone = 1;

            try
            {
                TFirma company = null;
                TSteuerzoneLand steuerzoneLand = null;

                // Each lookup runs through DoCatched; a lookup that leaves its variable null lets
                // the chain fall through to the next step.
                ExceptionUtils.DoCatched(() => company = wawi.Select<TFirma>().Where(TFirma.Columns.ID, shopSettings.JtlAccess.Company).ExecuteFirst(), false);

                if (company != null)
                {
                    // The tax zone is looked up by the ISO country code of the company configured
                    // for Wawi access.
                    ExceptionUtils.DoCatched(() => steuerzoneLand = wawi.Select<TSteuerzoneLand>().Where(TSteuerzoneLand.Columns.Iso, company.LandISO).ExecuteFirst(), false);
                }
                if (steuerzoneLand == null)
                {
                    // Fallback when the company or its country row is missing: the row for ISO
                    // code DE.
                    ExceptionUtils.DoCatched(() => steuerzoneLand = wawi.Select<TSteuerzoneLand>().Where(TSteuerzoneLand.Columns.Iso, "DE").ExecuteFirst(), false);
                }

                // Example: the company country has a zone row, so its zone is used; with no
                // company and no DE row, the zone stays 1.
                if (steuerzoneLand != null)
                    defaultSteuerzone = steuerzoneLand.Steuerzone;
            }
            catch (Exception e)
            {
                // A failure while choosing the zone is only logged; defaultSteuerzone keeps its
                // last assigned value.
                Log.Warning(e);
            }


            TSteuersatz steuerSatz = null;
            try
            {
                // The rate is the row for this article's tax class in the chosen zone; a failing
                // query only logs and leaves steuerSatz null for the fallback below.
                steuerSatz = wawi.Select<TSteuersatz>().Where(TSteuersatz.Columns.Steuerklasse, this.Steuerklasse).Where(TSteuersatz.Columns.Steuerzone, defaultSteuerzone).ExecuteFirst();
            }
            catch (Exception e)
            {
                Log.Warning("Problem on getting tSteuersatz");
                Log.Warning(e);
            }
            // Without a matching row the article gets a 19 percent rate instead of failing.
            if (steuerSatz == null)
            {
                Log.Warning("tSteuersatz was null, creating fallback");
                steuerSatz = new TSteuersatz()
                {
                    Steuersatz = 19
                };
            }

            // The shop's article filters drive three optional lookups below (delivery status,
            // dropshipping supplier and warehouses) and are applied to the finished article near
            // the end.
            List<FilterArtikel> filterList = UFilterArtikel.Get(unicorn, shop);
            // Default object, so Lieferstatus can be read below even when there is no filter or no
            // row.
            TLieferStatus lieferStatus = new TLieferStatus();
            if (filterList != null)
            {
                if (filterList.Any(filter => filter.Type == FilterArtikel.Lieferstatus))
                {
                    // Only queried when a delivery-status filter exists; a missing row falls back
                    // to an empty object.
                    lieferStatus = (wawi.Select<TLieferStatus>().Where(TLieferStatus.Columns.ID, this.LieferStatus).ExecuteFirst() ?? new TLieferStatus());
                }
            }
            // StockPolicyWawi is true only when stock tracking is active and negative stock is not
            // allowed. Ean takes UPC or Barcode by the same shop setting GetEan uses.
            Artikel returnArtikel = new Artikel()
            {

                ///////////////////
                ///  Grunddaten ///
                ///////////////////
                WawiId = this.Id,
                ArtikelNummer = this.ArtNr,
                Name = tBeschreibung.Name,
                Hersteller = THersteller.GetHersteller(wawi, this.Hersteller),
                Taric = this.Taric,
                Herkunftsland = this.Herkunftsland,
                ArtikelGewicht = (float)this.ArtGewicht,
                VersandGewicht = (float)this.Gewicht,
                VersandKlasse = this.Versandklasse,
                StockPolicyWawi = (this.LagerAktiv && !this.LagerKleinerNull),
                Ean = (shopSettings.UseUpcInsteadEan ? this.UPC : this.Barcode),
                Isbn = this.ISBN,
                Mpn = this.HAN,
                Lieferstatus = lieferStatus.Name,
                MwSt = Steuer.GetSteuer(steuerSatz.Steuersatz),
                Bearbeitungszeit = this.Bearbeitungszeit,
                MaxArtikelBilderCount = maxPictures
            };

            returnArtikel.GlobalPuffer = settings.GlobalPuffer;

            // Called after WawiId is set, since the unicorn lookup is keyed on it.
            UArtikel.UpdateFromWawiId(unicorn, shop, returnArtikel);

            // Preis setzen
            returnArtikel.Preis = JtlConnector.CalcBrutto(this.VKNetto, returnArtikel.MwSt);

            // Sonderpreis und Sonderpreis gültig bis
            try
            {
                // A net special price of zero or less means none: the date becomes null and
                // PreisReduziert 0. Otherwise both are filled, with the reduced price made gross
                // with the same MwSt as Preis. A failing lookup only logs and leaves the fields as
                // they were.
                decimal sonderPreis = GetNettoSonderpreis(wawi, unicorn, shop, returnArtikel, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));
                returnArtikel.SonderpreisDatum = sonderPreis > 0m ? GetSonderpreisDatum(wawi, shop, returnArtikel) : null;
                returnArtikel.PreisReduziert = sonderPreis > 0m ? CalcBrutto(sonderPreis, returnArtikel.MwSt) : 0;
            }
            catch (Exception e)
            {
                Log.Warning("Problem on adding reduced");
                Log.Warning(e);
            }

            try
            {
                // Only the default currency is read; its EAMapping code is mapped to
                // OriginalWaehrung, and a missing row or a failure leaves the field unset.
                TWaehrung waehrung = TWaehrung.GetDefault(wawi);
                if (waehrung != null)
                {
                    returnArtikel.OriginalWaehrung = WaehrungsUtil.MapFromIso(waehrung.EAMapping);
                }
            }
            catch (Exception e)
            {
                Log.Warning(e);
            }

            // Kategorie hinzufuegen
            TKategorie.AddKategorien(wawi, unicorn, returnArtikel, shop, shopSettings);

            // Staffelpreise hinzufuegen
            TPreise.SetPreis(wawi, unicorn, shop, returnArtikel, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));

            // Shops setzen
            returnArtikel.Shops = TArtikelShop.GetShops(wawi, returnArtikel);


            // Beschreibung hinzufuegen
            TArtikelBeschreibung.UpdateBeschreibung(wawi, returnArtikel, supportedLanguages, Convert.ToInt32(shopSettings.ArticleDetailsFromShop), false);


            // Lagerbestand
            decimal lager = VLagerbestandEx.GetLagerbestand(wawi, returnArtikel);

            // Liefartikel
            TLiefartikel lieferArtikel = null;

            // Counts this article's properties whose Aktiv flag is Y, then appends that many new
            // VakoArtikel entries, each built from the article and the shop's
            // InheritAttributeToParent flag.
            long vakoCount = wawi.AggregateFunction<TEigenschaft>().Count(TEigenschaft.Columns.ID).Where(TEigenschaft.Columns.Artikel, returnArtikel.WawiId).Where(TEigenschaft.Columns.Aktiv, "Y").ExecuteInt64();
            if (vakoCount > 0)
            {
                // The list may already exist; new entries are appended to it.
                if (returnArtikel.VakoArtikel == null)
                    returnArtikel.VakoArtikel = new List<VakoArtikel>();
                for (int i = 0; i < vakoCount; i++)
                {
                    returnArtikel.VakoArtikel.Add(new VakoArtikel(returnArtikel, shopSettings.InheritAttributeToParent));
                }
            }

            // Counts platform picture rows for this article and appends empty ArtikelBild objects.
            long picCount = wawi.AggregateFunction<TArtikelbildPlattform>().Count(TArtikelbildPlattform.Columns.Id).Where(TArtikelbildPlattform.Columns.Artikel, "=", returnArtikel.WawiId).ExecuteInt64();
            if (picCount > 0)
            {
                if (returnArtikel.ArtikelBilder == null)
                    returnArtikel.ArtikelBilder = new List<ArtikelBild>();

                for (int i = 0; i < picCount; i++)
                {
                    // The loop stops once i exceeds maxPictures. Example: 10 picture rows and
                    // maxPictures 3 add entries for i = 0 to 3, four in all.
                    if (i > maxPictures)
                        break;

                    returnArtikel.ArtikelBilder.Add(new ArtikelBild());
                }
            }

            if (filterList != null)
            {
                if (filterList.Any(filter => filter.Type == FilterArtikel.Dropshipping))
                {
                    // With stock policy, only a dropshipping supplier row with stock above zero
                    // counts; without it, any dropshipping supplier row does.
                    if (returnArtikel.StockPolicy)
                    {
                        lieferArtikel = wawi.Select<TLiefartikel>().Where(TLiefartikel.Columns.ArtikelKArtikel, returnArtikel.WawiId).Where(TLiefartikel.Columns.DropShipping, 1).Where(TLiefartikel.Columns.Lagerbestand, ">", 0).ExecuteFirst();
                    }
                    else
                    {
                        lieferArtikel = wawi.Select<TLiefartikel>().Where(TLiefartikel.Columns.ArtikelKArtikel, returnArtikel.WawiId).Where(TLiefartikel.Columns.DropShipping, 1).ExecuteFirst();
                    }
                }
            }

            // Negative Wawi stock is clamped to zero; for example, -2 becomes 0.
            returnArtikel.LagerbestandWawi = (lager > 0 ? lager : 0);
            returnArtikel.HatDropshippingLieferant = lieferArtikel != null;
            try
            {
                if (!returnArtikel.HatDropshippingLieferant && returnArtikel is VakoArtikel && ((VakoArtikel)returnArtikel).Parent != null)
                {
                    returnArtikel.HatDropshippingLieferant = ((VakoArtikel)returnArtikel).Parent.HatDropshippingLieferant;
                }
            }
            catch (Exception e)
            {
                Log.Warning(e);
            }

            if (returnArtikel.Lager == null)
                returnArtikel.Lager = new List<int>();

            if (filterList != null)
            {
                if (filterList.Any(filter => filter.Type == FilterArtikel.Lager))
                {
                    // Each storage-place row is resolved to its warehouse. A warehouse is added
                    // once, and only when this article's stock there is above zero. An error on
                    // one row is swallowed, so the remaining rows are still processed.
                    List<TWarenLagerPlatzArtikel> warenLagerPlatzListe = wawi.Select<TWarenLagerPlatzArtikel>().Where(TWarenLagerPlatzArtikel.Columns.Artikel, returnArtikel.WawiId).Execute();

                    if (warenLagerPlatzListe != null)
                    {
                        foreach (TWarenLagerPlatzArtikel warenLagerPlatz in warenLagerPlatzListe)
                        {
                            try
                            {
                                TWarenLagerPlatz lagerPlatz = wawi.Select<TWarenLagerPlatz>().Where(TWarenLagerPlatz.Columns.ID, warenLagerPlatz.Id).ExecuteFirst();
                                if (lagerPlatz != null && !returnArtikel.Lager.Contains(lagerPlatz.WarenLager) && VLagerbestandProLager.GetLagerbestand(wawi, returnArtikel, lagerPlatz.WarenLager) > 0)
                                {
                                    returnArtikel.Lager.Add(lagerPlatz.WarenLager);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }

            // EKNetto
            returnArtikel.EkNetto = this.EKNetto;

            // Condition fields are set before the filters and the article settings run.
            AddZustand(wawi, returnArtikel);

            // Function attributes are read for the shop's marketplace; the fakebestand override
            // below reads from this dictionary.
            returnArtikel.FunktionsAttribute = TArtikelAttribut.GetAttributes(wawi, shop.Marketplace, returnArtikel.WawiId);

            // Filters are applied first, then the settings loaded for this specific article.
            foreach (FilterArtikel filter in filterList)
                filter.Apply(returnArtikel);

            SettingsConnector.LoadSettings(unicorn, shop, returnArtikel).Apply(returnArtikel);

            // Stored unicorn messages for the article and its variants are merged into two texts.
            // Error and assert messages go into errorMessage, and inactive reasons go into
            // inactiveMessage.
            List<UArtikel> errorList = UArtikel.GetAllErrorFromWawiId(unicorn, shop, returnArtikel);
            List<UArtikel> assereList = UArtikel.GetAllAssertsFromWawiId(unicorn, shop, returnArtikel);
            List<UArtikel> inactiveList = UArtikel.GetAllInactiveFromWawiId(unicorn, shop, returnArtikel);
            List<UVariant> variantErrorList = UVariant.GetAllErrorFromWawiId(unicorn, shop, returnArtikel);
            List<UVariant> variantAssereList = UVariant.GetAllAssertsFromWawiId(unicorn, shop, returnArtikel);
            List<UVariant> variantInactiveList = UVariant.GetAllInactiveFromWawiId(unicorn, shop, returnArtikel);

            string errorMessage = string.Empty;
            string inactiveMessage = string.Empty;

            foreach (UArtikel uArtikel in errorList)
            {
                // A message is skipped when it is empty or contains WasSuppressed, NotFound or
                // zugewiesen. It is also skipped when it contains already in any case, or when
                // errorMessage already contains it as a substring. Kept messages are joined with
                // line breaks.
                if (uArtikel.Message.HasContent() && !uArtikel.Message.Contains("WasSuppressed") && !uArtikel.Message.Contains("NotFound") && !uArtikel.Message.Contains("zugewiesen") && !uArtikel.Message.ToLower().Contains("already") && !errorMessage.Contains(uArtikel.Message))
                {
                    errorMessage += (errorMessage.HasContent() ? System.Environment.NewLine : string.Empty) + uArtikel.Message;
                }
            }
            foreach (UArtikel uArtikel in assereList)
            {
                if (uArtikel.Message.HasContent() && !uArtikel.Message.Contains("WasSuppressed") && !uArtikel.Message.Contains("NotFound") && !uArtikel.Message.Contains("zugewiesen") && !uArtikel.Message.ToLower().Contains("already") && !errorMessage.Contains(uArtikel.Message))
                {
                    errorMessage += (errorMessage.HasContent() ? System.Environment.NewLine : string.Empty) + uArtikel.Message;
                }
            }

            foreach (UArtikel uArtikel in inactiveList)
            {
                if (uArtikel.InactiveReason.HasContent())
                {
                    // Reasons are stored pipe-separated. Each trimmed reason is kept once, and is
                    // dropped if the article's InactiveReason already contains it. Example: "A |
                    // B|A" yields A and B on separate lines.
                    string[] reasons = uArtikel.InactiveReason.Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                    if (reasons != null)
                    {
                        foreach (string s in reasons)
                        {
                            if (s.Trim().HasContent() && !inactiveMessage.Contains(s.Trim()) && !returnArtikel.InactiveReason.Contains(s.Trim()))
                            {
                                inactiveMessage += (inactiveMessage.HasContent() ? System.Environment.NewLine : string.Empty) + s.Trim();
                            }
                        }
                    }
                }
            }

            // Variant error and assert messages pass the same filter into the same errorMessage
            // text, so a message shared by article and variant appears once.
            foreach (UVariant uVariant in variantErrorList)
            {
                if (uVariant.Message.HasContent() && !uVariant.Message.Contains("WasSuppressed") && !uVariant.Message.Contains("NotFound") && !uVariant.Message.Contains("zugewiesen") && !uVariant.Message.ToLower().Contains("already") && !errorMessage.Contains(uVariant.Message))
                {
                    errorMessage += (errorMessage.HasContent() ? System.Environment.NewLine : string.Empty) + uVariant.Message;
                }
            }
            foreach (UVariant uVariant in variantAssereList)
            {
                if (uVariant.Message.HasContent() && !uVariant.Message.Contains("WasSuppressed") && !uVariant.Message.Contains("NotFound") && !uVariant.Message.Contains("zugewiesen") && !uVariant.Message.ToLower().Contains("already") && !errorMessage.Contains(uVariant.Message))
                {
                    errorMessage += (errorMessage.HasContent() ? System.Environment.NewLine : string.Empty) + uVariant.Message;
                }
            }

            // Variant inactive reasons go through the same splitting and deduplication as the
            // article's.
            foreach (UVariant uVariant in variantInactiveList)
            {
                if (uVariant.InactiveReason.HasContent())
                {
                    string[] reasons = uVariant.InactiveReason.Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                    if (reasons != null)
                    {
                        foreach (string s in reasons)
                        {
                            if (s.Trim().HasContent() && !inactiveMessage.Contains(s.Trim()) && !returnArtikel.InactiveReason.Contains(s.Trim()))
                            {
                                inactiveMessage += (inactiveMessage.HasContent() ? System.Environment.NewLine : string.Empty) + s.Trim();
                            }
                        }
                    }
                }
            }

            // New text is appended to the existing messages, with a line break only when both
            // parts have content.
            returnArtikel.ErrorMessages += (returnArtikel.ErrorMessages.HasContent() && errorMessage.HasContent() ? System.Environment.NewLine : string.Empty) + errorMessage;
            returnArtikel.InactiveReason += (returnArtikel.InactiveReason.HasContent() && inactiveMessage.HasContent() ? System.Environment.NewLine : string.Empty) + inactiveMessage;

            // Wawi active flag; ValueFinal may be switched off further below.
            returnArtikel.MultiAktiv.ValueWawi = this.Aktiv;

            // Fakebestand setzen
            if (!returnArtikel.StockPolicy && Math.Floor(returnArtikel.Lagerbestand) == 0)
            {
                // Without stock policy and with stock under 1, the shop's default stock is used
                // instead. Example: stock 0.5 floors to 0, so the default applies.
                returnArtikel.LagerbestandWawi = shopSettings.NoStockPolicyDefaultStock;
            }
            if ((returnArtikel.FunktionsAttribute != null) && (returnArtikel.FunktionsAttribute.ContainsKey("fakebestand")))
            {
                try
                {
                    // A fakebestand function attribute overrides the stock and turns stock policy
                    // on. A value that cannot be converted to a number throws before either
                    // assignment, so both stay unchanged.
                    returnArtikel.LagerbestandWawi = Convert.ToDecimal(returnArtikel.FunktionsAttribute["fakebestand"]);
                    returnArtikel.StockPolicyWawi = true;
                }
                catch
                { }
            }

            // Deaktivate if there are no warehouse articles
            if (returnArtikel.StockPolicy && returnArtikel.Lagerbestand <= 0 && !supportedFeatures.Contains(Features.DisableActiveStateByStockZero))
            {
                // Articles tracked by stock with none left are deactivated, unless the supported
                // features include DisableActiveStateByStockZero.
                returnArtikel.MultiAktiv.ValueFinal = false;
            }

            // Runs last, after stock and active state are settled.
            InheritCategories(wawi, shop, returnArtikel);

            return returnArtikel;
        }

        /// <summary>
        /// The Wawi's condition of this article: its codes for the marketplaces and its names; the
        /// article's Condition is the eBay or else the Google grade they map to, new when neither
        /// names one, with the German name as its text.
        /// </summary>
        private void AddZustand(DatabaseConnector wawi, Artikel returnArtikel)
        {
            // Zustand
            try
            {
                // A Zustand of zero or less skips every lookup. Condition is still computed at the
                // end from the values the fields already hold.
                if (this.Zustand > 0)
                {
                    TZustand tZustand = null;
                    ExceptionUtils.DoCatched(() => tZustand = wawi.Select<TZustand>().Where(TZustand.Columns.ID, this.Zustand).ExecuteFirst(), false);
                    if (tZustand != null)
                    {
                        // Each field is filled in its own try block, so one failing field does not
                        // stop the others.
                        try
                        {
                            if (tZustand.Suffix.HasContent())
                            {
                                returnArtikel.ZustandSuffix = tZustand.Suffix;
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e);
                        }
                        try
                        {
                            // Google grade from the Wawi code: 4, 3 and 1 map to named grades, and
                            // every other positive code to Unknown.
                            if (tZustand.Code > 0)
                            {
                                switch (tZustand.Code)
                                {
                                    case 4:
                                        returnArtikel.ZustandGoogle = Condition.LikeNew;
                                        break;

                                    case 3:
                                        returnArtikel.ZustandGoogle = Condition.Refurbished;
                                        break;

                                    case 1:
                                        returnArtikel.ZustandGoogle = Condition.ForPartsOrNotWorking;
                                        break;

                                    default:
                                        returnArtikel.ZustandGoogle = Condition.Unknown;
                                        break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e);
                        }
                        try
                        {
                            if (tZustand.EbayCode > 0)
                            {
                                // eBay codes 2000 and 2500 both give Refurbished, and 3000 and
                                // 5000 both give Good; an unlisted positive code gives Unknown.
                                switch (tZustand.EbayCode)
                                {
                                    case 1750:
                                        returnArtikel.ZustandEbay = Condition.NewWithDefect;
                                        break;

                                    case 2000:
                                    case 2500:
                                        returnArtikel.ZustandEbay = Condition.Refurbished;
                                        break;

                                    case 2750:
                                        returnArtikel.ZustandEbay = Condition.LikeNew;
                                        break;

                                    case 3000:
                                        returnArtikel.ZustandEbay = Condition.Good;
                                        break;

                                    case 4000:
                                        returnArtikel.ZustandEbay = Condition.VeryGood;
                                        break;

                                    case 5000:
                                        returnArtikel.ZustandEbay = Condition.Good;
                                        break;

                                    case 6000:
                                        returnArtikel.ZustandEbay = Condition.Acceptable;
                                        break;

                                    case 7000:
                                        returnArtikel.ZustandEbay = Condition.ForPartsOrNotWorking;
                                        break;

                                    default:
                                        returnArtikel.ZustandEbay = Condition.Unknown;
                                        break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e);
                        }
                        try
                        {
                            if (tZustand.AmazonCode > 0)
                            {
                                // Amazon codes come in pairs sharing a grade (1 and 5, 2 and 6, 3
                                // and 7, 4 and 8). 10 is new with defect, and any other positive
                                // code is Unknown.
                                switch (tZustand.AmazonCode)
                                {
                                    case 1:
                                    case 5:
                                        returnArtikel.ZustandAmazon = Condition.LikeNew;
                                        break;

                                    case 2:
                                    case 6:
                                        returnArtikel.ZustandAmazon = Condition.VeryGood;
                                        break;

                                    case 3:
                                    case 7:
                                        returnArtikel.ZustandAmazon = Condition.Good;
                                        break;

                                    case 4:
                                    case 8:
                                        returnArtikel.ZustandAmazon = Condition.Acceptable;
                                        break;

                                    case 10:
                                        returnArtikel.ZustandAmazon = Condition.NewWithDefect;
                                        break;

                                    default:
                                        returnArtikel.ZustandAmazon = Condition.Unknown;
                                        break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e);
                        }

                        try
                        {
                            TZustandSprache tZustandSpracheDe = null;
                            // Name rows are selected by condition id and by language 1 for the
                            // German text and 2 for the English text. A missing row or empty name
                            // keeps the existing text.
                            ExceptionUtils.DoCatched(() => tZustandSpracheDe = wawi.Select<TZustandSprache>().Where(TZustandSprache.Columns.ID, tZustand.Id).Where(TZustandSprache.Columns.Sprache, 1).ExecuteFirst(), false);
                            if (tZustandSpracheDe != null)
                            {
                                if (tZustandSpracheDe.Name.HasContent())
                                {
                                    returnArtikel.ZustandStringDe = tZustandSpracheDe.Name;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e);
                        }
                        try
                        {
                            TZustandSprache tZustandSpracheEn = null;
                            ExceptionUtils.DoCatched(() => tZustandSpracheEn = wawi.Select<TZustandSprache>().Where(TZustandSprache.Columns.ID, tZustand.Id).Where(TZustandSprache.Columns.Sprache, 2).ExecuteFirst(), false);
                            if (tZustandSpracheEn != null)
                            {
                                if (tZustandSpracheEn.Name.HasContent())
                                {
                                    returnArtikel.ZustandStringEn = tZustandSpracheEn.Name;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning(e);
            }

            // Example: eBay Unknown with Google Refurbished gives Refurbished, and both Unknown
            // gives New. The Amazon grade is not part of this choice.
            returnArtikel.Condition = returnArtikel.ZustandEbay != Condition.Unknown ? returnArtikel.ZustandEbay
                : returnArtikel.ZustandGoogle != Condition.Unknown ? returnArtikel.ZustandGoogle : Condition.New;
            returnArtikel.ConditionText = returnArtikel.ZustandStringDe;
        }
        #endregion
    }
}
