/*
 * Connects one shop to Rakuten in batches: the constructor fixes the feature flags and payment
 * types, and OnCreate loads the shop settings and API key before any export runs. AddArtikel
 * screens an article, posts it to products/addProduct, stores the returned product id, and then
 * pushes links, attributes and any variant definition one at a time. SetArtikel compares the
 * stored and the new variant-definition hash. It then either adds a definition, deletes and
 * re-adds the whole article, or edits the product and replaces its links and attributes.
 * SetArtikelQuick sends a reduced edit and hands anything variant-related to the full update path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Common.Settings.Shops;

namespace Draderel.Marketplace.Rakuten
{
    public partial class RakutenConnector : BatchMarketplaceConnector
    {
        /// <summary>
        /// Set only in OnCreate from the shop's access settings; null until then.
        /// </summary>
        string apiKey;
        /// <summary>
        /// Read by AddArtikel for HandleToManyEigenschaften, so OnCreate must have run before any
        /// article is added.
        /// </summary>
        RakutenShopSettings rakutenSettings;

        /// <summary>
        /// Fixed limits and suppression time for this marketplace, given to the base connector
        /// through the overrides below.
        /// </summary>
        public override int MaxPicturesOnMarketplace
        {
            get
            {
                return 10;
            }
        }

        public override long MaxArticleOnMarketplace
        {
            get
            {
                return 100000;
            }
        }

        /// <summary>
        /// Returns the onlyAllowedTags field of this partial class as it stands.
        /// </summary>
        public override List<string> OnlyAllowedTags
        {
            get
            {
                return onlyAllowedTags;
            }
        }

        public override int SuppressMinutes { get { return 30; } }

        /// <summary>
        /// Passes the shop, the name "Rakuten" and the supported feature flags to the base
        /// connector.
        /// </summary>
        public RakutenConnector(UShop shop) :
            base(shop, nameof(Rakuten),
                Features.LinkArtikel,
                Features.ManuelFreitextKonfigShopeigenschaften,
                Features.Merkmale,
                Features.NurMitPreis,
                Features.ShopPflichtfelder,
                Features.SoftwareFreitextKonfigShopeigenschaften,
                Features.Variation,
                Features.VariationenAlsListe,
                Features.VariationenAuswahlbox,
                Features.VariationenBeschrnkungFlexibel,
                Features.VariationenFormatierung,
                Features.VariationenLagerbestand,
                Features.VariationenPreise,
                Features.VariationenZusatzvariationen,
                Features.VariationUeberschreibtFreitexte
            )
        {
            // Clearing first means the list ends up with only the thirteen payment types added
            // below, whatever it held before.
            SupportedZahlungsarten.Clear();
            SupportedZahlungsarten.Add(Zahlungsart.Kreditkarte);// Kreditkarte	Kreditkarte (VISA, Mastercard, American Express)
            SupportedZahlungsarten.Add(Zahlungsart.Lastschrift);// Lastschrift	Lastschrift, manuelle Erhebung
            SupportedZahlungsarten.Add(Zahlungsart.Nachnahme);// Nachnahme	Nachnahme
            SupportedZahlungsarten.Add(Zahlungsart.Rechnung);// Rechnung	Rechnung
            SupportedZahlungsarten.Add(Zahlungsart.Vorkasse);// Vorkasse	Vorkasse
            SupportedZahlungsarten.Add(Zahlungsart.Abbuchung);// Abbuchung	Lastschrift, Einzug DTA
            SupportedZahlungsarten.Add(Zahlungsart.Treuhand);// Treuhand	Treuhandkonto/-service
            SupportedZahlungsarten.Add(Zahlungsart.Ueberweisung);// Ueberweisung	Überweisung, Gutschrift (z.B. Verrechnung mit vorhandenen Einnahmen)
            SupportedZahlungsarten.Add(Zahlungsart.Wechsel);// Wechsel	Wechsel
            SupportedZahlungsarten.Add(Zahlungsart.Verrechnung);// Verrechnung	Verrechnung
            SupportedZahlungsarten.Add(Zahlungsart.IPayment);// IPayment	IPayment-Modul
            SupportedZahlungsarten.Add(Zahlungsart.Yapital);// Yapital	Yapital
            SupportedZahlungsarten.Add(Zahlungsart.RakutenCredit);// RakutenCredit	Rakuten Credit
        }

        public override void OnCreate()
        {
            // The base setup runs first, and the settings are loaded only after it.
            base.OnCreate();
            // Loads this shop's settings from the unicorn database and converts them to the
            // Rakuten-specific settings type.
            rakutenSettings = SettingsConnector.LoadSettings(unicorn, Shop, false).To<RakutenShopSettings>();
            // GetValidKey is called once here, so the key is fixed for the life of this connector
            // instance.
            apiKey = rakutenSettings.Access.To<RakutenAccess>().GetValidKey();
        }

        /// <summary>
        /// Lookup from the internal tax enum to numeric tax keys; a rate not listed here has no
        /// key.
        /// </summary>
        readonly Dictionary<Interface.Steuer, int> steuerSchluesselMapping = new Dictionary<Interface.Steuer, int> {
{ Interface.Steuer.MwSt19, 1 }, /* 1	19 % */
{ Interface.Steuer.MwSt7, 2 }, /* 2	7 % */
{ Interface.Steuer.NoMwSt, 3 }, /* 3	0 % */
{ Interface.Steuer.MwSt10P7, 4 }, /* 4	10.7% */
{ Interface.Steuer.MwSt10, 10 }, /* 10	10 % */
{ Interface.Steuer.MwSt12, 11 }, /* 11	12 % */
{ Interface.Steuer.MwSt20, 12 } /* 12	20 % */
};

        /// <summary>
        /// Lookup from internal units to the short unit strings used for base prices; any unit not
        /// listed has no entry.
        /// </summary>
        readonly Dictionary<Interface.Unit, string> basepriceUnitMapping = new Dictionary<Interface.Unit, string> {
{ Unit.Milliliter, "ml" }, //"Milliliter"],
{ Unit.Liter, "l" }, //Liter"],
{ Unit.Gramm, "g" }, //Gramm"],
{ Unit.Kilogramm, "kg" }, //Kilogramm"],
{ Unit.Centimeter, "cm" }, //Zentimeter"],
{ Unit.Meter, "m" }, //Meter"],
{ Unit.Quadratmeter, "m²" }, //Quadratmeter"],
{ Unit.Kubikmeter, "m³" } //Kubikmeter"]
};

        /// <summary>
        /// Erstellt einen Artikel im Shop.
        /// </summary>
        /// <param name="artikel">Der zu exportierende Artikel</param>
        public override void AddArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            // The screening checks below run in order, and the first one that fails ends the call.
            Log.Transaction("Adding Artikel {0}", artikel);

            if (!artikel.HasPrice)
            {
                Log.ReleaseVerbose("Artikel {0} has no price, rejected!", artikel);
                // An article without a price is refused before any request is built.
                onError(ItemError.Artikel.Allgemeines.ArticleHasNoPrice.ToList());
                return;
            }

            if (artikel.Unverkaeuflich)
            {
                Log.ReleaseVerbose("Artikel {0} is Unverkaeuflich, rejected!", artikel);
                onError(ItemError.Artikel.Allgemeines.ArticleNotSellable.ToList());
                return;
            }

            // Applies only when ShopInsteadOfTrigger is positive and Shops is not null. Example:
            // with ShopInsteadOfTrigger 5 and shop WawiIds {3, 7}, the article is refused; with
            // Shops null it passes.
            if (artikel.Shops != null && shopSettings.ShopInsteadOfTrigger > 0 && !artikel.Shops.Any(artikelshop => artikelshop.WawiId == shopSettings.ShopInsteadOfTrigger))
            {
                onError(ItemError.Artikel.Allgemeines.ArticleNotActiveForThisShop.ToList());
                return;
            }

            // An exception while inspecting Parent is only logged, and the article then goes on as
            // if it were not a variant.
            try
            {
                // A child with a parent WawiId above zero, or any VakoArtikel instance, counts as
                // a variant and may be sent alone only when ForceEmulatedVakos is set.
                if ((artikel.Parent != null && artikel.Parent.WawiId > 0) || artikel is VakoArtikel)
                {
                    if (!shopSettings.ForceEmulatedVakos)
                    {
                        Log.ReleaseVerbose("Artikel {0} is VakoArtikel, rejected!", artikel);
                        onError(ItemError.Artikel.Varianten.VariantNotAllowedAsSingleArticle.ToList());
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }


            // With six or more property names, the article is dropped only under IgnoreArtikel.
            // Under any other setting it continues with all its properties.
            if (artikel.EigenschaftenNamen.Count > 5)
            {
                Log.ReleaseVerbose("Artikel {0} has to many (> 5) Eigenschaften", artikel);
                if (rakutenSettings.HandleToManyEigenschaften == RakutenShopSettings.HandleToManyEigenschaftenEnum.IgnoreArtikel)
                {
                    Log.ReleaseVerbose("Setting HandleToManyEigenschaften = IgnoreArtikel, Artikel {0}, rejected!", artikel);
                    return;
                }
            }

            // Free-text properties on the article or on any of its VakoArtikel end the call after
            // logging, and neither onSuccess nor onError is invoked. The same holds for the
            // IgnoreArtikel case above.
            if (artikel.FreitextEigenschaften.Count > 0)
            {
                Log.ReleaseVerbose("Artikel {0} has (Pflicht-)Freifeld, rejected!", artikel);
                return;
            }

            foreach (var da in artikel.VakoArtikel)
            {
                if (da.FreitextEigenschaften.Count > 0)
                {
                    Log.ReleaseVerbose("Artikel {0} has (Pflicht-)Freifeld in Vako, rejected!", artikel);
                    return;
                }
            }

            // The second argument is true here and false in the edit paths, so the two calls build
            // different parameter sets.
            var parameter = BuildArtikelParameters(artikel, true);
            // The article number comes from the unicorn mapping table; the error callback below
            // deletes that mapping again, so a failed add leaves no entry behind.
            parameter["product_art_no"] = UMapping.GetOrCreateMapping(unicorn, Shop, artikel, 240);


            // Everything after the product is created runs only inside this success callback,
            // because links, attributes and variants need the new product id.
            RequestJson("products/addProduct", parameter, success =>
            {
                if (success.ProductId == null)
                {
                    // A missing id is only logged; ShopId is still overwritten with null and
                    // onSuccess receives null.
                    Log.Transaction("Rakuten returned no ProductId!", artikel);
                }
                artikel.ShopId = success.ProductId;

                try
                {
                    // Stores the returned id on the local article record; a failure here is logged
                    // and does not undo the add.
                    var uArtikel = UArtikel.GetFromWawiId(unicorn, Shop, artikel);
                    if (uArtikel != null)
                    {
                        uArtikel.ShopArtId = artikel.ShopId;
                        unicorn.Save(uArtikel);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }


                // Links are renumbered 0, 1, 2, … in list order, which replaces whatever WawiId
                // they arrived with. Each link has its own try, so one failure does not stop the
                // rest.
                int index = 0;
                //Artikel links / Bundle
                foreach (ArtikelLink link in artikel.ArtikelLinks)
                {
                    try
                    {
                        link.WawiId = index++;
                        AddArtikelLink(artikel, link);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Could not add ArtikelLink {0}", link);
                        Log.Warning(ex);
                    }
                }


                // Merges attributes and features by Titel. Attributes go first, so the first entry
                // with a given title wins. Example: attribute "Farbe"=rot and feature "Farbe"=blau
                // yield only rot. The comparison is case-sensitive.
                var excutedAttribute = new List<ArtikelAttribut>();

                foreach (var artikelAttribut in artikel.ArtikelAttribute)
                {
                    try
                    {
                        if (!excutedAttribute.Any(attributes => attributes.Titel.Equals(artikelAttribut.Titel)))
                        {
                            excutedAttribute.Add(artikelAttribut);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception while comparing only skips that one entry.
                        Log.Warning(ex);
                    }
                }

                foreach (var artikelMerkmal in artikel.ArtikelMerkmale)
                {
                    try
                    {

                        if (!excutedAttribute.Any(attributes => attributes.Titel.Equals(artikelMerkmal.Titel)))
                        {
                            excutedAttribute.Add(artikelMerkmal);

                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex);
                    }
                }

                //Attribute
                foreach (var artikelAttribut in excutedAttribute)
                {
                    try
                    {
                        // Both callbacks are empty, so per-attribute results are discarded; only
                        // thrown exceptions reach the log.
                        AddArtikelAttribut(artikel, artikelAttribut, s => { }, s => { });
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Could not add ArtikelAttribut {0}", artikelAttribut);
                        Log.Warning(ex);
                    }
                }

                // The variant definition is posted last, after the attributes, always with index
                // 0.
                if ((artikel.IsVako))
                {
                    try
                    {
                        AddArtikelVariantenDefinition(artikel, 0);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Could not add ArtikelVariantenDefinition");
                        Log.Warning(ex);
                    }
                }

                // Reports success even if some links, attributes or the variant definition failed
                // above.
                onSuccess(success.ProductId);
            }, (error, message, param) =>
            {
                // Undoes the mapping created before the request, then turns the API error into
                // item errors.
                UMapping.DeleteMapping(unicorn, Shop, artikel);
                onError(error.ToItemErrors(this));
            });
        }


        /// <summary>
        /// Bearbeitet einen Artikel im Shop.
        /// </summary>
        /// <param name="artikel">Der zu exportierende Artikel</param>
        public override void SetArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Log.Verbose("Updating Artikel {0}", artikel);

            // Unlike AddArtikel, this path has no check for Unverkaeuflich or free-text
            // properties. Those checks apply only if the article is re-added below.
            if (!artikel.HasPrice)
            {
                Log.Verbose("Artikel {0} has no price, rejected!", artikel);
                onError(ItemError.Artikel.Preise.PriceMustBeGreater0.ToList());
                return;
            }
            if (artikel.Shops != null && shopSettings.ShopInsteadOfTrigger > 0 && !artikel.Shops.Any(artikelshop => artikelshop.WawiId == shopSettings.ShopInsteadOfTrigger))
            {
                onError(ItemError.Artikel.Allgemeines.ArticleNotActiveForThisShop.ToList());
                return;
            }

            // The hash stored for the last upload is compared with the hash of the article as it
            // is now; the outcome picks one of the three branches below.
            var artikelDefinitionHashWright = UArtikel.GetVariantDefinitionHash(unicorn, Shop, artikel);
            var artikelDefinitionHashToBePosted = artikel.VariantDefinitionHash;

            //hat es zuvor keine Variante gegeben aber jetzt? update
            /* 
             INFO: Muss gemacht werden, da Rakuten sonst, als "Varianten" einen kombinierten Artikel definiert
             Wir wollen aber haben, dass in Rakuten der Hauptartikel angeboten wird und alle Varianten darunter geschachtelt sind
             daher muss die Definition des Artikels zu Beginn korrekt eingereicht werden
             */
            if (artikelDefinitionHashWright == null)
            {
                // If neither hash exists, nothing happens here and the plain edit follows. If only
                // the new hash exists, the definition is added, and the edit still follows even if
                // that add throws.
                if (artikelDefinitionHashToBePosted != null)
                {
                    Log.Transaction("Artikel {0} VariantDefinition needs to be added", artikel);
                    // nichts drin - etwas drin
                    try
                    {
                        AddArtikelVariantenDefinition(artikel, 0);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Could not add ArtikelVariantenDefinition");
                        Log.Warning(ex);
                    }
                }
            }
            else if (!string.Equals(artikelDefinitionHashWright, artikelDefinitionHashToBePosted))
            {
                // etwas drin, etwas anderes drin

                //alles zu löschen, sorgt dafür, dass Rakuten aufmacht und auch akzeptiert...
                Log.Transaction("Artikel {0} VariantDefinition needs to be updated", artikel);
                try
                {
                    // Empty callbacks mean the delete result is ignored. The re-add below runs
                    // whether or not the delete worked.
                    DeleteeArtikel(artikel, s => { }, s => { });
                }
                catch (Exception ex)
                {
                    Log.Warning("Could not delete Artikel");
                    Log.Warning(ex);
                }
                try
                {
                    // The caller's callbacks go to AddArtikel, so this call reports through that
                    // method's checks and outcome; the return after it skips the edit request.
                    AddArtikel(artikel, onSuccess, onError);
                }
                catch (Exception ex)
                {
                    Log.Warning("Could not add Artikel");
                    Log.Warning(ex);
                }
                return;
            }

            var parameter = BuildArtikelParameters(artikel, false);
            // The edit targets the product through the ShopId saved when the article was added.
            parameter["product_id"] = artikel.ShopId;

            RequestJson("products/editProduct", parameter, success =>
            {
                try
                {
                    //Links
                    foreach (var wi in UArtikel.GetAllFromWawiId(unicorn, Shop, artikel, new ArtikelLink(), StatusValue.Success, StatusValue.CurrentlyActive))
                    {
                        try
                        {
                            DeleteArtikelLink(artikel, new ArtikelLink { ShopId = wi.ShopArtId, WawiId = wi.SubWawiArtId });
                        }
                        catch (Exception ex)
                        {
                            Log.Warning("Could not delete ArtikelLink {0}", wi.WawiArtId);
                            Log.Warning(ex);
                        }
                    }

                    int index = 0;
                    //Artikel links / Bundle
                    foreach (ArtikelLink link in artikel.ArtikelLinks)
                    {
                        try
                        {
                            link.WawiId = index++;
                            AddArtikelLink(artikel, link);
                        }
                        catch (Exception ex)
                        {
                            Log.Warning("Could not add ArtikelLink {0}", link);
                            Log.Warning(ex);
                        }
                    }

                    //Attribute
                    foreach (var artikelAttribut in artikel.ArtikelAttribute)
                    {
                        // Works on a copy, so replacing ShopId below never changes the attribute
                        // held by the article.
                        var artikelAttributCopy = new ArtikelAttribut
                        {
                            Titel = artikelAttribut.Titel,
                            Wert = artikelAttribut.Wert,
                            ShopId = artikelAttribut.ShopId,
                            Message = artikelAttribut.Message,
                            Shop = artikelAttribut.Shop,
                            Status = artikelAttribut.Status,
                            WawiId = artikelAttribut.WawiId
                        };

                        // A ShopId containing '-' is swapped for the ShopId of the active local
                        // record, if one exists. Any error leaves the copied ShopId as it was.
                        if (artikelAttributCopy.ShopId != null && artikelAttributCopy.ShopId.Contains('-'))
                        {
                            try
                            {
                                var uArtikel = UArtikel.GetFromWawiId(unicorn, Shop, artikel, artikelAttributCopy, StatusValue.CurrentlyActive);
                                if (uArtikel != null)
                                {
                                    var a1 = uArtikel.ToArtikel();
                                    if (a1 != null)
                                    {
                                        artikelAttributCopy.ShopId = a1.ShopId;
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        // This call sits outside any per-item try, so an exception here ends the
                        // remaining attribute and feature loops through the outer catch.
                        SettArtikelAttribut(artikel, artikelAttributCopy, s => { }, s => { });
                    }

                    foreach (var artikelMerkmal in artikel.ArtikelMerkmale)
                    {
                        var artikelMerkmalCopy = new ArtikelAttribut
                        {
                            Titel = artikelMerkmal.Titel,
                            Wert = artikelMerkmal.Wert,
                            ShopId = artikelMerkmal.ShopId,
                            Message = artikelMerkmal.Message,
                            Shop = artikelMerkmal.Shop,
                            Status = artikelMerkmal.Status,
                            WawiId = artikelMerkmal.WawiId
                        };

                        // Features go through the same ShopId lookup as attributes. Unlike
                        // AddArtikel, there is no merging by Titel here, so a feature is sent even
                        // if an attribute has the same title.
                        if (artikelMerkmalCopy.ShopId != null && artikelMerkmalCopy.ShopId.Contains('-'))
                        {
                            try
                            {
                                var uArtikel = UArtikel.GetFromWawiId(unicorn, Shop, artikel, artikelMerkmalCopy, StatusValue.CurrentlyActive);
                                if (uArtikel != null)
                                {
                                    var a1 = uArtikel.ToArtikel();
                                    if (a1 != null)
                                    {
                                        artikelMerkmalCopy.ShopId = a1.ShopId;
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        SettArtikelAttribut(artikel, artikelMerkmalCopy, s => { }, s => { });
                    }
                }
                catch (Exception ex)
                {
                    // Failures in links or attributes are logged only verbosely, and the update
                    // still counts as successful.
                    Log.Verbose(ex);
                }

                if (artikel.IsVako)
                {
                    try
                    {
                        // After a successful edit of a variant parent, its variants are queued for
                        // their own UpdateVako run.
                        UVariant.ReSchedule(unicorn, artikel, Shop, ActionValue.UpdateVako, "RakutenConnector: Article was successfully updated and was, has or is vako, so also reschedule variants");
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Could not reshedule variants for mod");
                        Log.Warning(ex);
                    }
                }

                onSuccess(null);
            }, (error, message, param) =>
            {
                // Known error codes are checked in the order returned, and the first match wins.
                // Any other error, or a null Errors list, falls through to the generic conversion.
                if (error.Errors != null)
                {
                    foreach (var e in error.Errors)
                    {
                        if (e.Code == 41) //Specified shop product id is invalid
                        {
                            onError(ItemError.Artikel.Allgemeines.ShopIdIsInvalid.ToList());
                            return;
                        }

                        if (e.Code == 2210) // Product not found
                        {
                            onError(ItemError.Artikel.Allgemeines.ArticleNotFound.ToList());
                            return;
                        }
                    }
                }
                onError(error.ToItemErrors(this));
            });
        }

        /// <summary>
        /// Bearbeitet Preis und Bestand eines Artikels im Shop.
        /// </summary>
        /// <param name="artikel">Der zu exportierende Artikel</param>
        public override void SetArtikelQuick(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            if (!artikel.HasPrice)
            {
                Log.Verbose("Artikel {0} has no price, rejected!", artikel);
                onError(ItemError.Artikel.Preise.PriceMustBeGreater0.ToList());
                return;
            }
            if (artikel.Shops != null && shopSettings.ShopInsteadOfTrigger > 0 && !artikel.Shops.Any(artikelshop => artikelshop.WawiId == shopSettings.ShopInsteadOfTrigger))
            {
                onError(ItemError.Artikel.Allgemeines.ArticleNotActiveForThisShop.ToList());
                return;
            }

            // Any sign of variants sends the article through SettArtikel with the same callbacks.
            // Only plain articles take the reduced edit below.
            if (artikel.IsVako || (artikel.VakoArtikel != null && artikel.VakoArtikel.Count > 0) ||
                (artikel.EigenschaftenNamen != null && artikel.EigenschaftenNamen.Count > 0) ||
                artikel.VariantDefinitionHash != null)
            {
                SettArtikel(artikel, onSuccess, onError);
                return;
            }

            Log.Verbose("Quick Updating Artikel {0}", artikel);

            // The extra true argument asks BuildArtikelParameters for the quick parameter set,
            // which is again keyed by the stored ShopId.
            var parameter = BuildArtikelParameters(artikel, false, true);
            parameter["product_id"] = artikel.ShopId;


            RequestJson("products/editProduct", parameter, success =>
            {
                if (artikel.IsVako)
                {
                    try
                    {
                        // Stock at or below Artikel.QuickPrioLimit queues the variants as
                        // UpdatePriceQuickVako, and higher stock queues them as UpdatePriceVako.
                        if (artikel.Lagerbestand <= Artikel.QuickPrioLimit)
                        {
                            UVariant.ReSchedule(unicorn, artikel, Shop, ActionValue.UpdatePriceQuickVako, "RakutenConnector: Article was successfully updated quick and was, has or is vako, so also reschedule variants");
                        }
                        else
                        {
                            UVariant.ReSchedule(unicorn, artikel, Shop, ActionValue.UpdatePriceVako, "RakutenConnector: Article was successfully updated quick and was, has or is vako, so also reschedule variants");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Could not reshedule variants for modquick");
                        Log.Warning(ex);
                    }
                }

                onSuccess(null);
            }, (error, message, param) =>
            {
                // Uses the same mapping of error codes 41 and 2210 as SetArtikel; every other
                // error goes through ToItemErrors.
                if (error.Errors != null)
                {
                    foreach (var e in error.Errors)
                    {
                        if (e.Code == 41) //Specified shop product id is invalid
                        {
                            onError(ItemError.Artikel.Allgemeines.ShopIdIsInvalid.ToList());
                            return;
                        }

                        if (e.Code == 2210) // Product not found
                        {
                            onError(ItemError.Artikel.Allgemeines.ArticleNotFound.ToList());
                            return;
                        }
                    }
                }

                onError(error.ToItemErrors(this));
            });
        }
    }
}
