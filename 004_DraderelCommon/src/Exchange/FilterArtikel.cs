/*
 * Applies one configurable rule to an article, either deciding whether the article stays active or
 * rewriting its prices. Each instance holds a rule code in Type, the option values that code
 * needs, and the boolean Value that a matching article receives. Setting Type clears the options
 * and refills them with that code's defaults, so Type has to be set before any option is filled
 * in. Apply reads those options, usually converting them with Convert, and writes only to the
 * article passed in. Conversion and lookup errors inside the guarded branches are logged at
 * verbose level and leave the article as it stood at the point of failure.
 */
using System;
using System.Linq;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Common.Exchange
{
    /// <summary>
    /// One class covers every article rule kind; the byte constants below choose which branch of
    /// the setter and of Apply is used.
    /// </summary>
    public class FilterArtikel : Filter
    {
        /// <summary>
        /// Sealed so that subclasses cannot skip the option reset that each Type change performs in
        /// the setter below.
        /// </summary>
        public sealed override byte Type
        {
            get
            {
                return base.Type;
            }
            set
            {
                // The base setter runs first, and the switch below reads Type back through the
                // getter, so it branches on whatever the base class ended up storing.
                base.Type = value;

                // Clearing discards every option value from the previous rule kind, so reassigning
                // Type, even to the same code, resets a configured rule to its defaults. Codes
                // with no case below (AllArticle, Dropshipping, EanNichtVorhanden) leave options
                // empty.
                options.Clear();

                switch (Type)
                {
                    case Manufacturer:
                        // A zero default id is converted with Convert.ToInt64 in Apply and
                        // compared with Hersteller.WawiId.
                        options.Add("Manufacturer", 0);
                        break;
                    case Price:
                        // "OverUnder" is lowercased in Apply and compared with "over" and "under";
                        // any other text matches neither branch, so the rule then changes nothing.
                        options.Add("OverUnder", "Over");
                        options.Add("Price", 0);
                        break;
                    case Customer:
                        options.Add("Customer", 0);
                        break;
                    case PriceAdaptation:
                        // These six keys feed the price calculation in Apply. ExtraCharge and
                        // ExtraPercentage at zero make Apply restore the stored original prices
                        // instead of calculating new ones.
                        options.Add("ExtraCharge", 0);
                        options.Add("ExtraPercentage", 0);
                        options.Add("Sequence", 0);
                        options.Add("Round", 0);
                        options.Add("Smooth", 0);
                        // Stored as a bool here, while Apply passes it through Convert.ToBoolean
                        // with "False" as the fallback for a null value.
                        options.Add("SmoothEnabled", false);
                        break;
                    case WawiShop:
                        options.Add("WawiShop", 0);
                        break;
                    case WawiShopInvert:
                        // The inverted shop rule reuses the "WawiShop" key, so both shop branches
                        // of Apply read the shop id the same way.
                        options.Add("WawiShop", 0);
                        break;
                    case Stock:
                        // Stock is the only OverUnder rule whose default direction is "Under".
                        options.Add("OverUnder", "Under");
                        options.Add("Stock", 0);
                        break;
                    case PreisDifferenz:
                        options.Add("OverUnder", "Over");
                        options.Add("Delta", 0);
                        break;
                    case Pictures:
                        options.Add("OverUnder", "Over");
                        options.Add("Count", 0);
                        break;
                    case VariantenVakos:
                        options.Add("OverUnder", "Over");
                        options.Add("Count", 0);
                        break;
                    case DynamischerText:
                        // Apply lowercases "Property" before comparing, so the stored case does
                        // not matter; a value outside the listed names makes the rule match
                        // nothing.
                        options.Add("Property", "Kategoriebaum"); //Kategoriebaum, Name, Steuersatz, ArtNr, EAN, MPN, ISBN
                        options.Add("Text", string.Empty);
                        break;
                    case Lieferstatus:
                        options.Add("Delivery", 0);
                        break;
                    case Lager:
                        options.Add("Lager", 0);
                        break;
                    case Versandklasse:
                        options.Add("ShippingClass", 0);
                        break;
                    case Artikelgewicht:
                        options.Add("OverUnder", "Over");
                        // Weight defaults are doubles, while Apply converts them with
                        // Convert.ToSingle before comparing.
                        options.Add("Artikelgewicht", 0.0);
                        break;
                    case Versandgewicht:
                        options.Add("OverUnder", "Over");
                        options.Add("Versandgewicht", 0.0);
                        break;
                    case Zustand:
                        options.Add("Condition", 0);
                        break;
                }
            }
        }

        /// <summary>
        /// Registers a display name for every rule code, then sets the starting rule kind.
        /// </summary>
        public FilterArtikel()
        {
            // Keyed by the rule code constants below; a code without an entry here has no
            // registered name.
            filterNames.Add(AllArticle, "AllArticle");
            filterNames.Add(Manufacturer, "Manufacturer");
            filterNames.Add(Customer, "Customer");
            filterNames.Add(Price, "Price");
            filterNames.Add(PriceAdaptation, "PiceAdaptation");
            filterNames.Add(PreisDifferenz, "PreisDifferenz");
            filterNames.Add(Dropshipping, "Dropshipping");
            filterNames.Add(WawiShop, "WawiShop");
            filterNames.Add(WawiShopInvert, "WawiShopInvert");
            filterNames.Add(Stock, "Stock");
            filterNames.Add(Pictures, "Pictures");
            filterNames.Add(VariantenVakos, "VariantenVakos");
            filterNames.Add(DynamischerText, "DynamischerText");
            filterNames.Add(Lieferstatus, "Delivery");
            filterNames.Add(Lager, "Lager");
            filterNames.Add(Versandklasse, "ShippingClass");
            filterNames.Add(Artikelgewicht, "Artikelgewicht");
            filterNames.Add(Versandgewicht, "Versandgewicht");
            filterNames.Add(Zustand, "Condition");
            filterNames.Add(EanNichtVorhanden, "EanNichtVorhanden");

            // Assigning through the property runs the setter, so a new instance starts as
            // AllArticle with an empty options collection.
            Type = AllArticle;
        }

        /// <summary>
        /// Each code is a distinct case label in both the Type setter and Apply, so two constants
        /// with the same value would not compile. The codes are not in name order, for example
        /// WawiShopInvert is 14 while WawiShop is 5.
        /// </summary>
        public const byte AllArticle = 0;
        public const byte Manufacturer = 1;
        public const byte Customer = 2;
        public const byte Price = 3;
        public const byte PriceAdaptation = 4;
        public const byte WawiShop = 5;
        public const byte Stock = 6;
        public const byte PreisDifferenz = 7;
        public const byte Dropshipping = 8;
        public const byte Pictures = 9;
        public const byte VariantenVakos = 10;
        public const byte DynamischerText = 11;
        public const byte Lieferstatus = 12;
        public const byte Lager = 13;
        public const byte WawiShopInvert = 14;
        public const byte Versandklasse = 15;
        public const byte Artikelgewicht = 16;
        public const byte Versandgewicht = 17;
        public const byte Zustand = 18;
        public const byte EanNichtVorhanden = 19;

        /// <summary>
        /// Most branches follow one pattern: when the article meets the rule's condition,
        /// MultiAktiv.ValueFilter is set to Value, and only when Value is false is InactiveReason
        /// set to a text naming the rule. When the condition is not met, both fields keep whatever
        /// they held before. The shop rules and PriceAdaptation depart from this pattern, as noted
        /// at each.
        /// </summary>
        public override void Apply(Draderel.Interface.Artikel artikel)
        {
            // An inactive rule leaves the article completely untouched, including its prices.
            if (IsActive)
                switch (Type)
                {
                    // Matches every article unconditionally, so the article simply receives Value.
                    case AllArticle:
                        artikel.MultiAktiv.ValueFilter = Value;
                        if (!Value)
                            artikel.InactiveReason = "Artikelregel: Alle Artikel";
                        break;
                    // An article without Hersteller is skipped, leaving its state unchanged.
                    case Manufacturer:

                        if (artikel.Hersteller != null)
                        {
                            try
                            {

                                // The option is converted on each call; a value that cannot become
                                // a long throws, is logged, and the article stays unchanged.
                                if (Convert.ToInt64(this.Options["Manufacturer"]) == artikel.Hersteller.WawiId)
                                {
                                    artikel.MultiAktiv.ValueFilter = Value;
                                    if (!Value)
                                        artikel.InactiveReason = "Artikelregel: Hersteller";
                                }

                            }
                            catch (Exception e)
                            {
                                Log.Verbose(e);
                            }
                        }
                        break;
                    // A null KundenGruppen skips the rule; an empty collection runs the loop zero
                    // times and also changes nothing.
                    case Customer:
                        if (!(artikel.KundenGruppen == null))
                        {
                            try
                            {
                                foreach (Kundengruppe kundengruppe in artikel.KundenGruppen)
                                {
                                    // The match is against the "Customer" option that the Type setter
                                    // creates.
                                    if (kundengruppe.WawiId == Convert.ToInt64(this.Options["Customer"]))
                                    {
                                        artikel.MultiAktiv.ValueFilter = Value;
                                        if (!Value)
                                            artikel.InactiveReason = "Artikelregel: Kundengruppe";
                                        // Leaves only the foreach once the first matching group
                                        // has been applied, so repeated matches cannot set the
                                        // reason twice.
                                        break;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Verbose(e);
                            }
                        }
                        break;
                    // Unlike the other rules this branch ignores Value: an article listed in the
                    // configured shop is forced active and its reason cleared, any other article
                    // is forced inactive. An article with Shops null is left as it was.
                    case WawiShop:
                        if (!(artikel.Shops == null))
                        {
                            try
                            {

                                // The exclusion is written before the shop id is converted and
                                // before the loop, so if the conversion throws the article remains
                                // excluded with the Webshop reason.
                                artikel.MultiAktiv.ValueFilter = false;
                                artikel.InactiveReason = "Artikelregel: Webshop";

                                // Converted once outside the loop, so a bad option value fails
                                // before any shop is examined.
                                long shopId = Convert.ToInt64(Options["WawiShop"]);

                                foreach (WawiShop shop in artikel.Shops)
                                {
                                    if (shop.WawiId == shopId)
                                    {
                                        // Clearing the reason undoes the text written just above,
                                        // so an article found in the shop carries no Webshop
                                        // reason.
                                        artikel.MultiAktiv.ValueFilter = true;
                                        artikel.InactiveReason = string.Empty;
                                        break;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Verbose(e);
                            }
                        }
                        break;
                    // The mirror of the shop rule, also ignoring Value: an article found in the
                    // configured shop is excluded, any other article with a non-null Shops is set
                    // active. The reason is written only on exclusion and is not cleared
                    // otherwise.
                    case WawiShopInvert:
                        if (!(artikel.Shops == null))
                        {
                            try
                            {

                                // Set before the loop so an article whose shops do not include the
                                // id ends up active; with an empty Shops collection the article is
                                // also set active.
                                artikel.MultiAktiv.ValueFilter = true;

                                long shopId = Convert.ToInt64(Options["WawiShop"]);

                                foreach (WawiShop shop in artikel.Shops)
                                {
                                    if (shop.WawiId == shopId)
                                    {
                                        artikel.MultiAktiv.ValueFilter = false;
                                        artikel.InactiveReason = "Artikelregel: Webshop";
                                        break;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Verbose(e);
                            }
                        }
                        break;
                    // Prices equal to the threshold match neither direction: with Price 50, a
                    // Preis of 50 changes nothing, 50.01 matches "over" and 49.99 matches "under".
                    case Price:
                        try
                        {
                            // A null OverUnder value makes ToString throw, which the surrounding
                            // catch logs, leaving the article unchanged.
                            if (Options["OverUnder"].ToString().ToLower() == "over")
                            {
                                if (artikel.Preis > Convert.ToDecimal(Options["Price"]))
                                {
                                    artikel.MultiAktiv.ValueFilter = Value;
                                    if (!Value)
                                        artikel.InactiveReason = "Artikelregel: Preis über";
                                }
                            }
                            else if (Options["OverUnder"].ToString().ToLower() == "under")
                            {
                                if (artikel.Preis < Convert.ToDecimal(Options["Price"]))
                                {
                                    artikel.MultiAktiv.ValueFilter = Value;
                                    if (!Value)
                                        artikel.InactiveReason = "Artikelregel: Preis unter";
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Verbose(e);
                        }
                        break;
                    // Rewrites prices instead of deciding activity; Value and InactiveReason are
                    // not involved in this branch.
                    case PriceAdaptation:
                        // PreisBerechnet marks an article whose prices were already adjusted, so
                        // applying the rule again to the same article does not adjust it a second
                        // time.
                        if (!artikel.PreisBerechnet)
                        {
                            // The adjustment runs when there are no function attributes, when
                            // "buchpreisbindung" is absent, or when its value is "nein" in any
                            // letter case; any other value leaves all prices, including those of
                            // the variants, unchanged.
                            if (artikel.FunktionsAttribute == null ||
                                !artikel.FunktionsAttribute.ContainsKey("buchpreisbindung") ||
                                artikel.FunktionsAttribute["buchpreisbindung"].ToLower().Equals("nein"))
                            {
                                try
                                {
                                    // The first unadjusted price is kept in OriginalPreis, and
                                    // every later calculation starts from it, so a changed charge
                                    // or percentage is applied to the original and not to an
                                    // already adjusted price.
                                    if (!artikel.OriginalPreis.HasValue)
                                        artikel.OriginalPreis = artikel.Preis;

                                    // Both options within 0.0001 of zero count as no adjustment; a
                                    // null option falls back to "0.00", which converts to zero.
                                    if (MathUtils.IsApproximatelyEqual(Convert.ToDouble(Options["ExtraCharge"] ?? "0.00"), 0.0, 0.0001)
                                        && MathUtils.IsApproximatelyEqual(Convert.ToDouble(Options["ExtraPercentage"] ?? "0.00"), 0.0, 0.0001))
                                    {
                                        // With no adjustment configured the price is reset to the
                                        // stored original, undoing an earlier adjustment.
                                        artikel.Preis = Convert.ToDecimal(artikel.OriginalPreis);
                                    }
                                    else
                                    {
                                        // The Sequence option picks the order string: 0 gives
                                        // "fix,prozent", any other number "prozent,fix". Smooth
                                        // maps "0" to 0, "1" to 50, "2" to 99, "3" to 49, "4" to
                                        // 95, and any value equal to none of these strings to 45.
                                        // Round maps "0" to "commercial", "1" to "aufrunden", and
                                        // anything else to "abrunden". The same argument list is
                                        // built for all six price calls in this branch, so a
                                        // change to a mapping has to be repeated in each.
                                        artikel.Preis = Utils.Preisanpassung.berechnen(Convert.ToDouble(artikel.OriginalPreis),
                                            Convert.ToDouble(Options["ExtraCharge"] ?? "0.00"),
                                            Convert.ToDouble(Options["ExtraPercentage"] ?? "0.00"),
                                            (Convert.ToInt32(Options["Sequence"] ?? "0") == 0 ? "fix,prozent" : "prozent,fix"),
                                            Convert.ToBoolean(Options["SmoothEnabled"] ?? "False"),
                                            ((Options["Smooth"] ?? "0").Equals("0")
                                                ? 0
                                                : ((Options["Smooth"] ?? "0").Equals("1")
                                                    ? 50
                                                    : ((Options["Smooth"] ?? "0").Equals("2")
                                                        ? 99
                                                        : ((Options["Smooth"] ?? "0").Equals("3")
                                                            ? 49
                                                            : ((Options["Smooth"] ?? "0").Equals("4") ? 95 : 45))))),
                                            (((Options["Round"] ?? "0").Equals("0")
                                                ? "commercial"
                                                : ((Options["Round"] ?? "0").Equals("1") ? "aufrunden" : "abrunden"))));
                                    }

                                    // The reduced price is processed only when it is above zero,
                                    // so an article without a reduced price keeps zero instead of
                                    // gaining a calculated one.
                                    if (artikel.PreisReduziert > 0)
                                    {
                                        // Captured once, like OriginalPreis, so repeated runs
                                        // always calculate from the first reduced price seen.
                                        if (!artikel.OriginalPreisReduziert.HasValue)
                                            artikel.OriginalPreisReduziert = artikel.PreisReduziert;

                                        if (MathUtils.IsApproximatelyEqual(Convert.ToDouble(Options["ExtraCharge"] ?? "0.00"), 0.0, 0.0001)
                                            && MathUtils.IsApproximatelyEqual(Convert.ToDouble(Options["ExtraPercentage"] ?? "0.00"), 0.0, 0.0001))
                                        {
                                            artikel.PreisReduziert = Convert.ToDecimal(artikel.OriginalPreisReduziert);
                                        }
                                        else
                                        {
                                            artikel.PreisReduziert = Utils.Preisanpassung.berechnen(Convert.ToDouble(artikel.OriginalPreisReduziert),
                                                Convert.ToDouble(Options["ExtraCharge"] ?? "0.00"),
                                                Convert.ToDouble(Options["ExtraPercentage"] ?? "0.00"),
                                                (Convert.ToInt32(Options["Sequence"] ?? "0") == 0 ? "fix,prozent" : "prozent,fix"),
                                                Convert.ToBoolean(Options["SmoothEnabled"] ?? "False"),
                                                ((Options["Smooth"] ?? "0").Equals("0")
                                                    ? 0
                                                    : ((Options["Smooth"] ?? "0").Equals("1")
                                                        ? 50
                                                        : ((Options["Smooth"] ?? "0").Equals("2")
                                                            ? 99
                                                            : ((Options["Smooth"] ?? "0").Equals("3")
                                                                ? 49
                                                                : ((Options["Smooth"] ?? "0").Equals("4") ? 95 : 45))))),
                                                (((Options["Round"] ?? "0").Equals("0")
                                                    ? "commercial"
                                                    : ((Options["Round"] ?? "0").Equals("1") ? "aufrunden" : "abrunden"))));
                                        }
                                    }

                                    // Tiered prices are adjusted key by key, each from its own
                                    // stored original.
                                    if (artikel.StaffelPreise != null)
                                    {
                                        // ToArray takes a snapshot because the loop writes back
                                        // into StaffelPreise, and changing a Dictionary while
                                        // enumerating it directly would throw.
                                        foreach (var staffelpreis in artikel.StaffelPreise.ToArray())
                                        {
                                            // The originals dictionary is created lazily, only
                                            // when there is at least one tiered price to record.
                                            if (artikel.OriginalStaffelPreise == null)
                                                artikel.OriginalStaffelPreise = new System.Collections.Generic.Dictionary<int, decimal>();

                                            // Only the first value seen for each quantity key is
                                            // stored; a key that appears later is added then,
                                            // while existing originals are never overwritten.
                                            if (!artikel.OriginalStaffelPreise.ContainsKey(staffelpreis.Key))
                                                artikel.OriginalStaffelPreise.Add(staffelpreis.Key, staffelpreis.Value);

                                            if (MathUtils.IsApproximatelyEqual(Convert.ToDouble(Options["ExtraCharge"] ?? "0.00"), 0.0, 0.0001)
                                                && MathUtils.IsApproximatelyEqual(Convert.ToDouble(Options["ExtraPercentage"] ?? "0.00"), 0.0, 0.0001))
                                            {
                                                // Resets the tier to its stored original when no
                                                // charge or percentage is configured.
                                                artikel.StaffelPreise[staffelpreis.Key] = Convert.ToDecimal(artikel.OriginalStaffelPreise[staffelpreis.Key]);
                                            }
                                            else
                                            {
                                                // The tier is calculated from its original value
                                                // with the same charge, percentage, order, smoothing
                                                // and rounding arguments as the main price, then
                                                // converted to decimal.
                                                artikel.StaffelPreise[staffelpreis.Key] = Convert.ToDecimal(Utils.Preisanpassung.berechnen(Convert.ToDouble(artikel.OriginalStaffelPreise[staffelpreis.Key]),
                                                Convert.ToDouble(Options["ExtraCharge"] ?? "0.00"),
                                                Convert.ToDouble(Options["ExtraPercentage"] ?? "0.00"),
                                                (Convert.ToInt32(Options["Sequence"] ?? "0") == 0 ? "fix,prozent" : "prozent,fix"),
                                                Convert.ToBoolean(Options["SmoothEnabled"] ?? "False"),
                                                ((Options["Smooth"] ?? "0").Equals("0")
                                                    ? 0
                                                    : ((Options["Smooth"] ?? "0").Equals("1")
                                                        ? 50
                                                        : ((Options["Smooth"] ?? "0").Equals("2")
                                                            ? 99
                                                            : ((Options["Smooth"] ?? "0").Equals("3")
                                                                ? 49
                                                                : ((Options["Smooth"] ?? "0").Equals("4") ? 95 : 45))))),
                                                (((Options["Round"] ?? "0").Equals("0")
                                                    ? "commercial"
                                                    : ((Options["Round"] ?? "0").Equals("1") ? "aufrunden" : "abrunden")))));
                                            }
                                        }
                                    }
                                    // Reached only if every step above succeeded; after an
                                    // exception the flag stays false and the next Apply tries the
                                    // whole adjustment again.
                                    artikel.PreisBerechnet = true;
                                }
                                catch (Exception e)
                                {
                                    Log.Verbose(e);
                                }
                                // The variant loop sits outside the main try, so variants are
                                // adjusted even when adjusting the parent article failed.
                                if (artikel.VakoArtikel != null)
                                {
                                    foreach (VakoArtikel vakoArtikel in artikel.VakoArtikel)
                                    {
                                        // Each variant has its own try, so one failing variant is
                                        // logged and the remaining variants are still adjusted.
                                        try
                                        {
                                            // Variants keep their own originals, so each is
                                            // recalculated from its first seen price just like the
                                            // parent.
                                            if (!vakoArtikel.OriginalPreis.HasValue)
                                                vakoArtikel.OriginalPreis = vakoArtikel.Preis;

                                            if (MathUtils.IsApproximatelyEqual(Convert.ToDouble(Options["ExtraCharge"] ?? "0.00"), 0.0, 0.0001)
                                            && MathUtils.IsApproximatelyEqual(Convert.ToDouble(Options["ExtraPercentage"] ?? "0.00"), 0.0, 0.0001))
                                            {
                                                vakoArtikel.Preis = Convert.ToDecimal(vakoArtikel.OriginalPreis);
                                            }
                                            else
                                            {
                                                vakoArtikel.Preis = Utils.Preisanpassung.berechnen(Convert.ToDouble(vakoArtikel.OriginalPreis),
                                                Convert.ToDouble(Options["ExtraCharge"] ?? "0.00"),
                                                Convert.ToDouble(Options["ExtraPercentage"] ?? "0.00"),
                                                (Convert.ToInt32(Options["Sequence"] ?? "0") == 0 ? "fix,prozent" : "prozent,fix"),
                                                Convert.ToBoolean(Options["SmoothEnabled"] ?? "False"),
                                                ((Options["Smooth"] ?? "0").Equals("0")
                                                    ? 0
                                                    : ((Options["Smooth"] ?? "0").Equals("1")
                                                        ? 50
                                                        : ((Options["Smooth"] ?? "0").Equals("2")
                                                            ? 99
                                                            : ((Options["Smooth"] ?? "0").Equals("3")
                                                                ? 49
                                                                : ((Options["Smooth"] ?? "0").Equals("4") ? 95 : 45))))),
                                                (((Options["Round"] ?? "0").Equals("0")
                                                    ? "commercial"
                                                    : ((Options["Round"] ?? "0").Equals("1") ? "aufrunden" : "abrunden"))));
                                            }

                                            // As for the parent, a variant's reduced price is
                                            // touched only when it is above zero.
                                            if (vakoArtikel.PreisReduziert > 0)
                                            {
                                                if (!vakoArtikel.OriginalPreisReduziert.HasValue)
                                                    vakoArtikel.OriginalPreisReduziert = vakoArtikel.PreisReduziert;

                                                if (MathUtils.IsApproximatelyEqual(Convert.ToDouble(Options["ExtraCharge"] ?? "0.00"), 0.0, 0.0001)
                                                    && MathUtils.IsApproximatelyEqual(Convert.ToDouble(Options["ExtraPercentage"] ?? "0.00"), 0.0, 0.0001))
                                                {
                                                    vakoArtikel.PreisReduziert = Convert.ToDecimal(vakoArtikel.OriginalPreisReduziert);
                                                }
                                                else
                                                {
                                                    vakoArtikel.PreisReduziert = Utils.Preisanpassung.berechnen(Convert.ToDouble(vakoArtikel.OriginalPreisReduziert),
                                                    Convert.ToDouble(Options["ExtraCharge"] ?? "0.00"),
                                                    Convert.ToDouble(Options["ExtraPercentage"] ?? "0.00"),
                                                    (Convert.ToInt32(Options["Sequence"] ?? "0") == 0 ? "fix,prozent" : "prozent,fix"),
                                                    Convert.ToBoolean(Options["SmoothEnabled"] ?? "False"),
                                                    ((Options["Smooth"] ?? "0").Equals("0")
                                                        ? 0
                                                        : ((Options["Smooth"] ?? "0").Equals("1")
                                                            ? 50
                                                            : ((Options["Smooth"] ?? "0").Equals("2")
                                                                ? 99
                                                                : ((Options["Smooth"] ?? "0").Equals("3")
                                                                    ? 49
                                                                    : ((Options["Smooth"] ?? "0").Equals("4") ? 95 : 45))))),
                                                    (((Options["Round"] ?? "0").Equals("0")
                                                        ? "commercial"
                                                        : ((Options["Round"] ?? "0").Equals("1") ? "aufrunden" : "abrunden"))));
                                                }
                                            }

                                            // A variant's tiered prices follow the same snapshot,
                                            // lazy originals and first-value-only rules as the
                                            // parent's.
                                            if (vakoArtikel.StaffelPreise != null)
                                            {
                                                foreach (var staffelpreis in vakoArtikel.StaffelPreise.ToArray())
                                                {
                                                    if (vakoArtikel.OriginalStaffelPreise == null)
                                                        vakoArtikel.OriginalStaffelPreise = new System.Collections.Generic.Dictionary<int, decimal>();

                                                    if (!vakoArtikel.OriginalStaffelPreise.ContainsKey(staffelpreis.Key))
                                                        vakoArtikel.OriginalStaffelPreise.Add(staffelpreis.Key, staffelpreis.Value);

                                                    if (MathUtils.IsApproximatelyEqual(Convert.ToDouble(Options["ExtraCharge"] ?? "0.00"), 0.0, 0.0001)
                                                        && MathUtils.IsApproximatelyEqual(Convert.ToDouble(Options["ExtraPercentage"] ?? "0.00"), 0.0, 0.0001))
                                                    {
                                                        vakoArtikel.StaffelPreise[staffelpreis.Key] = Convert.ToDecimal(vakoArtikel.OriginalStaffelPreise[staffelpreis.Key]);
                                                    }
                                                    else
                                                    {
                                                        vakoArtikel.StaffelPreise[staffelpreis.Key] = Convert.ToDecimal(Utils.Preisanpassung.berechnen(
                                                            Convert.ToDouble(vakoArtikel.OriginalStaffelPreise[staffelpreis.Key]),
                                                        Convert.ToDouble(Options["ExtraCharge"] ?? "0.00"),
                                                        Convert.ToDouble(Options["ExtraPercentage"] ?? "0.00"),
                                                        (Convert.ToInt32(Options["Sequence"] ?? "0") == 0 ? "fix,prozent" : "prozent,fix"),
                                                        Convert.ToBoolean(Options["SmoothEnabled"] ?? "False"),
                                                        ((Options["Smooth"] ?? "0").Equals("0")
                                                            ? 0
                                                            : ((Options["Smooth"] ?? "0").Equals("1")
                                                                ? 50
                                                                : ((Options["Smooth"] ?? "0").Equals("2")
                                                                    ? 99
                                                                    : ((Options["Smooth"] ?? "0").Equals("3")
                                                                        ? 49
                                                                        : ((Options["Smooth"] ?? "0").Equals("4") ? 95 : 45))))),
                                                        (((Options["Round"] ?? "0").Equals("0")
                                                            ? "commercial"
                                                            : ((Options["Round"] ?? "0").Equals("1") ? "aufrunden" : "abrunden")))));
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Verbose(e);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    // Uses strict comparisons: with Stock 5, a Lagerbestand of exactly 5 matches
                    // neither "over" nor "under".
                    case Stock:
                        try
                        {
                            // The default direction for this rule is "under", so a fresh Stock
                            // rule matches articles whose stock is below zero.
                            if (Options["OverUnder"].ToString().ToLower() == "over")
                            {
                                if (artikel.Lagerbestand > Convert.ToDecimal(Options["Stock"]))
                                {
                                    artikel.MultiAktiv.ValueFilter = Value;
                                    if (!Value)
                                        artikel.InactiveReason = "Artikelregel: Bestand über";
                                }
                            }
                            else if (Options["OverUnder"].ToString().ToLower() == "under")
                            {
                                if (artikel.Lagerbestand < Convert.ToDecimal(Options["Stock"]))
                                {
                                    artikel.MultiAktiv.ValueFilter = Value;
                                    if (!Value)
                                        artikel.InactiveReason = "Artikelregel: Bestand unter";
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Verbose(e);
                        }
                        break;
                    // Needs no options; any article with a dropshipping supplier receives Value,
                    // all others are left unchanged.
                    case Dropshipping:
                        if (artikel.HatDropshippingLieferant)
                        {
                            artikel.MultiAktiv.ValueFilter = Value;
                            if (!Value)
                                artikel.InactiveReason = "Artikelregel: Dropshipping";
                        }
                        break;
                    // Compares a sale price with the purchase price raised by Delta percent.
                    // Example: EkNetto 20 and Delta 25 give a threshold of 20 + (20 / 100) * 25 =
                    // 25; "over" matches at 25 or more, "under" below 25.
                    case PreisDifferenz:
                        // Articles without a positive purchase price are skipped, so the
                        // percentage threshold is never computed from zero or a negative value.
                        if (artikel.EkNetto > 0)
                        {
                            try
                            {
                                if (Options["OverUnder"].ToString().ToLower() == "over")
                                {
                                    // The price compared is whatever MathUtils.MinGreaterZero
                                    // returns for Preis and PreisReduziert, so a reduced price can
                                    // decide the outcome. "over" includes equality here, unlike
                                    // the Price rule.
                                    if (MathUtils.MinGreaterZero(artikel.Preis, artikel.PreisReduziert) >=
                                        (artikel.EkNetto + ((artikel.EkNetto / 100) * Convert.ToDecimal(Options["Delta"]))))
                                    {
                                        artikel.MultiAktiv.ValueFilter = Value;
                                        if (!Value)
                                            artikel.InactiveReason = "Artikelregel: PreisDifferenz über";
                                    }
                                }
                                else if (Options["OverUnder"].ToString().ToLower() == "under")
                                {
                                    // "under" is strict, so an article exactly at the threshold
                                    // belongs to "over" only.
                                    if (MathUtils.MinGreaterZero(artikel.Preis, artikel.PreisReduziert) <
                                        (artikel.EkNetto + ((artikel.EkNetto / 100) * Convert.ToDecimal(Options["Delta"]))))
                                    {
                                        artikel.MultiAktiv.ValueFilter = Value;
                                        if (!Value)
                                            artikel.InactiveReason = "Artikelregel: PreisDifferenz unter";
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Verbose(e);
                            }
                        }
                        break;
                    // Counts article images; an article with ArtikelBilder null matches neither
                    // direction.
                    case Pictures:
                        try
                        {
                            if (Options["OverUnder"].ToString().ToLower() == "over")
                            {
                                // "over" includes equality: with Count 3, an article with exactly
                                // 3 images matches, and with the default Count 0 any article with
                                // a non-null image list matches.
                                if (artikel.ArtikelBilder != null && artikel.ArtikelBilder.Count >= Convert.ToInt32(Options["Count"]))
                                {
                                    artikel.MultiAktiv.ValueFilter = Value;
                                    if (!Value)
                                        artikel.InactiveReason = "Artikelregel: Anzahl Bilder über";
                                }
                            }
                            else if (Options["OverUnder"].ToString().ToLower() == "under")
                            {
                                if (artikel.ArtikelBilder != null && artikel.ArtikelBilder.Count < Convert.ToInt32(Options["Count"]))
                                {
                                    artikel.MultiAktiv.ValueFilter = Value;
                                    if (!Value)
                                        artikel.InactiveReason = "Artikelregel: Anzahl Bilder unter";
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Verbose(e);
                        }
                        break;
                    // Counts the variants of a parent article; an article that is itself a variant
                    // is skipped entirely.
                    case VariantenVakos:
                        if (!artikel.IsVako)
                        {
                            try
                            {
                                if (Options["OverUnder"].ToString().ToLower() == "over")
                                {
                                    // As with images, "over" uses >= and "under" uses <, so every
                                    // article with a non-null variant list falls into exactly one
                                    // direction.
                                    if (artikel.VakoArtikel != null && artikel.VakoArtikel.Count >= Convert.ToInt32(Options["Count"]))
                                    {
                                        artikel.MultiAktiv.ValueFilter = Value;
                                        if (!Value)
                                            artikel.InactiveReason = "Artikelregel: Anzahl Varianten/Vakos über";
                                    }
                                }
                                else if (Options["OverUnder"].ToString().ToLower() == "under")
                                {
                                    if (artikel.VakoArtikel != null && artikel.VakoArtikel.Count < Convert.ToInt32(Options["Count"]))
                                    {
                                        artikel.MultiAktiv.ValueFilter = Value;
                                        if (!Value)
                                            artikel.InactiveReason = "Artikelregel: Anzahl Varianten/Vakos unter";
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Verbose(e);
                            }
                        }
                        break;
                    // Chooses which article text is searched by the lowercased Property option;
                    // each comparison is a case-sensitive Contains, so an empty Text matches every
                    // non-null value.
                    case DynamischerText:
                        if (Options["Property"].ToString().ToLower().Equals("kategoriebaum"))
                        {
                            if (artikel.Kategorien != null)
                            {
                                foreach (Draderel.Interface.Kategorie kategorie in artikel.Kategorien)
                                {
                                    // Checks the category path strings one by one; the first
                                    // category whose Struktur contains the text decides, and later
                                    // categories are not examined.
                                    if (kategorie.Struktur().Contains(Options["Text"].ToString()))
                                    {
                                        artikel.MultiAktiv.ValueFilter = Value;
                                        // When Value is true the loop stops without writing a
                                        // reason; otherwise the reason is set before stopping.
                                        if (Value)
                                            break;
                                        artikel.InactiveReason = "Artikelregel: Text -> Kategoriebaum";
                                        break;
                                    }
                                }
                            }
                        }
                        else if (Options["Property"].ToString().ToLower().Equals("name"))
                        {
                            // An article with a null name never matches, whatever the configured
                            // text.
                            if (artikel.Name != null && artikel.Name.Contains(Options["Text"].ToString()))
                            {
                                artikel.MultiAktiv.ValueFilter = Value;
                                if (!Value)
                                    artikel.InactiveReason = "Artikelregel: Text -> Name";
                            }
                        }
                        else if (Options["Property"].ToString().ToLower().Equals("steuersatz"))
                        {
                            try
                            {
                                // Text is converted to a decimal and passed to Steuer.GetSteuer,
                                // and the result is compared with the article's MwSt using ==;
                                // text that is not a number throws and is logged.
                                if (artikel.MwSt != null && (artikel.MwSt == Draderel.Interface.Steuer.GetSteuer(Convert.ToDecimal(Options["Text"]))))
                                {
                                    artikel.MultiAktiv.ValueFilter = Value;
                                    if (!Value)
                                        artikel.InactiveReason = "Artikelregel: Text -> Steuersatz";
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Verbose(e);
                            }
                        }
                        else if (Options["Property"].ToString().ToLower().Equals("artnr"))
                        {
                            // Matches any article number that contains the text, so "12" also
                            // matches "A-1234".
                            if (artikel.ArtikelNummer != null && artikel.ArtikelNummer.Contains(Options["Text"].ToString()))
                            {
                                artikel.MultiAktiv.ValueFilter = Value;
                                if (!Value)
                                    artikel.InactiveReason = "Artikelregel: Text -> Artikelnummer";
                            }
                        }
                        else if (Options["Property"].ToString().ToLower().Equals("ean"))
                        {
                            // Substring match as well, so a partial EAN selects every EAN
                            // containing it.
                            if (artikel.Ean != null && artikel.Ean.Contains(Options["Text"].ToString()))
                            {
                                artikel.MultiAktiv.ValueFilter = Value;
                                if (!Value)
                                    artikel.InactiveReason = "Artikelregel: Text -> EAN";
                            }
                        }
                        else if (Options["Property"].ToString().ToLower().Equals("mpn"))
                        {
                            if (artikel.Mpn != null && artikel.Mpn.Contains(Options["Text"].ToString()))
                            {
                                artikel.MultiAktiv.ValueFilter = Value;
                                if (!Value)
                                    artikel.InactiveReason = "Artikelregel: Text -> MPN";
                            }
                        }
                        else if (Options["Property"].ToString().ToLower().Equals("isbn"))
                        {
                            if (artikel.Isbn != null && artikel.Isbn.Contains(Options["Text"].ToString()))
                            {
                                artikel.MultiAktiv.ValueFilter = Value;
                                if (!Value)
                                    artikel.InactiveReason = "Artikelregel: Text -> ISBN";
                            }
                        }
                        break;
                    case Lieferstatus:
                        // An article whose Lieferstatus is null or reported by
                        // TextUtils.HasContent as having no content is skipped.
                        if (artikel.Lieferstatus != null && TextUtils.HasContent(artikel.Lieferstatus))
                        {
                            // The option is turned into a string and compared exactly, so the
                            // stored delivery value must have the same text as the article's
                            // Lieferstatus; the default 0 compares as "0".
                            if ((artikel.Lieferstatus).Equals(Options["Delivery"].ToString()))
                            {
                                artikel.MultiAktiv.ValueFilter = Value;
                                if (!Value)
                                    artikel.InactiveReason = "Artikelregel: Lieferstatus";
                            }
                        }
                        break;
                    // Matches when the configured storage id is among the article's Lager entries;
                    // a null Lager skips the rule.
                    case Lager:
                        try
                        {
                            if (artikel.Lager != null)
                            {
                                // The option is converted to int first; a value that cannot
                                // convert throws and is logged without changing the article.
                                if (artikel.Lager.Contains(Convert.ToInt32(Options["Lager"])))
                                {
                                    artikel.MultiAktiv.ValueFilter = Value;
                                    if (!Value)
                                        artikel.InactiveReason = "Artikelregel: Lager";
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Verbose(e);
                        }
                        break;
                    // Both the article's class and the option must pass TextUtils.HasContent
                    // before any comparison is attempted.
                    case Versandklasse:
                        if (TextUtils.HasContent(artikel.VersandKlasse) && TextUtils.HasContent(Options["ShippingClass"].ToString()))
                        {
                            try
                            {
                                // The option's text is converted to int before the comparison, so
                                // a non-numeric option throws and is caught below.
                                if (artikel.VersandKlasse == Convert.ToInt32(Options["ShippingClass"].ToString()))
                                {
                                    artikel.MultiAktiv.ValueFilter = Value;

                                    if (!Value)
                                        artikel.InactiveReason = "Artikelregel: Versandklasse";
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Verbose(e);
                            }
                        }
                        break;
                    // "over" includes equality: with the default 0.0 every article with a
                    // non-negative weight matches "over".
                    case Artikelgewicht:
                        try
                        {
                            if (Options["OverUnder"].ToString().ToLower() == "over")
                            {
                                // The option is converted to float with Convert.ToSingle before
                                // comparing with ArtikelGewicht.
                                if (artikel.ArtikelGewicht >= Convert.ToSingle(Options["Artikelgewicht"]))
                                {
                                    artikel.MultiAktiv.ValueFilter = Value;
                                    if (!Value)
                                        artikel.InactiveReason = "Artikelregel: Artikelgewicht über";
                                }
                            }
                            else if (Options["OverUnder"].ToString().ToLower() == "under")
                            {
                                if (artikel.ArtikelGewicht < Convert.ToSingle(Options["Artikelgewicht"]))
                                {
                                    artikel.MultiAktiv.ValueFilter = Value;
                                    if (!Value)
                                        artikel.InactiveReason = "Artikelregel: Artikelgewicht unter";
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Verbose(e);
                        }
                        break;
                    // Same comparison scheme as Artikelgewicht, applied to VersandGewicht, with >=
                    // for "over" and < for "under".
                    case Versandgewicht:
                        try
                        {
                            if (Options["OverUnder"].ToString().ToLower() == "over")
                            {
                                if (artikel.VersandGewicht >= Convert.ToSingle(Options["Versandgewicht"]))
                                {
                                    artikel.MultiAktiv.ValueFilter = Value;
                                    if (!Value)
                                        artikel.InactiveReason = "Artikelregel: Versandgewicht über";
                                }
                            }
                            else if (Options["OverUnder"].ToString().ToLower() == "under")
                            {
                                if (artikel.VersandGewicht < Convert.ToSingle(Options["Versandgewicht"]))
                                {
                                    artikel.MultiAktiv.ValueFilter = Value;
                                    if (!Value)
                                        artikel.InactiveReason = "Artikelregel: Versandgewicht unter";
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Verbose(e);
                        }
                        break;
                    // Compares the option as a long with the article's Condition cast to int, so
                    // the option must hold the numeric value of the condition.
                    case Zustand:
                        try
                        {
                            if (Convert.ToInt64(Options["Condition"]) == (int)artikel.Condition)
                            {
                                artikel.MultiAktiv.ValueFilter = Value;
                                if (!Value)
                                    artikel.InactiveReason = "Artikelregel: Zustand";
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Verbose(e);
                        }
                        break;
                    // Needs no options; matches articles whose EAN fails the TextUtils.HasContent
                    // check called with false as its second argument.
                    case EanNichtVorhanden:
                        try
                        {
                            if (!TextUtils.HasContent(artikel.Ean, false))
                            {
                                artikel.MultiAktiv.ValueFilter = Value;
                                if (!Value)
                                    artikel.InactiveReason = "Artikelregel: Ean nicht vorhanden";
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Verbose(e);
                        }
                        break;
                }
        }
    }
}
