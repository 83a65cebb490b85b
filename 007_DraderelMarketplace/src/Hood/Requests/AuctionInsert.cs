/*
 * Builds the XML body of an auctionInsert request for a batch of queued articles, then maps the
 * marketplace's answer back onto each article's result task. Callers queue ResultTask<Artikel>
 * items with AddArtikel, and ToXml turns each usable article into one auction element. Along the
 * way it resolves payment options, builds a shipping price list from fallback sources, and adds
 * variants, images, attributes and catalogue fields. The referenceID written per auction is the
 * article's WawiId, which ParseResponse uses to match results to tasks. SetSuccess, ParseResponse
 * and OnError each report on every queued task, and the first two then empty the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Interface;
using Draderel.Common.Database.Unicorn;
using Draderel.Wawi.JTL;
using Draderel.Common.Logging;
using Draderel.Utils;
using Draderel.Common.Utils;
using Draderel.Interface.Exceptions;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Shops;

namespace Draderel.Marketplace.Hood.Requests
{
    /// <summary>
    /// Request object for one batch. The payment and feature flags below are instance fields that
    /// ToXml reuses for every article in the loop, so each pass resets them before deriving that
    /// article's values. They must not be treated as independent per-article state outside ToXml.
    /// </summary>
    class AuctionInsert : global::Draderel.Marketplace.Hood.Requests.HoodRequest
    {
        #region Fields

        /// <summary>
        /// Queue of pending articles. ToXml reads it, and SetSuccess or ParseResponse clear it once
        /// results are reported. OnError reports on it but leaves it filled.
        /// </summary>
        public List<ResultTask<Artikel>> artikelList = new List<ResultTask<Artikel>>();

        /// <summary>
        /// Written to each auction as autoRenew: "yes" when true, "no" otherwise.
        /// </summary>
        private bool renew;
        /// <summary>
        /// Works together with category2: the category2ID element gets text only when this flag is
        /// set and category2 has content. It is appended only when the article also has at least
        /// two categories.
        /// </summary>
        private bool useSecondCategory;

        private string category;
        private string category2;

        /// <summary>
        /// Listing feature flags. Each one controls both the "yes" text and the presence of a
        /// feature* element in ToXml. ToXml clears all of them except useCategory at the start of
        /// every article.
        /// </summary>
        private bool useBold;
        private bool useBackground;
        private bool useGallery;
        private bool useCategory;
        private bool useXXLImage;
        private bool useHomepage;
        private bool useHomepageImage;

        /// <summary>
        /// Payment flags, recomputed for every article in ToXml. First the shop's payment settings
        /// for each supported payment type apply, then the article's function attributes with
        /// "ja"/"nein" override them. Only flags that end up true produce an option element under
        /// payOptions.
        /// </summary>
        private bool usewireTransfer;
        private bool usecashOnDelivery;
        private bool usecash;
        private bool useescrow;
        private bool useseeDescription;
        private bool useclickAndBuy;
        private bool usepayPal;
        private bool usemoneyBookers;
        private bool usemoneyBookersEscrow;
        private bool useinvoice;
        private bool useBillSAFE;
        private bool useSofortueberweisung;

        /// <summary>
        /// Supplies the supported payment types and the two attribute key lists (free-value keys
        /// and keys with allowed values). ToXml checks it for null before reading the attribute
        /// lists.
        /// </summary>
        private readonly HoodConnector connector;
        
        /// <summary>
        /// Shop and settings database used by every SettingsConnector.LoadSettings call in ToXml.
        /// Both must be set before ToXml runs, because nothing in this class assigns them.
        /// </summary>
        public UShop shop { get; set; }
        public DatabaseConnector unicorn { get; set; }
        /// <summary>
        /// Read by JtlConnector.HasImage when ToXml decides whether a main article image is sent.
        /// </summary>
        public DatabaseConnector Wawi { get; set; }
        /// <summary>
        /// Source of VersandKlassenMapping, which turns an article's VersandKlasse into a shipping
        /// group number ("6" when unmapped).
        /// </summary>
        public MarketplaceSettings marketplaceSettings { get; set; }

        /// <summary>
        /// Passed to ArtikelBildUploadTask when a variant image has image data but no URL yet.
        /// </summary>
        public string licencekey;

        #endregion


        #region Properties

        private string ifIsSoldOutOption = "hide";

        /// <summary>
        /// Collects every variant that received a productOption element. It is only ever added to
        /// in this class, so it grows across articles and calls.
        /// </summary>
        private List<VakoArtikel> vakoList = new List<VakoArtikel>();

        #endregion


        #region Constructors

        /// <summary>
        /// To set Wawi, marketplaceSettings and shop use Handler.Manager.SetupConnections()
        /// </summary>
        public AuctionInsert(HoodConnector connector)
        {
            this.connector = connector;
        }


        #endregion

        #region Methods

        #region Properties

        public bool WireTransfer
        {
            get { return usewireTransfer; }
            set { usewireTransfer = value; }
        }

        public bool CashOnDelivery
        {
            get { return usecashOnDelivery; }
            set { usecashOnDelivery = value; }
        }

        public bool Cash
        {
            get { return false; }
            set { usecash = value; }
        }

        public bool Escrow
        {
            get { return useescrow; }
            set { useescrow = value; }
        }

        public bool SeeDescription
        {
            get { return useseeDescription; }
            set { useseeDescription = value; }
        }

        public bool ClickAndBuy
        {
            get { return useclickAndBuy; }
            set { useclickAndBuy = value; }
        }

        public bool PayPal
        {
            get { return usepayPal; }
            set { usepayPal = value; }
        }

        public bool MoneyBookers
        {
            get { return usemoneyBookers; }
            set { usemoneyBookers = value; }
        }

        public bool MoneyBookersEscrow
        {
            get { return usemoneyBookersEscrow; }
            set { usemoneyBookersEscrow = value; }
        }
        #endregion

        #region Request

        /// <summary>
        /// Names the API function this request represents: auctionInsert.
        /// </summary>
        public override string FunctionName
        {
            get { return "auctionInsert"; }
        }

        /// <summary>
        /// Queues one article task. Nothing is validated here; a task whose Item is null is skipped
        /// later in ToXml without any result being reported.
        /// </summary>
        public void AddArtikel(ResultTask<Artikel> artikel)
        {
            artikelList.Add(artikel);
        }

        /// <summary>
        /// Queues several tasks at once in their given order. Duplicates are not filtered, so the
        /// same article can produce two auction elements.
        /// </summary>
        public void AddArtikel(List<ResultTask<Artikel>> artikel)
        {
            artikelList.AddRange(artikel);
        }

        public string IfIsSoldOut
        {
            get { return ifIsSoldOutOption; }
            set { ifIsSoldOutOption = value; }
        }
        public string Category
        {
            get { return category; }
            set { category = value; }
        }
        public string Category2
        {
            get { return category2; }
            set { category2 = value; }
        }

        public bool Renew
        {
            get { return renew; }
            set { renew = value; }
        }
        public bool UseSecondCategory
        {
            get { return useSecondCategory; }
            set { useSecondCategory = value; }
        }


        public bool UseBold
        {
            get { return useBold; }
            set { useBold = value; }
        }

        public bool UseBackground
        {
            get { return useBackground; }
            set { useBackground = value; }
        }

        public bool UseGallery
        {
            get { return useGallery; }
            set { useGallery = value; }
        }

        public bool UseCategory
        {
            get { return useCategory; }
            set { useCategory = value; }
        }

        public bool UseXXLImage
        {
            get { return useXXLImage; }
            set { useXXLImage = value; }
        }

        public bool UseHomepage
        {
            get { return useHomepage; }
            set { useHomepage = value; }
        }

        public bool UseHomepageImage
        {
            get { return useHomepageImage; }
            set { useHomepageImage = value; }
        }
        #endregion


        #endregion

        #region Overrides



        /// <summary>
        /// Builds the complete request document. For each queued article it derives shipping,
        /// payment, catalogue, variant, image and attribute data, then appends one auction element
        /// under auctions. A failure while building one article is logged and only that article is
        /// dropped, except for ItemException, which aborts the whole build. An article without any
        /// shipping group gets OnError and is left out. AuctionsCount is raised once per auction
        /// actually appended.
        /// </summary>
        protected override System.Xml.XmlDocument ToXml()
        {
            // Two views of the same shop settings: the raw object supplies
            // ZahlungsartEinstellungen and ShopInsteadOfTrigger, and the HoodShopSettings
            // conversion supplies ShopMode and the free-shipping thresholds.
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);
            var settings = SettingsConnector.LoadSettings(unicorn, shop).To<HoodShopSettings>();

            System.Xml.XmlElement api = CreateApiContainer();

            System.Xml.XmlElement auctions = basisContainer.CreateElement("auctions");

            foreach (ResultTask<Artikel> artikelTask in artikelList)
            {
                // Key is shipping method name, value is price. The name ends in a region suffix
                // such as _nat or _eu. Because Dictionary.Add throws on a duplicate key, the first
                // source to add a method keeps it. Later sources only fill in missing methods.
                Artikel artikel = artikelTask.Item;
                var versandliste = new Dictionary<string, double>();

                if (artikel == null) continue;

                // Image limit for this article: 15 in Bookstore mode, 5 in WeekDeal mode,
                // otherwise 2. Bookstore mode raises it by one for each variant option added, and
                // the image section caps it at 100.
                int multilistpossible = (settings.ShopMode == HoodShopSettings.ShopModeEnum.Bookstore) ? 15 : (settings.ShopMode == HoodShopSettings.ShopModeEnum.WeekDeal) ? 5 : 2;

                try
                {
                    // Article-level settings. Their VersandkostenGroup is the first shipping
                    // source, and it is used again as a fallback when no shipping element could be
                    // built.
                    ArtikelSettings artikelSettings = SettingsConnector.LoadSettings(unicorn, shop, artikel);

                    // Reset before each article so flags derived for the previous article do not
                    // leak into this one. useCategory is not reset here and keeps whatever the
                    // caller set.
                    useBold = false;
                    useBackground = false;
                    useGallery = false;
                    useXXLImage = false;
                    useHomepage = false;
                    useHomepageImage = false;

                    usewireTransfer = false;
                    usecashOnDelivery = false;
                    usecash = false;
                    useescrow = false;
                    useseeDescription = false;
                    useclickAndBuy = false;
                    usepayPal = false;
                    usemoneyBookers = false;
                    usemoneyBookersEscrow = false;
                    useinvoice = false;
                    useBillSAFE = false;
                    useSofortueberweisung = false;

                    // For each payment type the connector supports, the shop's stored setting
                    // decides the initial flag. If the shop has no entry for that type, a fresh
                    // ZahlungsartEinstellung carrying only the type is used. A null
                    // ZahlungsartEinstellungen list counts as empty.
                    foreach (global::Draderel.Interface.Zahlungsart art in connector.SupportedZahlungsarten)
                    {
                        var setting = new global::Draderel.Interface.ZahlungsartEinstellung()
                        {
                            Zahlungsart = art
                        };
                        // If the shop list holds several entries for the same type, the last one
                        // wins, because the loop keeps overwriting setting.
                        foreach (global::Draderel.Interface.ZahlungsartEinstellung item in (shopSettings.ZahlungsartEinstellungen ?? new System.Collections.Generic.List<global::Draderel.Interface.ZahlungsartEinstellung>()))
                        {
                            if (item.Zahlungsart == art)
                            {
                                setting = item;
                            }
                        }

                        // Payment types without a case here, and flags without a case such as
                        // usecash or usemoneyBookersEscrow, are not touched by shop settings. Only
                        // function attributes can switch those.
                        switch (art)
                        {
                            case global::Draderel.Interface.Zahlungsart.Ueberweisung:
                                usewireTransfer = setting.Aktiv; break;
                            case global::Draderel.Interface.Zahlungsart.Nachnahme:
                                usecashOnDelivery = setting.Aktiv; break;
                            case global::Draderel.Interface.Zahlungsart.Treuhand:
                                useescrow = setting.Aktiv; break;
                            case global::Draderel.Interface.Zahlungsart.SeeDescription:
                                useseeDescription = setting.Aktiv; break;
                            case global::Draderel.Interface.Zahlungsart.ClickAndBuy:
                                useclickAndBuy = setting.Aktiv; break;
                            case global::Draderel.Interface.Zahlungsart.PayPal:
                                usepayPal = setting.Aktiv; break;
                            case global::Draderel.Interface.Zahlungsart.Moneybookers:
                                usemoneyBookers = setting.Aktiv; break;
                            case global::Draderel.Interface.Zahlungsart.Rechnung:
                                useinvoice = setting.Aktiv; break;
                            case global::Draderel.Interface.Zahlungsart.Billsafe:
                                useBillSAFE = setting.Aktiv; break;
                            case global::Draderel.Interface.Zahlungsart.Sofortueberweisung:
                                useSofortueberweisung = setting.Aktiv; break;
                        }
                    }

                    // Function attributes override shop payment settings. Keys are compared
                    // case-sensitively in lower case. Values are lower-cased first, so "JA" and
                    // "Ja" both count as "ja". A key with "ja" turns its flag on; "nein" turns it
                    // off.
                    foreach (var paar in artikel.FunktionsAttribute)
                    {
                        if ((paar.Value != null && TextUtils.HasContent(paar.Value) && paar.Value.ToLower().Equals("ja")))
                        {
                            if (paar.Key.Equals("wiretransfer")) usewireTransfer = true;
                            if (paar.Key.Equals("cashondelivery")) usecashOnDelivery = true;
                            if (paar.Key.Equals("cash")) usecash = true;
                            if (paar.Key.Equals("escrow")) useescrow = true;
                            if (paar.Key.Equals("seedescription")) useseeDescription = true;
                            if (paar.Key.Equals("clickandbuy")) useclickAndBuy = true;
                            if (paar.Key.Equals("paypal")) usepayPal = true;
                            if (paar.Key.Equals("moneybookers")) usemoneyBookers = true;
                            if (paar.Key.Equals("moneybookersescrow")) usemoneyBookersEscrow = true;
                            if (paar.Key.Equals("invoice")) useinvoice = true;
                            
                            if ( paar.Key.Equals("billsafe"))
                            {
                                useBillSAFE = true;
                            }
                            // Both the ASCII and the umlaut spelling of the key are accepted.
                            if (paar.Key.Equals("sofortueberweisung") || paar.Key.Equals("sofortüberweisung"))
                            {
                                useSofortueberweisung = true;
                            }

                            // pickup_nat goes into the shipping list first, so later sources
                            // cannot replace it. It marks pickup but is never emitted as a
                            // shipmethod element. Since it counts toward versandliste.Count, it
                            // can reduce the fallback lookups below. A second "ja" entry for it
                            // would throw, which the outer catch turns into a dropped article.
                            if (paar.Key.Equals("pickup_nat")) versandliste.Add("pickup_nat", 1d);
                        }

                        if ((paar.Value != null && TextUtils.HasContent(paar.Value) && paar.Value.ToLower().Equals("nein")))
                        {
                            // The "nein" branch also clears the listing feature flags, which were
                            // already cleared by the reset above.
                            if (paar.Key.Equals("fett")) useBold = false;
                            if (paar.Key.Equals("hervorheben")) useBackground = false;
                            if (paar.Key.Equals("galerie")) useGallery = false;
                            if (paar.Key.Equals("xxlbild")) useXXLImage = false;
                            if (paar.Key.Equals("homepagebenutzen")) useHomepage = false;
                            if (paar.Key.Equals("homepagebildbenutzen")) useHomepageImage = false;

                            if (paar.Key.Equals("wiretransfer")) usewireTransfer = false;
                            if (paar.Key.Equals("cashondelivery")) usecashOnDelivery = false;
                            if (paar.Key.Equals("cash")) usecash = false;
                            if (paar.Key.Equals("escrow")) useescrow = false;
                            if (paar.Key.Equals("seedescription")) useseeDescription = false;
                            if (paar.Key.Equals("clickandbuy")) useclickAndBuy = false;
                            if (paar.Key.Equals("paypal")) usepayPal = false;
                            if (paar.Key.Equals("moneybookers")) usemoneyBookers = false;
                            if (paar.Key.Equals("moneybookersescrow")) usemoneyBookersEscrow = false;
                            if (paar.Key.Equals("invoice")) useinvoice = false;
                            
                            if (paar.Key.Equals("billsafe"))
                            {
                                useBillSAFE = false;
                            }
                            if (paar.Key.Equals("sofortueberweisung") || paar.Key.Equals("sofortüberweisung"))
                            {
                                useSofortueberweisung = false;
                            }

                            // The ContainsKey check keeps Remove harmless when pickup was never
                            // added.
                            if (paar.Key.Equals("pickup_nat") && versandliste.ContainsKey("pickup_nat")) versandliste.Remove("pickup_nat");
                        }
                    }

                    // Price used for the free-shipping thresholds and the list-price comparison.
                    // The reduced price counts only when it is positive and more than one cent
                    // below Preis. Example: Preis 19.99 with PreisReduziert 19.98 keeps 19.99,
                    // because 19.98 is not below 19.98; PreisReduziert 17.50 gives 17.50.
                    var artikelPrice = System.Convert.ToDouble(artikel.Preis);
                    // Einsteller Preis in Unicorn als price reduced verwenden
                    if (artikel.PreisReduziert > 0m && artikel.PreisReduziert < artikel.Preis - 0.01m)
                    {
                        artikelPrice = System.Convert.ToDouble(artikel.PreisReduziert);
                    }

                    #region Artikel Versandmodule
                    // First shipping source: the article's own shipping group. A method matching a
                    // function-attribute entry already present is skipped by the catch below and
                    // logged.
                    foreach (KeyValuePair<string, double> versandpair in artikelSettings.VersandkostenGroup)
                    {
                        try
                        {
                            var price = versandpair.Value;

                            // Free-shipping rule, repeated for every region suffix: when the shop
                            // threshold for that region is above 0 and the article price reaches
                            // it, the method's price becomes 0. Example: with ShippingCostFreeNat
                            // 50, a price of 49.99 keeps the configured cost, while 50.00 (equal
                            // within IsApproximatelyEqual) or 60 gives 0. The match uses Contains,
                            // so any key holding "_nat" anywhere counts.
                            if (settings.ShippingCostFreeNat > 0 && versandpair.Key.Contains("_nat"))
                            {
                                if(artikelPrice > settings.ShippingCostFreeNat || MathUtils.IsApproximatelyEqual(artikelPrice, settings.ShippingCostFreeNat))
                                    price = 0;
                            }

                            if (settings.ShippingCostFreeEu > 0 && versandpair.Key.Contains("_eu"))
                            {
                                if(artikelPrice > settings.ShippingCostFreeEu || MathUtils.IsApproximatelyEqual(artikelPrice, settings.ShippingCostFreeEu))
                                    price = 0;
                            }

                            if (settings.ShippingCostFreeAt > 0 && versandpair.Key.Contains("_at"))
                            {
                                if(artikelPrice > settings.ShippingCostFreeAt || MathUtils.IsApproximatelyEqual(artikelPrice, settings.ShippingCostFreeAt))
                                    price = 0;
                            }

                            if (settings.ShippingCostFreeCh > 0 && versandpair.Key.Contains("_ch"))
                            {
                                if(artikelPrice > settings.ShippingCostFreeCh || MathUtils.IsApproximatelyEqual(artikelPrice, settings.ShippingCostFreeCh))
                                    price = 0;
                            }

                            if (settings.ShippingCostFreeInt > 0 && versandpair.Key.Contains("_int"))
                            {
                                if(artikelPrice > settings.ShippingCostFreeInt || MathUtils.IsApproximatelyEqual(artikelPrice, settings.ShippingCostFreeInt))
                                    price = 0;
                            }

                            // Throws ArgumentException for a key already in the list. That is the
                            // intended way earlier sources keep priority, and the catch only logs
                            // the key.
                            versandliste.Add(versandpair.Key, price);
                        }
                        catch
                        {
                            Log.Verbose("Funktrionsattribut mit diesen Versandkosten war schon vorhanden und hat höhere Priorität: {0}", versandpair.Key);
                        }
                    }
                    #endregion

                    #region Artikel aus Kategorie

                    // Second source, tried while fewer than two methods are known: the category
                    // shipping group. Entries found here are merged with what is already there, so
                    // one article-level method plus category methods is possible.
                    if (versandliste.Count < 2)
                    {
                        // The group is taken from the versandgruppe attribute, else from
                        // versandkostengruppe, else from the mapped shipping class. The block runs
                        // when either attribute exists or the mapped class is below 6. An unmapped
                        // class defaults to "6" and so, without attributes, skips this source.
                        if ((artikel.FunktionsAttribute != null && (artikel.FunktionsAttribute.ContainsKey("versandgruppe") || artikel.FunktionsAttribute.ContainsKey("versandkostengruppe"))) ||
                                     Convert.ToInt32(marketplaceSettings.VersandKlassenMapping.Get(artikel.VersandKlasse, "6")) < 6) // Wenn eine Versandgruppe ermittelt werden konnte oder die Länderklasse < 6 ist
                        {
                            try
                            {
                                Artikel kategorieArtikel = new Artikel();
                                // Groups are stored as settings of pseudo-articles with negative
                                // ids, so group n is loaded as WawiId -n. Example: versandgruppe
                                // "3" gives -3. A non-numeric value makes Convert throw, and the
                                // catch below only logs it.
                                kategorieArtikel.WawiId = (-1) * Convert.ToInt32(artikel.FunktionsAttribute.Get("versandgruppe",
                                                                artikel.FunktionsAttribute.Get("versandkostengruppe", // Für Fakturius Software
                                                                    marketplaceSettings.VersandKlassenMapping.Get(artikel.VersandKlasse, "6"))
                                                                    ));
                                // Only groups 1 to 5 are looked up. Example: a mapped class "6"
                                // gives -6 and is ignored, and "0" gives 0 and is ignored as well.
                                if (kategorieArtikel.WawiId >= -5 && kategorieArtikel.WawiId < 0)
                                {
                                    ArtikelSettings artikelSetting = SettingsConnector.LoadSettings(unicorn, shop, kategorieArtikel);
                                    foreach (KeyValuePair<string, double> versandpair in artikelSetting.VersandkostenGroup)
                                    {
                                        try
                                        {
                                            var price = versandpair.Value;

                                            if (settings.ShippingCostFreeNat > 0 && versandpair.Key.Contains("_nat"))
                                            {
                                                if(artikelPrice > settings.ShippingCostFreeNat || MathUtils.IsApproximatelyEqual(artikelPrice, settings.ShippingCostFreeNat))
                                                    price = 0;
                                            }

                                            if (settings.ShippingCostFreeEu > 0 && versandpair.Key.Contains("_eu"))
                                            {
                                                if(artikelPrice > settings.ShippingCostFreeEu || MathUtils.IsApproximatelyEqual(artikelPrice, settings.ShippingCostFreeEu))
                                                    price = 0;
                                            }

                                            if (settings.ShippingCostFreeAt > 0 && versandpair.Key.Contains("_at"))
                                            {
                                                if(artikelPrice > settings.ShippingCostFreeAt || MathUtils.IsApproximatelyEqual(artikelPrice, settings.ShippingCostFreeAt))
                                                    price = 0;
                                            }

                                            if (settings.ShippingCostFreeCh > 0 && versandpair.Key.Contains("_ch"))
                                            {
                                                if(artikelPrice > settings.ShippingCostFreeCh || MathUtils.IsApproximatelyEqual(artikelPrice, settings.ShippingCostFreeCh))
                                                    price = 0;
                                            }

                                            if (settings.ShippingCostFreeInt > 0 && versandpair.Key.Contains("_int"))
                                            {
                                                if(artikelPrice > settings.ShippingCostFreeInt || MathUtils.IsApproximatelyEqual(artikelPrice, settings.ShippingCostFreeInt))
                                                    price = 0;
                                            }

                                            versandliste.Add(versandpair.Key, price);
                                        }
                                        catch
                                        {
                                            Log.Verbose("Funktrionsattribut mit diesen Versandkosten war schon vorhanden und hat höhere Priorität: {0}", versandpair.Key);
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
                    #endregion

                    #region Shop-Voreinstellung
                    // Third source, again only while fewer than two methods are known: the shop
                    // default stored under pseudo-article id -1, which is also the slot for group
                    // 1.
                    if (versandliste.Count < 2)
                    {
                        Artikel spalte3 = new Artikel();
                        spalte3.WawiId = -1;
                        ArtikelSettings artikelSetting = SettingsConnector.LoadSettings(unicorn, shop, spalte3);
                        foreach (KeyValuePair<string, double> versandpair in artikelSetting.VersandkostenGroup)
                        {
                            try
                            {
                                var price = versandpair.Value;

                                if (settings.ShippingCostFreeNat > 0 && versandpair.Key.Contains("_nat"))
                                {
                                    if(artikelPrice > settings.ShippingCostFreeNat || MathUtils.IsApproximatelyEqual(artikelPrice, settings.ShippingCostFreeNat))
                                        price = 0;
                                }

                                if (settings.ShippingCostFreeEu > 0 && versandpair.Key.Contains("_eu"))
                                {
                                    if(artikelPrice > settings.ShippingCostFreeEu || MathUtils.IsApproximatelyEqual(artikelPrice, settings.ShippingCostFreeEu))
                                        price = 0;
                                }

                                if (settings.ShippingCostFreeAt > 0 && versandpair.Key.Contains("_at"))
                                {
                                    if(artikelPrice > settings.ShippingCostFreeAt || MathUtils.IsApproximatelyEqual(artikelPrice, settings.ShippingCostFreeAt))
                                        price = 0;
                                }

                                if (settings.ShippingCostFreeCh > 0 && versandpair.Key.Contains("_ch"))
                                {
                                    if(artikelPrice > settings.ShippingCostFreeCh || MathUtils.IsApproximatelyEqual(artikelPrice, settings.ShippingCostFreeCh))
                                        price = 0;
                                }

                                if (settings.ShippingCostFreeInt > 0 && versandpair.Key.Contains("_int"))
                                {
                                    if(artikelPrice > settings.ShippingCostFreeInt || MathUtils.IsApproximatelyEqual(artikelPrice, settings.ShippingCostFreeInt))
                                        price = 0;
                                }

                                versandliste.Add(versandpair.Key, price);
                            }
                            catch
                            {
                                Log.Verbose("Funktrionsattribut mit diesen Versandkosten war schon vorhanden und hat höhere Priorität: {0}", versandpair.Key);
                            }
                        }
                    }
                    #endregion

                    #region Kein Versandmodul vorhanden
                    // With no method from any source the article cannot be listed. Its task gets
                    // ShippingGroupIsMissing and the loop moves on, but the task stays in
                    // artikelList. A pickup_nat entry alone is enough to pass this check.
                    if (versandliste.Count == 0)
                    {
                        Log.Warning("No Shipping group was found!");
                        artikelTask.OnError(ItemError.Artikel.Allgemeines.ShippingGroupIsMissing.ToList());
                        continue;
                    }
                    #endregion

                    #region Artikelinfos
                    // From here on only element construction follows; all elements are created on
                    // basisContainer and attached to auction further down in a fixed order.
                    System.Xml.XmlElement auction = basisContainer.CreateElement("auction");

                    System.Xml.XmlElement auctionMode = basisContainer.CreateElement("auctionMode");
                    auctionMode.InnerText = "shopProduct";

                    System.Xml.XmlElement categoryId = basisContainer.CreateElement("categoryID");
                    // The article's PortalId is used as the marketplace category id.
                    categoryId.InnerText = artikel.PortalId;

                    System.Xml.XmlElement auctionName = basisContainer.CreateElement("auctionName");
                    // Title limited to 75 via Cut and wrapped in CDATA, so HTML-like characters in
                    // the name need no escaping. It may be replaced later when a single variant
                    // collapses into the listing.
                    System.Xml.XmlNode cAuctionName = basisContainer.CreateCDataSection(artikel.Name.Cut(75));
                    auctionName.AppendChild(cAuctionName);


                    // Untertitel
                    System.Xml.XmlElement auctionNameSubTitle = null;
                    try
                    {
                        // Subtitle from the untertitel function attribute, limited to 79. The
                        // element is only created here; it is appended after the main fields,
                        // where the same check is repeated. Any exception simply leaves it null.
                        if (artikel.FunktionsAttribute != null && artikel.FunktionsAttribute.ContainsKey("untertitel") && artikel.FunktionsAttribute["untertitel"].HasContent())
                        {
                            auctionNameSubTitle = basisContainer.CreateElement("auctionNameSubTitle");
                            System.Xml.XmlNode cAuctionNameSubTitle = basisContainer.CreateCDataSection(artikel.FunktionsAttribute["untertitel"].Cut(79));
                            auctionNameSubTitle.AppendChild(cAuctionNameSubTitle);
                        }
                    }
                    catch { }



                    System.Xml.XmlElement quantity = basisContainer.CreateElement("quantity");
                    // Stock is rounded down to a whole number. Example: 3.7 becomes "3". A single
                    // remaining variant with positive stock can replace this value later.
                    quantity.InnerText = Math.Floor(artikel.Lagerbestand).ToString("0");

                    System.Xml.XmlElement condition = basisContainer.CreateElement("condition");
                    // Several internal conditions share one marketplace value: Good and Used both
                    // become "good", and Acceptable and Damaged both become "acceptable". Anything
                    // not listed, including New, becomes "new".
                    switch (artikel.Condition)
                    {
                        case Condition.LikeNew:
                            condition.InnerText = "likeNew";
                            break;
                        case Condition.VeryGood:
                            condition.InnerText = "veryGood";
                            break;
                        case Condition.Good:
                        case Condition.Used:
                            condition.InnerText = "good";
                            break;
                        case Condition.Acceptable:
                            condition.InnerText = "acceptable";
                            break;
                        case Condition.Damaged:
                            condition.InnerText = "acceptable";
                            break;
                        case Condition.Refurbished:
                            condition.InnerText = "refurbished";
                            break;
                        default: // New
                            condition.InnerText = "new";
                            break;
                    }

                    System.Xml.XmlElement description = basisContainer.CreateElement("description");
                    // An empty description is replaced by a placeholder text. Any text under 100
                    // characters gets a second placeholder appended after two line breaks, so
                    // short descriptions are padded.
                    string beschreibung = artikel.Beschreibung.HasContent() ? artikel.Beschreibung : Constants.BeschreibungFolgtLong;
                    if (beschreibung.Length < 100)
                    {
                        beschreibung += "<br><br>" + Constants.BeschreibungFolgtMiddle;
                    }
                    // Texts longer than 63989 characters are cut to the first 63988. The same
                    // limit is applied again if a variant prefix is added later.
                    if(beschreibung.Length > 63989) // 63988 Zeichen + Footer = 64000 Zeichen
                    {
                        beschreibung = beschreibung.Substring(0, 63988);
                    }
                    System.Xml.XmlNode cDescription = basisContainer.CreateCDataSection(beschreibung);
                    description.AppendChild(cDescription);

                    System.Xml.XmlElement startDate = basisContainer.CreateElement("startDate");
                    // Listing starts today, with the date formatted as dd.MM.yyyy.
                    startDate.InnerText = DateTime.Today.ToString("dd.MM.yyyy");

                    System.Xml.XmlElement startTime = basisContainer.CreateElement("startTime");
                    startTime.InnerText = DateTime.Now.ToString("hh:mm");

                    System.Xml.XmlElement durationInDays = basisContainer.CreateElement("durationInDays");
                    durationInDays.InnerText = "14";

                    System.Xml.XmlElement autoRenew = basisContainer.CreateElement("autoRenew");
                    autoRenew.InnerText = renew ? "yes" : "no";

                    System.Xml.XmlElement priceBuyNow = basisContainer.CreateElement("priceBuyNow");
                    // Same price rule as artikelPrice: the reduced price wins only if positive and
                    // more than one cent below Preis. Example: Preis 29.90 and PreisReduziert
                    // 24.90 give "24.90".
                    priceBuyNow.InnerText = artikel.Preis.ToString("0.00");
                    if (artikel.PreisReduziert > 0m && artikel.PreisReduziert < artikel.Preis - 0.01m)
                    {
                        priceBuyNow.InnerText = artikel.PreisReduziert.ToString("0.00");
                    }

                    System.Xml.XmlElement salesTax = basisContainer.CreateElement("salesTax");
                    salesTax.InnerText = artikel.MwSt.Satz.ToString("0.00");

                    System.Xml.XmlElement packagingSize = basisContainer.CreateElement("packagingSize");
                    System.Xml.XmlElement packagingUnit = basisContainer.CreateElement("packagingUnit");
                    // Base-price packaging. Each known unit maps to a marketplace unit code. Some
                    // units are rescaled: LaufenderMeter multiplies the volume by 1000,
                    // Millimeter_Gewicht by 0.001, and Centimeter_Gewicht by 0.01, all reported as
                    // "m". Example: Centimeter_Gewicht with volume 250 yields 2.5 in "m".
                    if (artikel.Grundpreis != null)
                    {
                        string unitName = String.Empty;
                        double factor = 1;

                        switch (artikel.Grundpreis.Unit)
                        {
                            case Unit.Gramm:
                                unitName = "g";
                                break;
                            case Unit.Kilogramm:
                                unitName = "kg";
                                break;
                            case Unit.Quadratzentimeter:
                                unitName = "cqm";
                                break;
                            case Unit.Liter:
                                unitName = "l";
                                break;
                            case Unit.LaufenderMeter:
                                unitName = "m";
                                factor = 1000.0;
                                break;
                            case Unit.Millimeter:
                                unitName = "m";
                                break;
                            case Unit.Milliliter:
                                unitName = "ml";
                                break;
                            case Unit.Millimeter_Gewicht:
                                unitName = "m";
                                factor = 0.001;
                                break;
                            case Unit.Quadratmeter:
                                unitName = "qm";
                                break;
                            case Unit.Centimeter_Gewicht:
                                unitName = "m";
                                factor = 0.01;
                                break;
                            case Unit.Stueck:
                                unitName = "Stk";
                                break;
                            default:
                                break;
                        }

                        // Units without a case leave unitName empty. In that case packagingSize
                        // and packagingUnit stay empty and are not appended later.
                        if (unitName.HasContent())
                        {
                            packagingSize.InnerText = (artikel.Grundpreis.Volume * factor).ShrinkDecimalToString();
                            packagingUnit.InnerText = unitName;
                        }
                    }

                    System.Xml.XmlElement category2ID = basisContainer.CreateElement("category2ID");
                    if (useSecondCategory && category2.HasContent())
                    {
                        category2ID.InnerText = category2;
                    }

                    System.Xml.XmlElement featureBoldTitle = basisContainer.CreateElement("featureBoldTitle");
                    if (useBold) featureBoldTitle.InnerText = "yes";

                    System.Xml.XmlElement featureBackGroundColor = basisContainer.CreateElement("featureBackGroundColor");
                    if (useBackground) featureBackGroundColor.InnerText = "yes";

                    System.Xml.XmlElement featureGallery = basisContainer.CreateElement("featureGallery");
                    if (useGallery) featureGallery.InnerText = "yes";

                    System.Xml.XmlElement featureCategory = basisContainer.CreateElement("featureCategory");
                    if (useCategory) featureCategory.InnerText = "yes";

                    System.Xml.XmlElement featureHomePage = basisContainer.CreateElement("featureHomePage");
                    if (useHomepage) featureHomePage.InnerText = "yes";

                    System.Xml.XmlElement featureHomePageImage = basisContainer.CreateElement("featureHomePageImage");
                    if (useHomepageImage) featureHomePageImage.InnerText = "yes";

                    System.Xml.XmlElement featureXXLImage = basisContainer.CreateElement("featureXXLImage");
                    if (useXXLImage) featureXXLImage.InnerText = "yes";

                    System.Xml.XmlElement prodCatID = basisContainer.CreateElement("prodCatID");
                    System.Xml.XmlElement prodCatID2 = basisContainer.CreateElement("prodCatID2");
                    System.Xml.XmlElement prodCatID3 = basisContainer.CreateElement("prodCatID3");
                    int prodCatCount = 0;

                    // Collects up to three shop category ids, taking only categories whose ShopId
                    // has content and whose status is Transmitted. They fill prodCatID, prodCatID2
                    // and prodCatID3 in the order found.
                    foreach (Kategorie kategorie in artikel.Kategorien)
                    {
                        if (kategorie.ShopId.HasContent() && kategorie.Status == StatusValue.Transmitted && prodCatCount < 3)
                        {
                            prodCatCount++;

                            switch (prodCatCount)
                            {
                                case 1:
                                    prodCatID.InnerText = kategorie.ShopId;
                                    break;
                                case 2:
                                    prodCatID2.InnerText = kategorie.ShopId;
                                    break;
                                case 3:
                                    prodCatID3.InnerText = kategorie.ShopId;
                                    break;
                            }

                            if (prodCatCount == 3) break;
                        }
                    }

                    // Fallback levels: only when no direct category qualified, the parent
                    // categories are tried, then grandparents, then great-grandparents. Each level
                    // runs only if all previous levels found nothing, so ids from different levels
                    // are never mixed.
                    if (prodCatCount == 0)
                    {
                        foreach (Kategorie kategorie in artikel.Kategorien)
                        {
                            if ((kategorie.OberKategorie != null) && kategorie.OberKategorie.ShopId.HasContent() && kategorie.OberKategorie.Status == StatusValue.Transmitted && prodCatCount < 3)
                            {
                                prodCatCount++;

                                switch (prodCatCount)
                                {
                                    case 1:
                                        prodCatID.InnerText = kategorie.OberKategorie.ShopId;
                                        break;
                                    case 2:
                                        prodCatID2.InnerText = kategorie.OberKategorie.ShopId;
                                        break;
                                    case 3:
                                        prodCatID3.InnerText = kategorie.OberKategorie.ShopId;
                                        break;
                                }

                                if (prodCatCount == 3) break;
                            }
                        }
                    }

                    if (prodCatCount == 0)
                    {
                        foreach (Kategorie kategorie in artikel.Kategorien)
                        {
                            if ((kategorie.OberKategorie != null) && (kategorie.OberKategorie.OberKategorie != null) && kategorie.OberKategorie.OberKategorie.ShopId.HasContent() && kategorie.OberKategorie.OberKategorie.Status == StatusValue.Transmitted && prodCatCount < 3)
                            {
                                prodCatCount++;

                                switch (prodCatCount)
                                {
                                    case 1:
                                        prodCatID.InnerText = kategorie.OberKategorie.OberKategorie.ShopId;
                                        break;
                                    case 2:
                                        prodCatID2.InnerText = kategorie.OberKategorie.OberKategorie.ShopId;
                                        break;
                                    case 3:
                                        prodCatID3.InnerText = kategorie.OberKategorie.OberKategorie.ShopId;
                                        break;
                                }

                                if (prodCatCount == 3) break;
                            }
                        }
                    }

                    if (prodCatCount == 0)
                    {
                        foreach (Kategorie kategorie in artikel.Kategorien)
                        {
                            if ((kategorie.OberKategorie != null) && (kategorie.OberKategorie.OberKategorie != null) && (kategorie.OberKategorie.OberKategorie.OberKategorie != null) && kategorie.OberKategorie.OberKategorie.OberKategorie.ShopId.HasContent() && kategorie.OberKategorie.OberKategorie.OberKategorie.Status == StatusValue.Transmitted && prodCatCount < 3)
                            {
                                prodCatCount++;

                                switch (prodCatCount)
                                {
                                    case 1:
                                        prodCatID.InnerText = kategorie.OberKategorie.OberKategorie.OberKategorie.ShopId;
                                        break;
                                    case 2:
                                        prodCatID2.InnerText = kategorie.OberKategorie.OberKategorie.OberKategorie.ShopId;
                                        break;
                                    case 3:
                                        prodCatID3.InnerText = kategorie.OberKategorie.OberKategorie.OberKategorie.ShopId;
                                        break;
                                }

                                if (prodCatCount == 3) break;
                            }
                        }
                    }

                    System.Xml.XmlElement shortdesc_node = basisContainer.CreateElement("shortDesc");
                    // Short description with HTML removed, limited to 490 via TextUtils.Cut. The
                    // CDATA node is attached, and the element appended, only when the result has
                    // content.
                    string shortdesc_str = TextUtils.Cut(artikel.KurzBeschreibung.StripHtml(false), 490);
                    System.Xml.XmlNode cshortdesc_node = basisContainer.CreateCDataSection(shortdesc_str);
                    if (shortdesc_str.HasContent())
                    {
                        shortdesc_node.AppendChild(cshortdesc_node);
                    }

                    System.Xml.XmlElement ifIsSoldOut = basisContainer.CreateElement("ifIsSoldOut");
                    // Driven by the article's StockPolicy: stock-managed articles are hidden when
                    // sold out ("hide"), others keep selling ("endLess").
                    ifIsSoldOut.InnerText = artikel.StockPolicy ? "hide" : "endLess";

                    System.Xml.XmlElement isApproved = basisContainer.CreateElement("isApproved");
                    isApproved.InnerText = "yes";

                    System.Xml.XmlElement showOnStartPage = basisContainer.CreateElement("showOnStartPage");
                    showOnStartPage.InnerText = artikel.Homepage ? "1" : "0";

                    System.Xml.XmlElement publishAsAuction = basisContainer.CreateElement("publishAsAuction");
                    publishAsAuction.InnerText = "no";

                    System.Xml.XmlElement unit = basisContainer.CreateElement("unit");
                    if (artikel.Grundpreis != null)
                    {
                        // Text is the volume plus the enum name of the unit. Example: volume 250
                        // with Unit.Gramm gives "250 Gramm".
                        unit.InnerText = artikel.Grundpreis.Volume.ShrinkDecimalToString() + " " + artikel.Grundpreis.Unit;
                    }



                    System.Xml.XmlElement listPrice = basisContainer.CreateElement("listPrice");
                    // The recommended retail price is sent only when positive and more than one
                    // cent above the effective selling price. Otherwise "0" is written, and "0"
                    // keeps the element out of the auction.
                    if (artikel.PreisUvp > 0m && artikel.PreisUvp > (decimal) (artikelPrice + 0.01))
                    {
                        listPrice.InnerText = artikel.PreisUvp.ToString("0.00");
                    }
                    else
                    {
                        listPrice.InnerText = "0";
                    }

                    System.Xml.XmlElement itemNumber = basisContainer.CreateElement("itemNumber");
                    // Uses the article number, or the WawiId when there is none, limited to 20 via
                    // Cut with Points.Left.
                    itemNumber.InnerText = (artikel.ArtikelNummer.HasContent() ? artikel.ArtikelNummer : artikel.WawiId.ToString()).Cut(20, Points.Left);

                    System.Xml.XmlElement ean = basisContainer.CreateElement("ean");

                    if (artikel.Ean.HasContent())
                    {
                        // A 12-digit code gets a leading zero so that a 13-digit EAN is sent.
                        // Example: "400638133393" becomes "0400638133393". This also changes
                        // artikel.Ean on the queued article itself.
                        if (artikel.Ean.Length == 12)
                        {
                            artikel.Ean = "0" + artikel.Ean;
                        }

                        ean.InnerText = artikel.Ean.Trim();
                    }

                    System.Xml.XmlElement isbn = basisContainer.CreateElement("isbn");
                    if (artikel.Isbn.HasContent())
                    {
                        isbn.InnerText = artikel.Isbn;
                    }

                    System.Xml.XmlElement mpn = basisContainer.CreateElement("mpn");
                    if (artikel.Mpn.HasContent())
                    {
                        mpn.InnerText = artikel.Mpn;
                    }

                    System.Xml.XmlElement fsk = basisContainer.CreateElement("fsk");
                    // A negative age rating means none: fsk and usk are filled, and later
                    // appended, only for values of 0 or more.
                    if (artikel.Fsk >= 0) fsk.InnerText = artikel.Fsk.ToString();

                    System.Xml.XmlElement usk = basisContainer.CreateElement("usk");
                    if (artikel.Usk >= 0) usk.InnerText = artikel.Usk.ToString();

                    // Falls FSK >= 18, FSK 18-Altersfreigabe buchen
                    if (artikel.Fsk >= 18 || artikel.Usk >= 18)
                    {
                        // For 18+ ratings a surcharge method is added unless any
                        // specialShippmentFsk18 method already exists. It is based on the first
                        // _nat method in dictionary order plus 4.50. Example: a _nat method at
                        // 4.90 yields 9.40. The break right after Add matters, because continuing
                        // a foreach over a modified Dictionary throws. With no _nat method nothing
                        // is added.
                        if (!versandliste.ContainsKey("specialShippmentFsk18_nat") &&
                            !versandliste.ContainsKey("specialShippmentFsk18_eu") &&
                            !versandliste.ContainsKey("specialShippmentFsk18_at") &&
                            !versandliste.ContainsKey("specialShippmentFsk18_ch") &&
                            !versandliste.ContainsKey("specialShippmentFsk18_int"))
                        {
                            foreach (KeyValuePair<string, double> versandpair in versandliste)
                            {
                                if (versandpair.Key.Contains("_nat"))
                                {
                                    versandliste.Add("specialShippmentFsk18_nat", versandpair.Value + 4.50);
                                    break;
                                }
                            }
                        }
                    }

                    System.Xml.XmlElement manufacturer = basisContainer.CreateElement("manufacturer");
                    // Question marks are removed from the manufacturer name before checking and
                    // limiting it to 47. A name made only of "?" counts as empty and falls back to
                    // the unknown-manufacturer constant.
                    if (artikel.Hersteller != null && artikel.Hersteller.Name.HasContent() && artikel.Hersteller.Name.Replace("?", "").HasContent())
                    {
                        manufacturer.InnerText = artikel.Hersteller.Name.Replace("?", "").Cut(47);
                    }
                    else
                    {
                        manufacturer.InnerText = Constants.ManufacturerUnknown;
                    }

                    System.Xml.XmlElement deliveryDaysOnStockFrom = basisContainer.CreateElement("deliveryDaysOnStockFrom");
                    System.Xml.XmlElement deliveryDaysOnStockTo = basisContainer.CreateElement("deliveryDaysOnStockTo");
                    System.Xml.XmlElement deliveryDaysNotOnStockFrom = basisContainer.CreateElement("deliveryDaysNotOnStockFrom");
                    System.Xml.XmlElement deliveryDaysNotOnStockTo = basisContainer.CreateElement("deliveryDaysNotOnStockTo");

                    // Delivery windows span Lieferzeit to Lieferzeit + 3 days. The not-in-stock
                    // window is shifted by the supplytime function attribute. Example: Lieferzeit
                    // 2 and supplytime 5 give 2–5 days in stock and 7–10 days otherwise. A
                    // non-numeric supplytime throws before either value changes, so both windows
                    // stay equal.
                    int notOnStockFrom = artikel.Lieferzeit;
                    int notOnStockTo = artikel.Lieferzeit + 3;

                    if (artikel.FunktionsAttribute != null && artikel.FunktionsAttribute.ContainsKey("supplytime"))
                    {
                        try
                        {
                            notOnStockFrom += Convert.ToInt32(artikel.FunktionsAttribute["supplytime"]);
                            notOnStockTo += Convert.ToInt32(artikel.FunktionsAttribute["supplytime"]);
                        }
                        catch { }
                    }

                    deliveryDaysOnStockFrom.InnerText = artikel.Lieferzeit.ToString();
                    deliveryDaysOnStockTo.InnerText = (artikel.Lieferzeit + 3).ToString();

                    deliveryDaysNotOnStockFrom.InnerText = notOnStockFrom.ToString();
                    deliveryDaysNotOnStockTo.InnerText = notOnStockTo.ToString();

                    System.Xml.XmlElement weight = basisContainer.CreateElement("weight");
                    if (artikel.ArtikelGewicht.ToString().HasContent())
                    {
                        weight.InnerText = artikel.ArtikelGewicht.ToString("0.000");
                    }

                    // The WawiId is echoed back by the marketplace as referenceID. ParseResponse
                    // parses it back to a long to find the matching task, so it must stay a plain
                    // number.
                    System.Xml.XmlElement marketplaceId = basisContainer.CreateElement("referenceID");
                    marketplaceId.InnerText = artikel.WawiId.ToString();

                    auction.AppendChild(auctionMode);
                    auction.AppendChild(categoryId);
                    auction.AppendChild(condition);
                    auction.AppendChild(startDate);
                    auction.AppendChild(startTime);
                    auction.AppendChild(durationInDays);
                    auction.AppendChild(autoRenew);
                    auction.AppendChild(salesTax);
                    // The element is appended only with the flag on and at least two article
                    // categories. Its text may still be empty when category2 has no content.
                    if (useSecondCategory && artikel.Kategorien.Count >= 2)
                    {
                        auction.AppendChild(category2ID);
                    }

                    if (useBold) auction.AppendChild(featureBoldTitle);
                    if (useBackground) auction.AppendChild(featureBackGroundColor);
                    if (useGallery) auction.AppendChild(featureGallery);
                    if (useCategory) auction.AppendChild(featureCategory);
                    if (useHomepage) auction.AppendChild(featureHomePage);
                    if (useHomepageImage) auction.AppendChild(featureHomePageImage);
                    if (useXXLImage) auction.AppendChild(featureXXLImage);
                    // Appending follows the raw number of article categories, not how many ids
                    // were actually found. With two categories but one usable id, prodCatID2 is
                    // sent empty.
                    if (artikel.Kategorien.Count >= 1) auction.AppendChild(prodCatID);
                    if (artikel.Kategorien.Count >= 2) auction.AppendChild(prodCatID2);
                    if (artikel.Kategorien.Count >= 3) auction.AppendChild(prodCatID3);

                    if (shortdesc_str.HasContent()) auction.AppendChild(shortdesc_node);

                    auction.AppendChild(ifIsSoldOut);
                    auction.AppendChild(isApproved);

                    auction.AppendChild(showOnStartPage);
                    auction.AppendChild(publishAsAuction);


                    if (artikel.Grundpreis != null) auction.AppendChild(unit);

                    try
                    {
                        if (listPrice != null && listPrice.InnerText.HasContent() && !listPrice.InnerText.Equals("0"))
                        {
                            auction.AppendChild(listPrice);
                        }
                    }
                    catch { }

                    #region VakoArtikel
                    //Varianten / VakoArtikel
                    bool useVariantImage = false;
                    string useVariantHash = String.Empty;

                    // Variant handling. Each variant that passes the stock, duplicate and shop
                    // filters becomes a productOption. With only one option, that variant is
                    // folded into the main listing instead: its title, description, codes, price
                    // and stock replace the article's own.
                    if (artikel.VakoArtikel != null && artikel.VakoArtikel.Count > 0)
                    {
                        try
                        {
                            System.Xml.XmlElement eigenschaften = basisContainer.CreateElement("productOptions");
                            // Select-field mode, where the article has exactly one property name
                            // and is not in Bookstore mode: the options carry a name attribute and
                            // one optionName each. All other cases use the multi-value layout with
                            // nameValueList details.
                            if (artikel.EigenschaftenNamen.Count == 1 && settings.ShopMode != HoodShopSettings.ShopModeEnum.Bookstore)
                            {
                                eigenschaften.SetAttributeNode(basisContainer.CreateAttribute("name"));
                                eigenschaften.SetAttribute("name", artikel.EigenschaftenNamen[0].Name.Cut(30, Points.Left));
                            }

                            // vakoWerte deduplicates variants by their property description.
                            // vakoWerteCount counts property values examined in both modes.
                            // echteWerteCount counts values written in multi-value mode. The
                            // wert_* fields, packingSize and useVariantHash keep data from the
                            // last variant processed, for the single-option case.
                            List<string> vakoWerte = new List<string>();
                            long vakoWerteCount = 0;
                            long echteWerteCount = 0;
                            string vakoWertName = "";
                            string wert_ean = "";
                            string wert_isbn = String.Empty;
                            string wert_mpn = "";

                            string packingSize = "";

                            decimal wert_preisBruttoUVP = 0;
                            decimal wert_preisBruttoVKPreis = 0;
                            decimal wert_lagerbestand = 0;

                            foreach (VakoArtikel vakoArtikel in artikel.VakoArtikel)
                            {
                                try
                                {
                                    UVariant.Filter(unicorn, shop, vakoArtikel,
                                            (VakoArtikel add) =>
                                            {
                                                return;
                                            }, (VakoArtikel change) =>
                                            {
                                                return;
                                            }, (VakoArtikel rest) =>
                                            {
                                                return;
                                            });

                                    // Stock-managed articles skip variants whose own stock
                                    // tracking is active and whose stock is 0 or less.
                                    if (artikel.StockPolicy && vakoArtikel.LagerAktiv && vakoArtikel.Lagerbestand <= 0) continue;

                                    string vako_flag = vakoArtikel.GetEigeschaftWertDescription();


                                    decimal preisBruttoUVP = vakoArtikel.Preis;
                                    decimal preisBruttoVKPreis = vakoArtikel.PreisReduziert;
                                    decimal lagerbestand = vakoArtikel.Lagerbestand;

                                    // Overwritten by every variant reaching this point, including
                                    // those later dropped as duplicates or by the shop filter. The
                                    // single-option branch below therefore uses the last such
                                    // variant's price and stock.
                                    wert_preisBruttoUVP = vakoArtikel.Preis;
                                    wert_preisBruttoVKPreis = vakoArtikel.PreisReduziert;
                                    wert_lagerbestand = vakoArtikel.Lagerbestand;

                                    useVariantHash = vakoArtikel.VakoHash;


                                    // A variant without its own stock tracking and with no stock
                                    // falls back to the parent's stock, but only for stock-managed
                                    // articles.
                                    if (artikel.StockPolicy && !vakoArtikel.LagerAktiv && vakoArtikel.Lagerbestand <= 0)
                                    {
                                        lagerbestand = artikel.Lagerbestand;
                                    }

                                    // Variants whose description is empty or was already used
                                    // produce no option, so two variants with identical values
                                    // yield one option.
                                    if (vako_flag.HasContent(true) && !vakoWerte.Contains(vako_flag))
                                    {
                                        try
                                        {
                                            // Shop filter: when ShopInsteadOfTrigger is positive
                                            // and the variant has a shop list, the variant must be
                                            // assigned to that shop id. A null shop list or a
                                            // non-positive setting lets the variant through.
                                            if (vakoArtikel.Shops == null || shopSettings.ShopInsteadOfTrigger <= 0 || vakoArtikel.Shops.Any(vakoshop => vakoshop.WawiId == shopSettings.ShopInsteadOfTrigger))
                                            {
                                                vakoWerte.Add(vako_flag);
                                                vakoList.Add(vakoArtikel);
                                                #region Anlegen der XML-Struktur für den Konkreten Mutterartikel
                                                System.Xml.XmlElement eigenschaft = basisContainer.CreateElement("productOption");
                                                System.Xml.XmlElement varianten_preis = basisContainer.CreateElement("optionPrice");
                                                varianten_preis.InnerText = preisBruttoUVP.ToString("0.00");
                                                // Option price follows the same reduced-price rule
                                                // as the main price. Example: Preis 12.00 and
                                                // PreisReduziert 9.99 give "9.99".
                                                if (preisBruttoVKPreis > 0 && preisBruttoVKPreis < preisBruttoUVP - 0.01m)
                                                {
                                                    varianten_preis.InnerText = preisBruttoVKPreis.ToString("0.00");
                                                }

                                                System.Xml.XmlElement optionQuantity = basisContainer.CreateElement("optionQuantity");
                                                try
                                                {
                                                    optionQuantity.InnerText = lagerbestand.ToString("0");
                                                }
                                                catch (Exception nodeException)
                                                {
                                                    Log.ReleaseVerbose(nodeException);
                                                }

                                                System.Xml.XmlElement optionItemNumber = basisContainer.CreateElement("optionItemNumber");
                                                try
                                                {
                                                    // Removes RawPrefix and applies the 20-character
                                                    // limit to the variant's ShopId, regenerating it
                                                    // when it ends up empty or lacks both variant
                                                    // prefixes. The result is written back onto the
                                                    // variant object as well as into optionItemNumber.
                                                    vakoArtikel.ShopId = vakoArtikel.ShopId.Replace(Artikel.RawPrefix, System.String.Empty).Cut(20, Points.Left);
                                                    if (!vakoArtikel.ShopId.HasContent() || (!vakoArtikel.ShopId.Contains(VakoArtikel.VakoPrefix) && !vakoArtikel.ShopId.Contains(VakoArtikel.VariantPrefix)))
                                                    {
                                                        vakoArtikel.ShopId = vakoArtikel.GenerateShopId(false);
                                                    }
                                                    optionItemNumber.InnerText = vakoArtikel.ShopId;
                                                }
                                                catch (Exception nodeException)
                                                {
                                                    Log.ReleaseVerbose(nodeException);
                                                }



                                                // Each append is wrapped separately, so a failure on
                                                // one child does not stop the others from being
                                                // added.
                                                ExceptionUtils.DoCatched(() =>
                                                {
                                                    eigenschaft.AppendChild(varianten_preis);
                                                });
                                                ExceptionUtils.DoCatched(() =>
                                                {
                                                    eigenschaft.AppendChild(optionQuantity);
                                                });
                                                ExceptionUtils.DoCatched(() =>
                                                {
                                                    eigenschaft.AppendChild(optionItemNumber);
                                                });


                                                System.Xml.XmlElement nameTag = basisContainer.CreateElement("optionName");
                                                System.Xml.XmlElement optionMpn = basisContainer.CreateElement("mpn");
                                                System.Xml.XmlElement optionEan = basisContainer.CreateElement("ean");
                                                System.Xml.XmlElement optionPackagingSize = null;
                                                System.Xml.XmlElement vakoOptionDetails = basisContainer.CreateElement("optionDetails");

                                                // In select-field mode the first property value with
                                                // content becomes the option name, limited to 30.
                                                // Empty values still overwrite the name before the
                                                // loop moves on, so a variant with only empty values
                                                // gets an empty optionName.
                                                if (artikel.EigenschaftenNamen.Count == 1 && settings.ShopMode != HoodShopSettings.ShopModeEnum.Bookstore) //Auswahl Feld
                                                {
                                                    foreach (WertEigenschaft vakoWert in vakoArtikel.Eigenschaften)
                                                    {
                                                        string nameValue = string.Empty;
                                                        try
                                                        {
                                                            nameValue = vakoWert.Wert.Wert;
                                                        }
                                                        catch { }
                                                        nameTag.InnerText = nameValue.Cut(30, Points.Left);
                                                        vakoWertName = nameTag.InnerText;
                                                        vakoWerteCount++;
                                                        if (nameValue.HasContent())
                                                        {
                                                            break;
                                                        }
                                                    }
                                                }
                                                else //Multi VARCHAR-TEXT
                                                {
                                                    // Multi-value mode writes one name/value pair per
                                                    // property, each part limited to 30 and wrapped in
                                                    // CDATA. A failure in one step is logged without
                                                    // skipping the remaining steps.
                                                    foreach (WertEigenschaft vakoWert in vakoArtikel.Eigenschaften)
                                                    {
                                                        try
                                                        {
                                                            System.Xml.XmlElement nameValuePair = basisContainer.CreateElement("nameValueList");
                                                            System.Xml.XmlElement name = basisContainer.CreateElement("name");
                                                            System.Xml.XmlElement value = basisContainer.CreateElement("value");
                                                            try
                                                            {
                                                                System.Xml.XmlNode cDataElement = basisContainer.CreateCDataSection(vakoWert.Name.Cut(30, Points.Left));
                                                                name.AppendChild(cDataElement);
                                                            }
                                                            catch (Exception nodeException)
                                                            {
                                                                Log.ReleaseVerbose(nodeException);
                                                            }
                                                            try
                                                            {
                                                                System.Xml.XmlNode cDataElement = basisContainer.CreateCDataSection(vakoWert.Wert.ToString().Cut(30, Points.Left));
                                                                value.AppendChild(cDataElement);
                                                            }
                                                            catch (Exception nodeException)
                                                            {
                                                                Log.ReleaseVerbose(nodeException);
                                                            }
                                                            try
                                                            {
                                                                nameValuePair.AppendChild(name);
                                                                nameValuePair.AppendChild(value);
                                                                vakoOptionDetails.AppendChild(nameValuePair);
                                                            }
                                                            catch (Exception nodeException)
                                                            {
                                                                Log.ReleaseVerbose(nodeException);
                                                            }
                                                            try
                                                            {
                                                                // Builds a readable label across properties.
                                                                // Example: Farbe=Rot and Größe=M give "Farbe: Rot
                                                                // Größe: M". The label is not reset between
                                                                // variants, but it is only used when exactly one
                                                                // option was built, so it then holds that option's
                                                                // values.
                                                                vakoWertName += String.Format("{2}{0}: {1}", vakoWert.Name, vakoWert.Wert, (vakoWertName.HasContent()) ? " " : "");
                                                            }
                                                            catch (Exception nodeException)
                                                            {
                                                                Log.ReleaseVerbose(nodeException);
                                                            }

                                                            vakoWerteCount++;
                                                            echteWerteCount++;
                                                        }
                                                        catch (Exception nodeException)
                                                        {
                                                            Log.ReleaseVerbose(nodeException);
                                                        }
                                                    }

                                                    try
                                                    {
                                                        // The variant's MPN and EAN always get elements in
                                                        // this mode, even when empty. The non-empty values
                                                        // are also remembered for the single-option case.
                                                        optionMpn.InnerText = (vakoArtikel.Mpn ?? "").Trim();
                                                        optionEan.InnerText = (vakoArtikel.Ean ?? "").Trim();

                                                        if (vakoArtikel.Ean.HasContent())
                                                        {
                                                            wert_ean = vakoArtikel.Ean.Trim();
                                                        }

                                                        if (vakoArtikel.Isbn.HasContent())
                                                        {
                                                            wert_isbn = vakoArtikel.Isbn;
                                                        }

                                                        if (vakoArtikel.Mpn.HasContent())
                                                        {
                                                            wert_mpn = vakoArtikel.Mpn;
                                                        }

                                                        // Variant packaging uses the same unit mapping and
                                                        // factors as the article. It is produced only when
                                                        // both the article and the variant have a base
                                                        // price, and it is written as the element name
                                                        // PackagingSize.
                                                        if (artikel.Grundpreis != null && vakoArtikel.Grundpreis != null)
                                                        {
                                                            string unitName = String.Empty;
                                                            double factor = 1;

                                                            switch (vakoArtikel.Grundpreis.Unit)
                                                            {
                                                                case Unit.Gramm:
                                                                    unitName = "g";
                                                                    break;
                                                                case Unit.Kilogramm:
                                                                    unitName = "kg";
                                                                    break;
                                                                case Unit.Quadratzentimeter:
                                                                    unitName = "cqm";
                                                                    break;
                                                                case Unit.Liter:
                                                                    unitName = "l";
                                                                    break;
                                                                case Unit.LaufenderMeter:
                                                                    unitName = "m";
                                                                    factor = 1000.0;
                                                                    break;
                                                                case Unit.Millimeter:
                                                                    unitName = "m";
                                                                    break;
                                                                case Unit.Milliliter:
                                                                    unitName = "ml";
                                                                    break;
                                                                case Unit.Millimeter_Gewicht:
                                                                    unitName = "m";
                                                                    factor = 0.001;
                                                                    break;
                                                                case Unit.Quadratmeter:
                                                                    unitName = "qm";
                                                                    break;
                                                                case Unit.Centimeter_Gewicht:
                                                                    unitName = "m";
                                                                    factor = 0.01;
                                                                    break;
                                                                case Unit.Stueck:
                                                                    unitName = "Stk";
                                                                    break;
                                                                default:
                                                                    break;
                                                            }

                                                            if (unitName.HasContent())
                                                            {
                                                                optionPackagingSize = basisContainer.CreateElement("PackagingSize");
                                                                optionPackagingSize.InnerText = (vakoArtikel.Grundpreis.Volume * factor).ShrinkDecimalToString();
                                                                packingSize = optionPackagingSize.InnerText;
                                                            }
                                                        }
                                                    }
                                                    catch (Exception nodeException)
                                                    {
                                                        Log.ReleaseVerbose(nodeException);
                                                    }
                                                }

                                                #endregion

                                                #region Anhängen des Mutterartikels in die Artikelliste
                                                try
                                                {
                                                    // Select-field options receive only optionName.
                                                    // Multi-value options receive mpn, ean, the detail
                                                    // list and, when present, packaging size.
                                                    if (artikel.EigenschaftenNamen.Count == 1 && settings.ShopMode != HoodShopSettings.ShopModeEnum.Bookstore) //Auswahl Feld
                                                    {
                                                        eigenschaft.AppendChild(nameTag);
                                                    }
                                                    else //Multi VARCHAR-TEXT
                                                    {
                                                        eigenschaft.AppendChild(optionMpn);
                                                        eigenschaft.AppendChild(optionEan);

                                                        eigenschaft.AppendChild(vakoOptionDetails);

                                                        if (optionPackagingSize != null)
                                                        {
                                                            eigenschaft.AppendChild(optionPackagingSize);
                                                        }
                                                    }
                                                }
                                                catch (Exception nodeException)
                                                {
                                                    Log.ReleaseVerbose(nodeException);
                                                }

                                                try
                                                {
                                                    eigenschaften.AppendChild(eigenschaft);
                                                    // In Bookstore mode each added option raises the
                                                    // image limit by one. Example: 15 plus 4 options
                                                    // allows 19 images.
                                                    if (settings.ShopMode == HoodShopSettings.ShopModeEnum.Bookstore) multilistpossible++;
                                                }
                                                catch (Exception nodeException)
                                                {
                                                    Log.ReleaseVerbose(nodeException);
                                                }
                                                #endregion
                                            }
                                        }
                                        catch (Exception nodeException)
                                        {
                                            Log.ReleaseVerbose(nodeException);
                                        }
                                    }
                                }
                                catch (Exception nodeException)
                                {
                                    Log.ReleaseVerbose(nodeException);
                                }
                            }
                            // Single-option check: one child element, or exactly one real value,
                            // or select-field mode. In select-field mode this branch always runs,
                            // so options are sent only when more than one was built.
                            if (eigenschaften.ChildNodes.Count == 1 || echteWerteCount == 1 || (artikel.EigenschaftenNamen.Count == 1 && settings.ShopMode != HoodShopSettings.ShopModeEnum.Bookstore))
                            {
                                System.Xml.XmlNodeList nodeList = eigenschaften.GetElementsByTagName("productOption");
                                // Exactly one option: the listing becomes that variant. The title
                                // and description get the variant's values, and the variant's
                                // codes, packaging, price and stock replace the article's where
                                // present. useVariantImage then restricts images to this variant.
                                if (nodeList.Count == 1)
                                {
                                    auctionName = null;
                                    auctionName = basisContainer.CreateElement("auctionName");
                                    cAuctionName = null;
                                    // Example: an article "Shirt" with the variant label "Farbe:
                                    // Rot" is titled "Shirt - Farbe: Rot", limited to 75.
                                    cAuctionName = basisContainer.CreateCDataSection((artikel.Name + " - " + vakoWertName).Cut(75));
                                    auctionName.AppendChild(cAuctionName);

                                    description = null;
                                    description = basisContainer.CreateElement("description");
                                    // The variant label is placed in front of the description
                                    // already padded and cut above, and the length limit is
                                    // applied again.
                                    beschreibung = (vakoWertName + "<br />" + "<br />" + beschreibung);
                                    if (beschreibung.Length > 63989) // 63988 Zeichen + Footer = 64000 Zeichen
                                    {
                                        beschreibung = beschreibung.Substring(0, 63988);
                                    }
                                    cDescription = null;
                                    cDescription = basisContainer.CreateCDataSection(beschreibung);
                                    description.AppendChild(cDescription);

                                    // The variant EAN gets the same 12-to-13-digit padding. It
                                    // reaches the output only if the parent article has an EAN,
                                    // because the ean element is appended only on that condition.
                                    if (wert_ean.HasContent())
                                    {
                                        ean = null;
                                        ean = basisContainer.CreateElement("ean");
                                        if (wert_ean.Length == 12) {
                                            wert_ean = "0" + wert_ean;
                                        }
                                        ean.InnerText = wert_ean.Trim();
                                    }

                                    if (wert_isbn.HasContent())
                                    {
                                        isbn = null;
                                        isbn = basisContainer.CreateElement("isbn");
                                        isbn.InnerText = wert_isbn;
                                    }

                                    if (wert_mpn.HasContent())
                                    {
                                        mpn = null;
                                        mpn = basisContainer.CreateElement("mpn");
                                        mpn.InnerText = wert_mpn;
                                    }

                                    if (packingSize.HasContent())
                                    {

                                        packagingSize = null;
                                        packagingSize = basisContainer.CreateElement("packagingSize");
                                        packagingSize.InnerText = packingSize;
                                    }

                                    // The variant price is used only if positive, with the usual
                                    // reduced-price rule. Otherwise the article's priceBuyNow
                                    // stays.
                                    if (wert_preisBruttoUVP > 0)
                                    {
                                        priceBuyNow = null;
                                        priceBuyNow = basisContainer.CreateElement("priceBuyNow");
                                        priceBuyNow.InnerText = wert_preisBruttoUVP.ToString("0.00");
                                        if (wert_preisBruttoVKPreis > 0 && wert_preisBruttoVKPreis < wert_preisBruttoUVP - 0.01m)
                                        {
                                            priceBuyNow.InnerText = wert_preisBruttoVKPreis.ToString("0.00");
                                        }
                                    }

                                    // Stock is replaced only for a positive variant stock, so a
                                    // zero-stock variant leaves the article quantity in place.
                                    if (wert_lagerbestand > 0)
                                    {
                                        quantity = null;
                                        quantity = basisContainer.CreateElement("quantity");
                                        quantity.InnerText = Math.Floor(wert_lagerbestand).ToString("0");
                                    }

                                    useVariantImage = true;
                                }
                                else
                                {
                                    Log.ReleaseVerbose("no (or multiple) productoption found");
                                }

                                // A single option is folded into the listing, and zero options
                                // send nothing, so productOptions is appended only for two or
                                // more.
                                if (nodeList.Count > 1)
                                {
                                    auction.AppendChild(eigenschaften);
                                }
                                else
                                {
                                    Log.ReleaseVerbose("NOT append child, because options count <= 1");
                                }
                            }
                            else if (vakoWerte.Count >= 2 && vakoWerteCount >= 2)
                            {
                                auction.AppendChild(eigenschaften);
                            }
                            else
                            {
                                Log.ReleaseVerbose("NOT append child, because vakowerte.count < 2 || echteWerteCount < 2");
                            }
                        }
                        catch (Exception nodeException)
                        {
                            Log.ReleaseVerbose(nodeException);
                        }
                    }
                    #endregion VakoArtikel

                    // Packaging is sent only for articles with a base price whose unit was mapped.
                    // A single variant may have replaced the size.
                    if (artikel.Grundpreis != null && packagingUnit.InnerText.HasContent())
                    {
                        auction.AppendChild(packagingSize);
                        auction.AppendChild(packagingUnit);
                    }
                    
                    auction.AppendChild(auctionName);
                    auction.AppendChild(description);
                    auction.AppendChild(priceBuyNow);
                    auction.AppendChild(quantity);

                    try
                    {
                        // The subtitle condition is checked a second time here because the element
                        // is only attached at this point.
                        if (auctionNameSubTitle != null && artikel.FunktionsAttribute != null && artikel.FunktionsAttribute.ContainsKey("untertitel") && artikel.FunktionsAttribute["untertitel"].HasContent())
                        {
                            auction.AppendChild(auctionNameSubTitle);
                        }
                    }
                    catch { }

                    auction.AppendChild(itemNumber);
                    // ean, isbn and mpn are gated on the parent article's fields even when a
                    // single variant supplied the values.
                    if (artikel.Ean.HasContent()) auction.AppendChild(ean);
                    if (artikel.Isbn.HasContent()) auction.AppendChild(isbn);
                    if (artikel.Mpn.HasContent()) auction.AppendChild(mpn);

                    auction.AppendChild(manufacturer);
                    auction.AppendChild(deliveryDaysOnStockFrom);
                    auction.AppendChild(deliveryDaysOnStockTo);
                    auction.AppendChild(deliveryDaysNotOnStockFrom);
                    auction.AppendChild(deliveryDaysNotOnStockTo);

                    if (artikel.Fsk >= 0) auction.AppendChild(fsk);
                    if (artikel.Usk >= 0) auction.AppendChild(usk);

                    // Weight is sent with three decimals, and only when greater than 0.
                    if (artikel.ArtikelGewicht > 0 && weight.InnerText.HasContent())
                    {
                        auction.AppendChild(weight);
                    }

                    #region Artikel Attribute
                    // Article attributes are matched case-insensitively, with surrounding spaces
                    // ignored, against the connector's key lists. Free-value keys take the value
                    // limited to 30. Keys with defined values need the value to match one allowed
                    // entry, and the list's spelling of that entry is written.
                    if (connector != null && artikel.ArtikelAttribute != null)
                    {
                        foreach (ArtikelAttribut attribut in artikel.ArtikelAttribute)
                        {
                            if (attribut.Wert.HasContent())
                            {
                                if (connector.keysWithoutDefinedValues.Any(dev => dev.ToLower().Trim().Equals(attribut.Titel.ToLower().Trim())))
                                {
                                    // The element name comes from the connector's key list, so its
                                    // spelling wins over the attribute title.
                                    System.Xml.XmlElement attributNode = basisContainer.CreateElement(connector.keysWithoutDefinedValues.First(dev => dev.ToLower().Trim().Equals(attribut.Titel.ToLower().Trim())));
                                    attributNode.InnerText = attribut.Wert.Cut(30, Points.Empty);
                                    // SelectSingleNode with the bare element name finds an
                                    // existing child of the same name. An element already on the
                                    // auction, including earlier fields such as ean, is never
                                    // added twice.
                                    if (auction.SelectSingleNode(attributNode.LocalName) == null)
                                    {
                                        auction.AppendChild(attributNode);
                                    }
                                }
                                else if (connector.keysWithDefinedValues.Any(dev => dev.Key.ToLower().Trim().Equals(attribut.Titel.ToLower().Trim())))
                                {
                                    KeyValuePair<string, List<string>> kvp = connector.keysWithDefinedValues.First(dev => dev.Key.ToLower().Trim().Equals(attribut.Titel.ToLower().Trim()));
                                    if (kvp.Value.Any(val => val.ToLower().Trim().Equals(attribut.Wert.ToLower().Trim())))
                                    {
                                        System.Xml.XmlElement attributNode = basisContainer.CreateElement(kvp.Key);
                                        attributNode.InnerText = kvp.Value.First(val => val.ToLower().Trim().Equals(attribut.Wert.ToLower().Trim()));
                                        if (auction.SelectSingleNode(attributNode.LocalName) == null)
                                        {
                                            auction.AppendChild(attributNode);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Merkmale go through the same matching after the attributes. Because of the
                    // duplicate check, an attribute already written wins over a Merkmal with the
                    // same key.
                    if (connector != null && artikel.ArtikelMerkmale != null)
                    {
                        foreach (ArtikelAttribut attribut in artikel.ArtikelMerkmale)
                        {
                            if (attribut.Wert.HasContent())
                            {
                                if (connector.keysWithoutDefinedValues.Any(dev => dev.ToLower().Trim().Equals(attribut.Titel.ToLower().Trim())))
                                {
                                    System.Xml.XmlElement attributNode = basisContainer.CreateElement(connector.keysWithoutDefinedValues.First(dev => dev.ToLower().Trim().Equals(attribut.Titel.ToLower().Trim())));
                                    attributNode.InnerText = attribut.Wert.Cut(30, Points.Empty);
                                    if (auction.SelectSingleNode(attributNode.LocalName) == null)
                                    {
                                        auction.AppendChild(attributNode);
                                    }
                                }
                                else if (connector.keysWithDefinedValues.Any(dev => dev.Key.ToLower().Trim().Equals(attribut.Titel.ToLower().Trim())))
                                {
                                    KeyValuePair<string, List<string>> kvp = connector.keysWithDefinedValues.First(dev => dev.Key.ToLower().Trim().Equals(attribut.Titel.ToLower().Trim()));
                                    if (kvp.Value.Any(val => val.ToLower().Trim().Equals(attribut.Wert.ToLower().Trim())))
                                    {
                                        System.Xml.XmlElement attributNode = basisContainer.CreateElement(kvp.Key);
                                        attributNode.InnerText = kvp.Value.First(val => val.ToLower().Trim().Equals(attribut.Wert.ToLower().Trim()));
                                        if (auction.SelectSingleNode(attributNode.LocalName) == null)
                                        {
                                            auction.AppendChild(attributNode);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    #endregion

                    #region Bilder

                    //einzelne Bilder

                    System.Xml.XmlElement imagesCount = basisContainer.CreateElement("images");
                    int actMax = 0;

                    List<string> uploadedImageHashes = new List<string>();

                    // The image limit never exceeds 100, which matches the separate actMax < 100
                    // checks below.
                    if (multilistpossible > 100)
                    {
                        multilistpossible = 100;
                    }

                    // Main article images come first. Images from AttributeParser or Filename
                    // sources are skipped, as is any image for which JtlConnector.HasImage returns
                    // false. The loop stops once actMax reaches the article's image limit.
                    foreach (ArtikelBild artikelBild in artikel.ArtikelBilder)
                    {
                        if (artikelBild.Source != ArtikelBildSource.AttributeParser && artikelBild.Source != ArtikelBildSource.Filename && JtlConnector.HasImage(this.Wawi, this.shop, artikel, artikelBild))
                        {
                            if (actMax >= multilistpossible) break;

                            // Deduplication key: the image's own hash, else the MD5 helper over
                            // its URL, else over its WawiId. The same keys are used for variant
                            // images, so an image shared by article and variant is sent once.
                            string uploadHash = artikelBild.Hash;
                            if (!uploadHash.HasContent() && artikelBild.Url.HasContent())
                            {
                                uploadHash = HashUtils.CalculateMd5Hash(artikelBild.Url);
                            }

                            if (!uploadHash.HasContent())
                            {
                                uploadHash = HashUtils.CalculateMd5Hash(artikelBild.WawiId.ToString());
                            }

                            if (artikelBild.Url.HasContent())
                            {
                                System.Xml.XmlElement img = basisContainer.CreateElement("imageURL");
                                img.InnerText = artikelBild.Url;

                                // An already listed hash skips the image. An image without a URL
                                // is ignored here, since it has nothing to send.
                                if (uploadHash.HasContent() && uploadedImageHashes.Contains(uploadHash))
                                {
                                    Log.Info("Bild was already uploaded.");
                                    continue;
                                }
                                else
                                {
                                    if (actMax < 100)
                                    {
                                        imagesCount.AppendChild(img);
                                        actMax++;
                                    }

                                    try
                                    {
                                        if (uploadHash.HasContent() && !uploadedImageHashes.Contains(uploadHash))
                                        {
                                            uploadedImageHashes.Add(uploadHash);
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

                    bool useVakoBilder = false;
                    ArtikelBild firstVakoBild = null;

                    // Variant images. In single-option mode only the remaining variant is
                    // processed and its images are placed before the article images. Otherwise
                    // each variant's images are attached wrapped in an image element together with
                    // that variant's property values.
                    if (artikel.VakoArtikel != null)
                    {
                        foreach (VakoArtikel vakoArtikel in artikel.VakoArtikel)
                        {
                            List<System.Xml.XmlNode> imagesTemp = new List<System.Xml.XmlNode>();

                            if (useVariantImage && useVariantHash.HasContent())
                            {
                                if (useVariantHash.Equals(vakoArtikel.VakoHash))
                                {
                                    // The main images are set aside in imagesTemp, and a fresh
                                    // images container is started so the variant images come
                                    // first. Appending the saved nodes later moves them out of the
                                    // old container. actMax is not reset, so the moved images
                                    // count toward the limit again.
                                    foreach (System.Xml.XmlNode img in imagesCount.ChildNodes)
                                    {
                                        imagesTemp.Add(img);
                                    }

                                    imagesCount = null;
                                    imagesCount = basisContainer.CreateElement("images");
                                }
                                else
                                {
                                    continue;
                                }
                            }

                            foreach (ArtikelBild artikelBild in vakoArtikel.ArtikelBilder)
                            {
                                // A variant image must have a known source and a description,
                                // since the description is what links it to the variant's values.
                                if (artikelBild.Source != ArtikelBildSource.NotSet && artikelBild.Beschreibung.HasContent())
                                {
                                    if (actMax >= multilistpossible) break;

                                    string uploadHash = artikelBild.Hash;

                                    // Single-option mode adds plain imageURL entries with the same
                                    // hash deduplication as the main images.
                                    if (useVariantImage)
                                    {
                                        if (!uploadHash.HasContent() && artikelBild.Url.HasContent())
                                        {
                                            uploadHash = HashUtils.CalculateMd5Hash(artikelBild.Url);
                                        }

                                        if (!uploadHash.HasContent())
                                        {
                                            uploadHash = HashUtils.CalculateMd5Hash(artikelBild.WawiId.ToString());
                                        }

                                        if (artikelBild.Url.HasContent())
                                        {
                                            System.Xml.XmlElement img = basisContainer.CreateElement("imageURL");
                                            img.InnerText = artikelBild.Url;

                                            if (uploadHash.HasContent() && uploadedImageHashes.Contains(uploadHash))
                                            {
                                                Log.Info("Bild was already uploaded.");
                                                continue;
                                            }
                                            else
                                            {
                                                if (actMax < 100)
                                                {
                                                    imagesCount.AppendChild(img);
                                                    actMax++;
                                                }


                                                try
                                                {
                                                    if (uploadHash.HasContent() && !uploadedImageHashes.Contains(uploadHash))
                                                    {
                                                        uploadedImageHashes.Add(uploadHash);
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Warning(e);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Otherwise an image belongs to the variant only if its
                                        // description contains every one of the variant's property
                                        // values. Example: description "Rot M" matches a variant
                                        // Rot/M but not Blau/M.
                                        var allYep = true;
                                        foreach (var wert in vakoArtikel.Eigenschaften)
                                        {
                                            if (!artikelBild.Beschreibung.Contains(wert.Wert.ToString()))
                                                allYep = false;
                                        }

                                        if (allYep)
                                        {
                                            if (!uploadHash.HasContent() && artikelBild.Url.HasContent())
                                            {
                                                uploadHash = HashUtils.CalculateMd5Hash(artikelBild.Url);
                                            }

                                            if (!uploadHash.HasContent())
                                            {
                                                uploadHash = HashUtils.CalculateMd5Hash(artikelBild.WawiId.ToString());
                                            }

                                            if (firstVakoBild == null) firstVakoBild = artikelBild;
                                            useVakoBilder = true;

                                            // A matched image with data but no URL is handed to
                                            // the upload task first. It is added only if a URL is
                                            // present afterwards.
                                            if (!artikelBild.Url.HasContent() && artikelBild.Image != null)
                                            {
                                                new Common.Upload.ArtikelBildUploadTask(artikelBild, licencekey).OnCreate();
                                            }


                                            if (artikelBild.Url.HasContent())
                                            {
                                                if (uploadHash.HasContent() && uploadedImageHashes.Contains(uploadHash))
                                                {
                                                    Log.Info("Bild was already uploaded.");
                                                    continue;
                                                }
                                                else
                                                {
                                                    try
                                                    {
                                                        // Each variant image carries optionDetails with all
                                                        // of the variant's name/value pairs. The hash is
                                                        // recorded even when the 100-image cap then keeps
                                                        // the image out.
                                                        System.Xml.XmlElement image = basisContainer.CreateElement("image");

                                                        System.Xml.XmlElement img = basisContainer.CreateElement("imageURL");
                                                        img.InnerText = artikelBild.Url;

                                                        try
                                                        {
                                                            if (uploadHash.HasContent() && !uploadedImageHashes.Contains(uploadHash))
                                                            {
                                                                uploadedImageHashes.Add(uploadHash);
                                                            }
                                                        }
                                                        catch { }

                                                        image.AppendChild(img);

                                                        System.Xml.XmlElement optionDetails = basisContainer.CreateElement("optionDetails");

                                                        foreach (WertEigenschaft wert in vakoArtikel.Eigenschaften)
                                                        {
                                                            System.Xml.XmlElement nameValuePair = basisContainer.CreateElement("nameValueList");
                                                            System.Xml.XmlElement name = basisContainer.CreateElement("name");
                                                            System.Xml.XmlElement value = basisContainer.CreateElement("value");

                                                            System.Xml.XmlNode cDataElement = basisContainer.CreateCDataSection(wert.Name);
                                                            name.AppendChild(cDataElement);

                                                            cDataElement = basisContainer.CreateCDataSection(wert.Wert.ToString());
                                                            value.AppendChild(cDataElement);

                                                            nameValuePair.AppendChild(name);
                                                            nameValuePair.AppendChild(value);
                                                            optionDetails.AppendChild(nameValuePair);
                                                        }

                                                        image.AppendChild(optionDetails);

                                                        if (actMax < 100)
                                                        {
                                                            imagesCount.AppendChild(image);
                                                            actMax++;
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
                                }
                            }

                            // Puts the set-aside main images back after the variant's own images,
                            // as long as the 100 cap allows.
                            if (useVariantImage && useVariantHash.HasContent() && useVariantHash.Equals(vakoArtikel.VakoHash))
                            {

                                foreach (System.Xml.XmlNode img in imagesTemp)
                                {
                                    if (actMax < 100)
                                    {
                                        imagesCount.AppendChild(img);
                                        actMax++;
                                    }
                                }
                            }
                        }
                    }

                    // An article without its own images falls back to the first matched variant
                    // image as a plain imageURL. useVakoBilder is only set together with
                    // firstVakoBild, so firstVakoBild is non-null here.
                    if (artikel.ArtikelBilder.Count == 0)
                    {
                        if (useVakoBilder && firstVakoBild.Url.HasContent())
                        {
                            System.Xml.XmlElement img = basisContainer.CreateElement("imageURL");
                            img.InnerText = firstVakoBild.Url;
                            if (actMax < 100)
                            {
                                imagesCount.AppendChild(img);
                                actMax++;
                            }
                        }
                    }

                    auction.AppendChild(imagesCount);

                    #endregion

                    #region Zahlungsarten

                    // One option element per active flag, in this fixed order. No element exists
                    // for usecash, so that flag never reaches the output.
                    System.Xml.XmlElement payOptions = basisContainer.CreateElement("payOptions");

                    System.Xml.XmlElement option_node_wiretransfer = basisContainer.CreateElement("option");
                    if (usewireTransfer) option_node_wiretransfer.InnerText = "wireTransfer";

                    System.Xml.XmlElement option_node_cashondelivery = basisContainer.CreateElement("option");
                    if (usecashOnDelivery) option_node_cashondelivery.InnerText = "cashOnDelivery";

                    System.Xml.XmlElement option_node_escrow = basisContainer.CreateElement("option");
                    if (useescrow) option_node_escrow.InnerText = "escrow";

                    System.Xml.XmlElement option_node_seedescription = basisContainer.CreateElement("option");
                    if (useseeDescription) option_node_seedescription.InnerText = "seeDescription";

                    System.Xml.XmlElement option_node_clickandbuy = basisContainer.CreateElement("option");
                    if (useclickAndBuy) option_node_clickandbuy.InnerText = "clickAndBuy";

                    System.Xml.XmlElement option_node_paypal = basisContainer.CreateElement("option");
                    if (usepayPal) option_node_paypal.InnerText = "payPal";

                    System.Xml.XmlElement option_node_moneybookers = basisContainer.CreateElement("option");
                    if (usemoneyBookers) option_node_moneybookers.InnerText = "moneyBookers";

                    System.Xml.XmlElement option_node_moneybookersescrow = basisContainer.CreateElement("option");
                    if (usemoneyBookersEscrow) option_node_moneybookersescrow.InnerText = "moneyBookersEscrow";

                    System.Xml.XmlElement option_node_invoice = basisContainer.CreateElement("option");
                    if (useinvoice) option_node_invoice.InnerText = "invoice";

                    System.Xml.XmlElement option_node_billsafe = basisContainer.CreateElement("option");
                    if (useBillSAFE) option_node_billsafe.InnerText = "BillSAFE";

                    System.Xml.XmlElement option_node_sofortueberweisung = basisContainer.CreateElement("option");
                    if (useSofortueberweisung) option_node_sofortueberweisung.InnerText = "Sofortueberweisung";

                    if (usewireTransfer) payOptions.AppendChild(option_node_wiretransfer);
                    if (usecashOnDelivery) payOptions.AppendChild(option_node_cashondelivery);
                    if (useescrow) payOptions.AppendChild(option_node_escrow);
                    if (useseeDescription) payOptions.AppendChild(option_node_seedescription);
                    if (useclickAndBuy) payOptions.AppendChild(option_node_clickandbuy);
                    if (usepayPal) payOptions.AppendChild(option_node_paypal);
                    if (usemoneyBookers) payOptions.AppendChild(option_node_moneybookers);
                    if (usemoneyBookersEscrow) payOptions.AppendChild(option_node_moneybookersescrow);
                    if (useinvoice) payOptions.AppendChild(option_node_invoice);

                    if (useBillSAFE) payOptions.AppendChild(option_node_billsafe);
                    if (useSofortueberweisung) payOptions.AppendChild(option_node_sofortueberweisung);

                    #endregion

                    auction.AppendChild(payOptions);

                    // Every collected method except pickup_nat becomes a shipmethod named by its
                    // key, with its price in two-decimal format.
                    System.Xml.XmlElement shipmethods = basisContainer.CreateElement("shipmethods");
                    int shipmethodcount = 0;

                    foreach (var paar in versandliste)
                    {
                        if (!paar.Key.Equals("pickup_nat"))
                        {
                            shipmethodcount++;

                            System.Xml.XmlElement shipmethod = basisContainer.CreateElement("shipmethod");
                            shipmethod.SetAttributeNode(basisContainer.CreateAttribute("name"));
                            shipmethod.SetAttribute("name", paar.Key);

                            // value
                            System.Xml.XmlElement shipmethodval = basisContainer.CreateElement("value");

                            if (paar.Key.Equals("pickup_nat"))
                            {
                                shipmethodval.InnerText = "yes";
                            }
                            else
                            {
                                shipmethodval.InnerText = paar.Value.ToString("0.00");
                            }

                            shipmethod.AppendChild(shipmethodval);

                            shipmethods.AppendChild(shipmethod);
                        }
                    }

                    // If the list held nothing but pickup_nat, the article's shipping group is
                    // written unfiltered, with pickup_nat sent as "yes". Because shipmethodcount
                    // is not updated there, the shop default at id -1 is then written as well.
                    if (shipmethodcount == 0)
                    {
                        foreach (KeyValuePair<string, double> versandpair in artikelSettings.VersandkostenGroup)
                        {
                            System.Xml.XmlElement shipmethod = basisContainer.CreateElement("shipmethod");
                            shipmethod.SetAttributeNode(basisContainer.CreateAttribute("name"));
                            shipmethod.SetAttribute("name", versandpair.Key);

                            // value
                            System.Xml.XmlElement shipmethodval = basisContainer.CreateElement("value");

                            if (versandpair.Key.Equals("pickup_nat"))
                            {
                                shipmethodval.InnerText = "yes";
                            }
                            else
                            {
                                shipmethodval.InnerText = versandpair.Value.ToString("0.00");
                            }

                            shipmethod.AppendChild(shipmethodval);

                            shipmethods.AppendChild(shipmethod);
                        }
                    }

                    if (shipmethodcount == 0)
                    {
                        Artikel spalte3 = new Artikel();
                        spalte3.WawiId = -1;
                        foreach (KeyValuePair<string, double> versandpair in SettingsConnector.LoadSettings(unicorn, shop, spalte3).VersandkostenGroup)
                        {
                            System.Xml.XmlElement shipmethod = basisContainer.CreateElement("shipmethod");
                            shipmethod.SetAttributeNode(basisContainer.CreateAttribute("name"));
                            shipmethod.SetAttribute("name", versandpair.Key);

                            // value
                            System.Xml.XmlElement shipmethodval = basisContainer.CreateElement("value");

                            if (versandpair.Key.Equals("pickup_nat"))
                            {
                                shipmethodval.InnerText = "yes";
                            }
                            else
                            {
                                shipmethodval.InnerText = versandpair.Value.ToString("0.00");
                            }

                            shipmethod.AppendChild(shipmethodval);

                            shipmethods.AppendChild(shipmethod);
                        }
                    }

                    auction.AppendChild(shipmethods);

                    auction.AppendChild(marketplaceId);

                    auctions.AppendChild(auction);

                    // Counted only once the auction is attached, so skipped and failed articles
                    // are not included.
                    AuctionsCount++;
                    #endregion
                }
                catch (ItemException e)
                {
                    // An ItemException aborts the whole document build and reaches the caller. Any
                    // other exception below only drops the current article.
                    throw e;
                }
                catch (Exception e)
                {
                    // The article's task gets no error report here. Its outcome depends on what
                    // the response later says for its WawiId.
                    Log.Warning("Could not create request");
                    Log.Warning(e);
                }
            }

            // The auctions element is attached even when empty.
            api.AppendChild(auctions);

            basisContainer.AppendChild(api);

            return basisContainer;
        }

        /// <summary>
        /// Reports success to every queued task, passing the article's current ShopId rather than
        /// an id from the response. A failing task is skipped silently. The queue is cleared
        /// afterwards.
        /// </summary>
        protected override void SetSuccess()
        {
            try
            {
                foreach (ResultTask<Artikel> artikelTask in artikelList)
                {
                    try
                    {
                        Artikel artikel = artikelTask.Item;

                        artikelTask.OnSuccess(artikel.ShopId);
                    }
                    catch { }
                }

                artikelList.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Reads each /response/auction entry. For status "success" it maps referenceID to
        /// auctionID; for status "failed" it maps referenceID to the message. It then resolves
        /// every queued task by its WawiId: success passes the auction id as text, failure passes
        /// the message as an ItemError. The queue is cleared afterwards.
        /// </summary>
        protected override void ParseResponse(System.Xml.XmlDocument responseFromServer)
        {
            Dictionary<long, long> confirmations = new Dictionary<long, long>();
            Dictionary<long, string> errors = new Dictionary<long, string>();

            try
            {
                foreach (System.Xml.XmlNode node in responseFromServer.SelectNodes("/response/auction"))
                {
                    // An entry missing status makes SelectSingleNode return null and throws. The
                    // outer catch then stops parsing, but entries collected so far are still
                    // applied.
                    if (node.SelectSingleNode("status").InnerText.Equals("success"))
                    {
                        string refId = node.SelectSingleNode("referenceID").InnerText;
                        string auctionId = node.SelectSingleNode("auctionID").InnerText;

                        try
                        {
                            long rId = Int64.Parse(refId);
                            long aId = Int64.Parse(auctionId);
                            // Indexer assignment rather than Add, so a repeated referenceID keeps
                            // the last auction id instead of throwing.
                            confirmations[rId] = aId;
                        }
                        catch (Exception e)
                        {
                            Log.Warning("Could not parse success");
                            Log.Warning(e);
                        }
                    }

                    if (node.SelectSingleNode("status").InnerText.Equals("failed"))
                    {
                        string refId = node.SelectSingleNode("referenceID").InnerText;
                        string message = node.SelectSingleNode("message").InnerText;

                        try
                        {
                            long rId = long.Parse(refId);
                            errors[rId] = message;
                        }
                        catch (Exception e)
                        {
                            Log.Warning("Could not parse problems");
                            Log.Warning(e);
                        }
                    }
                }
            }
            catch (Exception exceptionWhileParse)
            {
                Log.Warning("Could not parse response");
                Log.Warning(exceptionWhileParse);
            }

            Log.Verbose("Confirmations: ({0})", confirmations.Keys.ToList().Implode(", "));
            Log.Verbose("Errors: ({0})", errors.Keys.ToList().Implode(", "));

            // Tasks are matched by WawiId, the value written as referenceID. Example: an article
            // with WawiId 4711 succeeds if an entry with referenceID "4711" has status success.
            foreach (ResultTask<Artikel> artikelTask in artikelList)
            {
                var artikel = artikelTask.Item;
                if (confirmations.ContainsKey(artikel.WawiId))
                {
                    artikelTask.OnSuccess(confirmations[artikelTask.Item.WawiId].ToString());
                }
                else if (errors.ContainsKey(artikel.WawiId))
                {
                    // A missing message text falls back to a generic insert error.
                    var errorMsg = errors[artikelTask.Item.WawiId] ?? "Could not insert item";
                    artikelTask.OnError((new ItemError(errorMsg, false)).ToList());
                }
                else
                {
                    // Tasks absent from both maps get no result here. This includes articles
                    // already reported in ToXml for a missing shipping group.
                    Log.Warning("Neither confirmations nor errors contained {0}", artikel);
                }
            }

            artikelList.Clear();
        }

        /// <summary>
        /// Applies the same request-level error to every queued task and leaves the queue in place.
        /// Known messages map to typed errors; anything else becomes one or more plain ItemErrors.
        /// </summary>
        protected override void OnError(string error, string query)
        {
            foreach (ResultTask<Artikel> artikelTask in artikelList)
            {
                #region Unbekannte Fehler
                if (error.Contains("No auctions found in Request"))
                {
                    artikelTask.OnError(ItemError.Sonstiges.Kommunikation.NoProductsInRequest.ToList());
                }
                else if (error.Contains("wurde bereits gelöscht") || error.Contains("wurde nicht gefunden") || error.Contains("exestiert nicht") || error.Contains("#xf6;scht"))
                {
                    // Several phrasings count as not found, including one where the umlaut arrives
                    // as an XML character reference.
                    artikelTask.OnError(ItemError.Artikel.Allgemeines.ArticleNotFound.ToList());
                }
                else if (error.Contains("auctionID not numeric"))
                {
                    artikelTask.OnError(ItemError.Artikel.Allgemeines.ShopIdIsInvalid.ToList());
                }
                #endregion
                else
                {
                    // A message holding "|" is split into one ItemError per part. Example: "A|B"
                    // gives two errors.
                    if (error.Contains("|"))
                    {
                        try
                        {
                            var list = new List<ItemError>();
                            foreach (var message in error.Split('|'))
                            {
                                list.Add(new ItemError(message, false));
                            }

                            artikelTask.OnError(list);
                        }
                        catch
                        {
                            artikelTask.OnError((new ItemError(error, false)).ToList());
                        }
                    }
                    else
                    {
                        artikelTask.OnError((new ItemError(error, false)).ToList());
                    }
                }
            }
        }
        #endregion
    }
}
