/*
 * Builds one XML upload request for the marketplace from articles, VakoArtikel children of a
 * parent Artikel, and categories, and later passes the server's answer back to the callers' tasks.
 * Each Add and Delete overload stores its ResultTask items in a private list and appends the
 * matching serialized entries: descriptions, offers, shipping prices per destination, categories
 * or deletions. Handle must then be called on the same instance, because it finds each task by
 * comparing the item's ShopId with the ProductId or Code that a confirmation or error echoes back.
 * Errors either re-send the item through the connector with the raw prefix removed, or end in
 * OnError.
 */
using System;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace.MeinPaket.Comunication;
using Draderel.Utils;
using System.Collections.Generic;

namespace Draderel.Marketplace.MeinPaket.Comunication
{
    /// <summary>
    /// XmlSerializer writes only the public properties below under the uploadRequest root. The
    /// private task lists and settings never reach the XML and exist only so Handle can match the
    /// response.
    /// </summary>
    [System.Xml.Serialization.XmlRoot(ElementName = "uploadRequest", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/products")]
    public class UploadRequest : IRequest<UploadResponse>
    {
        /// <summary>
        /// As a static field it is not serialized and is shared by every instance. Because it is
        /// not readonly, any code can change it.
        /// </summary>
        public static int MAXIMUMIMAGECOUNT = 99;
        /// <summary>
        /// Fixed at construction. In Handle it chooses which connector operation re-sends a failed
        /// item (add, set, quick set or delete), whichever part of the request failed.
        /// </summary>
        private readonly UploadType type;
        /// <summary>
        /// May be null. When null, Handle neither retries nor pushes a fallback update, and it
        /// builds errors directly from the response instead of through MapError.
        /// </summary>
        private MeinPaketConnector connector;
        /// <summary>
        /// Read only by the fallback that picks a shipping cost group when an article's own
        /// settings define none.
        /// </summary>
        private MarketplaceSettings marketplaceSettings;
        /// <summary>
        /// Enables the re-send path in Handle. A request built with the parameterless constructor
        /// keeps it false.
        /// </summary>
        private bool retry;

        /// <summary>
        /// Add and Delete append to these lists, and Handle searches them with Find, so only the
        /// first task whose ShopId matches a response entry receives that entry's result.
        /// </summary>
        private readonly List<ResultTask<Artikel>> addArtikelTaskList = new List<ResultTask<Artikel>>();
        private readonly List<ResultTask<Artikel>> delArtikelTaskList = new List<ResultTask<Artikel>>();
        /// <summary>
        /// Each VakoArtikel task is paired with its parent Artikel. Handle needs that parent to
        /// call AddVako, SetVako or DeleteVako, and its fallback update sends the parent rather
        /// than the child.
        /// </summary>
        private readonly List<Tuple<Artikel, ResultTask<VakoArtikel>>> addVakoTaskList = new List<Tuple<Artikel, ResultTask<VakoArtikel>>>();
        private readonly List<Tuple<Artikel, ResultTask<VakoArtikel>>> delVakoTaskList = new List<Tuple<Artikel, ResultTask<VakoArtikel>>>();
        /// <summary>
        /// Category tasks are matched in Handle on the item's ShopId against the Code in a
        /// confirmation or error.
        /// </summary>
        private readonly List<ResultTask<Kategorie>> addKategoryTaskList = new List<ResultTask<Kategorie>>();
        private readonly List<ResultTask<Kategorie>> delKategoryTaskList = new List<ResultTask<Kategorie>>();

        /// <summary>
        /// XmlSerializer requires a public parameterless constructor. An instance built this way
        /// has no Header, a null connector, null settings, retry false and the default UploadType.
        /// </summary>
        public UploadRequest()
        {
        }

        /// <summary>
        /// The connector is optional and retry defaults to true. Without a connector, retries in
        /// Handle are skipped even when retry is true.
        /// </summary>
        public UploadRequest(MeinPaketAccess access, UploadType type, MarketplaceSettings marketplaceSettings, MeinPaketConnector connector = null, bool retry = true)
        {
            // The header is derived from the access data and is written to the XML in the common
            // namespace, not the products namespace.
            this.Header = new Header(access);
            this.type = type;
            this.connector = connector;
            this.marketplaceSettings = marketplaceSettings;
            this.retry = retry;
        }

        [System.Xml.Serialization.XmlElement(ElementName = "header", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
        public Header Header { get; set; }

        /// <summary>
        /// These lists stay null until the first Add that uses them creates them, so a request
        /// holding only deletions carries no description, offer or price lists.
        /// </summary>
        [System.Xml.Serialization.XmlArray(ElementName = "descriptions")]
        public List<ProductDescription> ProductDescriptions { get; set; }
        [System.Xml.Serialization.XmlArray(ElementName = "offers")]
        public List<ProductOffer> ProductOffers { get; set; }
        [System.Xml.Serialization.XmlArray(ElementName = "internationalPrices")]
        public List<InternationalPrice> InternationalPrices { get; set; }
        [System.Xml.Serialization.XmlArray(ElementName = "categories")]
        public List<Category> Categories { get; set; }

        /// <summary>
        /// Deletions is created lazily by the Delete overloads. Article, vako and category
        /// deletions all share this one object.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "deletions")]
        public Deletions Deletions { get; set; }

        /// <summary>
        /// Counts recorded tasks, not serialized entries. A task that Add later rejects for a
        /// missing name still makes this return true, and an Add or Delete called with an empty
        /// list does not. The null checks guard lists that are already initialised when declared.
        /// </summary>
        public bool HasContent()
        {
            return
                (this.addArtikelTaskList != null && this.addArtikelTaskList.Count > 0) ||
                (this.delArtikelTaskList != null && this.delArtikelTaskList.Count > 0) ||
                (this.addVakoTaskList != null && this.addVakoTaskList.Count > 0) ||
                (this.delVakoTaskList != null && this.delVakoTaskList.Count > 0) ||
                (this.addKategoryTaskList != null && this.addKategoryTaskList.Count > 0) ||
                (this.delKategoryTaskList != null && this.delKategoryTaskList.Count > 0);
        }

        /// <summary>
        /// Fügt dem Request alle Produktbilder, Argumente etc aus der wawi hinzu.
        /// </summary>
        public void Add(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<ResultTask<Artikel>> artikelList, Dictionary<long, string> versandKlassenMapping, bool quick = false)
        {
            // A null mapping becomes empty so that ProductOffer and AddOffer always receive a
            // dictionary, as they do for a mapping with no entries.
            if (versandKlassenMapping == null)
            {
                versandKlassenMapping = new Dictionary<long, string>();
            }
            // All tasks are recorded before any filtering. Handle can therefore still find a task
            // even if no XML entry was produced for it.
            this.addArtikelTaskList.AddRange(artikelList);

            if (this.ProductDescriptions == null)
            {
                this.ProductDescriptions = new List<ProductDescription>();
            }

            if (this.ProductOffers == null)
            {
                this.ProductOffers = new List<ProductOffer>();
            }

            if (this.InternationalPrices == null)
            {
                this.InternationalPrices = new List<InternationalPrice>();
            }

            {
                // Each article is handled on its own. A failure in one is logged and the loop
                // moves on, so one bad article does not stop the rest of the request.
                foreach (ResultTask<Artikel> task in artikelList)
                {
                    // This outer catch covers errors thrown outside the two inner try blocks, such
                    // as reading task.Item or building the ShopId.
                    try
                    {
                        Artikel richArtikel = task.Item;

                        // The ShopId has the form "number (id)", for example "A100 (42)". Only
                        // when the trimmed text equals "(-1)", which means a blank article number
                        // and WawiId -1, is the existing ShopId kept. Handle relies on this value
                        // to match the response.
                        if (!(richArtikel.ArtikelNummer + " (" + richArtikel.WawiId + ")").Trim().Equals("(-1)"))
                        {
                            richArtikel.ShopId = richArtikel.ArtikelNummer + " (" + richArtikel.WawiId + ")";
                        }

                        // In quick mode no descriptions are built, and only the offer and shipping
                        // prices are sent for the article.
                        if (!quick)
                        {
                            //ProductDescriptions
                            try
                            {
                                ProductDescription productDescription = new ProductDescription(wawi, shop, richArtikel);
                                // An article without a usable name is reported at once and skipped
                                // through continue. This also skips its offer, so it contributes
                                // nothing to the XML.
                                if (!TextUtils.HasContent(productDescription.Name, false))
                                {
                                    task.OnError(ItemError.Artikel.Allgemeines.ArticleHasNoName.ToList());
                                    continue;
                                }
                                this.ProductDescriptions.Add(productDescription);
                            }
                            catch (Exception e)
                            {
                                // If building the description throws, only a warning is logged.
                                // The offer below is still added, and the task is not marked as
                                // failed here.
                                Log.Warning("Problems an adding product description to upload request");
                                Log.Warning(e);
                            }
                        }

                        //ProductOffer
                        try
                        {
                            // AddOffer appends one ProductOffer and one InternationalPrice for
                            // each shipping cost group entry. If it throws part way through,
                            // entries it already appended stay in the request.
                            AddOffer(unicorn, shop, versandKlassenMapping, richArtikel);
                        }
                        catch (Exception e)
                        {
                            Log.Warning("Problems an adding offer description to upload request");
                            Log.Warning(e);
                        }
                    }
                    catch (Exception e)
                    {
                        // No OnError is raised here, so the outcome of this task depends only on
                        // what the response later reports for its ShopId.
                        Log.Warning("Problems an adding task to upload request");
                        Log.Warning(e);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the offer first and then one price entry per destination. The prices come from the
        /// article's settings or, when those define no group, from the settings of a shipping cost
        /// group chosen through several fallbacks.
        /// </summary>
        private void AddOffer(DatabaseConnector unicorn, UShop shop, Dictionary<long, string> versandKlassenMapping, Artikel artikel)
        {
            ProductOffer productOffer = new ProductOffer(artikel, versandKlassenMapping);
            ProductOffers.Add(productOffer);

            // A VakoArtikel reads the settings of its Parent, so every child of one parent uses
            // the parent's shipping configuration.
            ArtikelSettings artikelSettings = SettingsConnector.LoadSettings(unicorn, shop, artikel is VakoArtikel ? artikel.Parent : artikel);
            Dictionary<string, double> VersandkostenGroup = artikelSettings.VersandkostenGroup;
            Dictionary<string, double> ShippingCostFreeLimit = artikelSettings.ShippingCostFreeLimit;
            // Missing dictionaries are treated as empty. An empty group dictionary then triggers
            // the fallback below.
            if (VersandkostenGroup == null)
            {
                VersandkostenGroup = new Dictionary<string, double>();
            }

            if (ShippingCostFreeLimit == null)
            {
                ShippingCostFreeLimit = new Dictionary<string, double>();
            }

            // The article settings define no shipping costs, so the costs are taken from a
            // shipping cost group instead.
            if (VersandkostenGroup.Count == 0)
            {
                // Lookup order: the "versandgruppe" attribute, then the "versandkostengruppe"
                // attribute, then the marketplace mapping from VersandKlasse to shipping costs,
                // then the VersandKlasse mapping, and finally "6". Each inner value is the default
                // of the lookup that encloses it.
                string versandkostenGruppe = 
                    artikel.FunktionsAttribute.Get("versandgruppe",
                    artikel.FunktionsAttribute.Get("versandkostengruppe", 
                    marketplaceSettings.VersandKlassenVersandkostenMapping.Get(artikel.VersandKlasse, 
                    marketplaceSettings.VersandKlassenMapping.Get(artikel.VersandKlasse, "6"))));
                int number;
                int id = -1;
                // A numeric group is turned into a negative pseudo WawiId, so group "3" becomes
                // -3. A null or non-numeric value keeps -1.
                if (versandkostenGruppe != null && int.TryParse(versandkostenGruppe, out number))
                {
                    id = -number;
                }
                // The settings are loaded for a temporary Artikel carrying only the negative id.
                // The group's shipping costs are therefore read as if they were an article's
                // settings.
                ArtikelSettings settings = SettingsConnector.LoadSettings(unicorn, shop, new Artikel { WawiId = id });
                // These group settings are used as they are. A null dictionary here is
                // replaced with an empty one as it is above.
                VersandkostenGroup = settings.VersandkostenGroup ?? new Dictionary<string, double>();
                ShippingCostFreeLimit = settings.ShippingCostFreeLimit ?? new Dictionary<string, double>();
            }

            // Produces one price per key in the group dictionary. An empty dictionary adds no
            // prices for this offer.
            foreach (KeyValuePair<string, double> internationalPrices in VersandkostenGroup)
            {
                double cost = internationalPrices.Value;
                if (ShippingCostFreeLimit.ContainsKey(internationalPrices.Key))
                {
                    double schwelle = ShippingCostFreeLimit[internationalPrices.Key];
                    // A price at or above the threshold, where an approximately equal value counts
                    // as reaching it, makes shipping free. With a cost of 4.90 and a limit of 50,
                    // a FinalPreis of 50.00 gives cost 0, while 49.99 keeps 4.90.
                    if ((double)artikel.FinalPreis > schwelle || MathUtils.IsApproximatelyEqual((double)artikel.FinalPreis, schwelle))
                    {
                        cost = 0;
                    }
                }

                // Each price is tied to the offer just created, so prices and offers stay paired
                // within one request.
                InternationalPrice price = new InternationalPrice(productOffer, internationalPrices.Key, cost);
                InternationalPrices.Add(price);
            }
        }

        /// <summary>
        /// Queues article deletions. Unlike Add, it does not assign ShopId, so Handle can match a
        /// deletion only if the item already carries the ShopId that the response returns as
        /// ProductId.
        /// </summary>
        public void Delete(List<ResultTask<Artikel>> artikelList)
        {
            this.delArtikelTaskList.AddRange(artikelList);
            if (Deletions == null)
            {
                Deletions = new Deletions();
            }
            if (Deletions.ProductDeletion == null)
            {
                Deletions.ProductDeletion = new List<ProductDeletion>();
            }
            foreach (var task in artikelList)
            {
                // The log call is wrapped in DoCatched so that an exception while logging cannot
                // stop the deletion from being queued.
                ExceptionUtils.DoCatched(() => { Log.ReleaseVerbose("Artikel {0} (kArtikel: {1}) added to Deletions.ProductDeletion", task.Item.Name, task.Item.WawiId); });
                // One ProductDeletion is added per task, with no check for duplicates. The same
                // article listed twice is queued twice.
                Deletions.ProductDeletion.Add(new ProductDeletion(task.Item));
            }
        }

        /// <summary>
        /// Adds the VakoArtikel children of one parent article. Unlike the article overload, the
        /// offer and price code is not inside a try block, so an exception there leaves this method
        /// after earlier children were already added.
        /// </summary>
        public void Add(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, Artikel artikel, List<ResultTask<VakoArtikel>> vakoList, Dictionary<long, string> versandKlassenMapping, bool quick = false)
        {
            // A null list becomes empty, so the call then adds no tasks and no XML entries.
            if (vakoList == null)
            {
                vakoList = new List<ResultTask<VakoArtikel>>();
            }
            // Every child task is paired with the same parent. Handle uses these pairs to retry
            // through the parent or to update the parent when the retry path is not taken.
            addVakoTaskList.AddRange(vakoList.Map<ResultTask<VakoArtikel>, Tuple<Artikel, ResultTask<VakoArtikel>>>((task) => { return new Tuple<Artikel, ResultTask<VakoArtikel>>(artikel, task); }));

            if (ProductDescriptions == null)
            {
                ProductDescriptions = new List<ProductDescription>();
            }

            if (ProductOffers == null)
            {
                ProductOffers = new List<ProductOffer>();
            }

            // Only the first child that gets a description added, or that throws while building
            // it, clears this flag. A child rejected for a missing name leaves it true, so the
            // next child is treated as first.
            bool firstVako = true;

            foreach (ResultTask<VakoArtikel> task in vakoList)
            {
                VakoArtikel richArtikel = task.Item;

                // Unlike the article overload, the ShopId is always overwritten here, in the same
                // "number (id)" form that Handle matches.
                richArtikel.ShopId = richArtikel.ArtikelNummer + " (" + richArtikel.WawiId + ")";

                if (!quick)
                {
                    //ProductDescriptions
                    try
                    {
                        ProductDescription productDescription = new ProductDescription(wawi, shop, artikel, richArtikel);

                        // The first child's description is marked UseAsFixedProduct and given the
                        // parent's name with all known prefixes removed and trimmed. The other
                        // children keep the name that ProductDescription produces.
                        if (firstVako)
                        {
                            productDescription.VariantGroupInfo.UseAsFixedProduct = true;
                            productDescription.Name = artikel.Name;
                            // Each Replace removes every occurrence of that prefix anywhere in the
                            // name, not only at the start.
                            productDescription.Name = productDescription.Name.Replace(VakoArtikel.VariantPrefix, string.Empty);
                            productDescription.Name = productDescription.Name.Replace(VakoArtikel.VakoPrefix, string.Empty);
                            productDescription.Name = productDescription.Name.Replace(Artikel.ArticlePrefix, string.Empty);
                            productDescription.Name = productDescription.Name.Replace(Artikel.EmulatedPrefix, string.Empty);
                            productDescription.Name = productDescription.Name.Replace(Artikel.EmulatedVakoChilds, string.Empty);
                            productDescription.Name = productDescription.Name.Replace(Artikel.RawPrefix, string.Empty);
                            productDescription.Name = productDescription.Name.Trim();
                        }

                        // An empty name, for example a parent name made only of prefixes, reports
                        // the task as failed. Continue also skips this child's offer and prices.
                        if (!TextUtils.HasContent(productDescription.Name, false))
                        {
                            task.OnError(ItemError.Artikel.Allgemeines.ArticleHasNoName.ToList());
                            continue;
                        }

                        // A child that is not new gets its condition text in front of the name.
                        // Condition text "Used" with name "Shirt" gives "Used: Shirt".
                        if (richArtikel.Condition != Condition.New)
                        {
                            productDescription.Name = string.Format("{0}: {1}", richArtikel.ConditionText, productDescription.Name);
                        }

                        this.ProductDescriptions.Add(productDescription);
                    }
                    catch (Exception e)
                    {
                        // The exception is only logged. The offer below is still created for this
                        // child, and its task is not failed here.
                        Log.Warning("Problems an adding product description to upload request");
                        Log.Warning(e);
                    }
                }

                //ProductOffer
                ProductOffer productOffer = new ProductOffer(richArtikel, versandKlassenMapping);
                ProductOffers.Add(productOffer);

                // The settings are loaded for the parent, so the shipping costs come from the
                // parent even though each child gets its own offer.
                ArtikelSettings artikelSettings = SettingsConnector.LoadSettings(unicorn, shop, artikel);
                Dictionary<string, double> VersandkostenGroup = artikelSettings.VersandkostenGroup;
                Dictionary<string, double> ShippingCostFreeLimit = artikelSettings.ShippingCostFreeLimit;
                if (VersandkostenGroup == null)
                {
                    VersandkostenGroup = new Dictionary<string, double>();
                }

                if (ShippingCostFreeLimit == null)
                {
                    ShippingCostFreeLimit = new Dictionary<string, double>();
                }

                // The same shipping group fallback as in AddOffer. The attributes and
                // VersandKlasse are read from the parent, not from the child.
                if (VersandkostenGroup.Count == 0)
                {
                    string versandkostenGruppe =
                    artikel.FunktionsAttribute.Get("versandgruppe",
                    artikel.FunktionsAttribute.Get("versandkostengruppe",
                    marketplaceSettings.VersandKlassenVersandkostenMapping.Get(artikel.VersandKlasse,
                    marketplaceSettings.VersandKlassenMapping.Get(artikel.VersandKlasse, "6"))));
                    int number;
                    int id = -1;
                    if (versandkostenGruppe != null && int.TryParse(versandkostenGruppe, out number))
                    {
                        id = -number;
                    }
                    ArtikelSettings settings = SettingsConnector.LoadSettings(unicorn, shop, new Artikel { WawiId = id });
                    VersandkostenGroup = settings.VersandkostenGroup ?? new Dictionary<string, double>();
                    ShippingCostFreeLimit = settings.ShippingCostFreeLimit ?? new Dictionary<string, double>();
                }

                foreach (KeyValuePair<string, double> internationalPrices in VersandkostenGroup)
                {
                    double cost = internationalPrices.Value;
                    if (ShippingCostFreeLimit.ContainsKey(internationalPrices.Key))
                    {
                        double schwelle = ShippingCostFreeLimit[internationalPrices.Key];
                        // The free shipping threshold is compared with the parent's FinalPreis,
                        // not the child's. All children of one parent therefore get the same free
                        // or paid decision for each destination.
                        if ((double)artikel.FinalPreis > schwelle || MathUtils.IsApproximatelyEqual((double)artikel.FinalPreis, schwelle))
                        {
                            cost = 0;
                        }
                    }

                    // This overload may be the first to need the price list, so the list is
                    // created here when it is still null.
                    if (InternationalPrices == null)
                    {
                        InternationalPrices = new List<InternationalPrice>();
                    }
                    InternationalPrice price = new InternationalPrice(productOffer, internationalPrices.Key, cost);
                    InternationalPrices.Add(price);
                }

                // Reached after a child's offer and prices are added, so from here on children are
                // no longer treated as first.
                firstVako = false;
            }
        }

        /// <summary>
        /// Queues deletions for the children of one parent and records parent–child pairs for
        /// Handle. A null vakoList is not replaced here, and ShopId is not assigned.
        /// </summary>
        public void Delete(Artikel artikel, List<ResultTask<VakoArtikel>> vakoList)
        {
            this.delVakoTaskList.AddRange(vakoList.Map<ResultTask<VakoArtikel>, Tuple<Artikel, ResultTask<VakoArtikel>>>((task) => { return new Tuple<Artikel, ResultTask<VakoArtikel>>(artikel, task); }));
            if (Deletions == null)
            {
                Deletions = new Deletions();
            }
            if (Deletions.ProductDeletion == null)
            {
                Deletions.ProductDeletion = new List<ProductDeletion>();
            }
            foreach (var task in vakoList)
            {
                Deletions.ProductDeletion.Add(new ProductDeletion(task.Item));
            }
        }

        /// <summary>
        /// Each Kategorie is wrapped in a Category entry. Handle later matches each task by
        /// comparing the item's ShopId with the Code that the response returns.
        /// </summary>
        public void Add(List<ResultTask<Kategorie>> kategorieList)
        {
            this.addKategoryTaskList.AddRange(kategorieList);
            if (Categories == null)
            {
                Categories = new List<Category>();
            }
            foreach (var task in kategorieList)
            {
                Categories.Add(new Category(task.Item));
            }
        }

        /// <summary>
        /// Category deletions go into the shared Deletions object next to any product deletions
        /// queued on this request.
        /// </summary>
        public void Delete(List<ResultTask<Kategorie>> kategorieList)
        {
            this.delKategoryTaskList.AddRange(kategorieList);
            if (Deletions == null)
            {
                Deletions = new Deletions();
            }
            if (Deletions.CategoryDeletions == null)
            {
                Deletions.CategoryDeletions = new List<CategoryDeletion>();
            }
            foreach (var task in kategorieList)
            {
                Deletions.CategoryDeletions.Add(new CategoryDeletion(task.Item));
            }
        }

        /// <summary>
        /// Processes confirmations first and errors second. Each entry is matched to a recorded
        /// task by ShopId, and every kind of entry (offer, description, category, deletion) is
        /// checked independently, so one response item can settle several tasks. Entries that match
        /// no task are ignored, apart from the log lines written for product deletions.
        /// </summary>
        public void Handle(UploadResponse response)
        {
            // A response without confirmations skips straight to the error handling below.
            if (response.Confirmations != null)
            {
                foreach (UploadConfirmation confirmation in response.Confirmations)
                {
                    // A ProductOffer confirmation is what marks an added article or child as
                    // successful. A confirmation carrying only a ProductDescription resolves no
                    // task.
                    if (confirmation.ProductOffer != null)
                    {
                        ProductOffer productOffer = confirmation.ProductOffer;

                        //AddedArtikel
                        ResultTask<Artikel> found = this.addArtikelTaskList.Find((artikelTask) =>
                        {
                            // object.Equals compares the strings by value, and two nulls count as
                            // equal. The match therefore depends on the response echoing the
                            // ShopId assigned in Add.
                            return object.Equals(artikelTask.Item.ShopId, productOffer.ProductId);
                        });

                        if (found != null)
                        {
                            // Success carries no payload, and only the first matching task is
                            // notified.
                            found.OnSuccess(null);
                        }

                        //AddedVakos
                        Tuple<Artikel, ResultTask<VakoArtikel>> foundVako = this.addVakoTaskList.Find((tuple) =>
                        {
                            // The same offer is also looked up among the children, so an article
                            // and a child with the same ShopId would both be confirmed.
                            return object.Equals(tuple.Item2.Item.ShopId, productOffer.ProductId);
                        });

                        if (foundVako != null)
                        {
                            foundVako.Item2.OnSuccess(null);
                        }
                    }

                    if (confirmation.Category != null)
                    {
                        Category category = confirmation.Category;

                        //AddedCategories
                        ResultTask<Kategorie> found = this.addKategoryTaskList.Find((artikelTask) =>
                        {
                            // Categories match on the item's ShopId against the confirmed Code,
                            // the same key used for category errors.
                            return object.Equals(artikelTask.Item.ShopId, category.Code);
                        });

                        if (found != null)
                        {
                            found.OnSuccess(null);
                        }
                    }


                    if (confirmation.ProductDeletion != null)
                    {
                        ProductDeletion deletion = confirmation.ProductDeletion;

                        // Confirmed product deletions are first looked up among article deletions
                        // and then among child deletions.
                        ResultTask<Artikel> richArtikel = this.delArtikelTaskList.Find((artikelTask) =>
                        {
                            return object.Equals(artikelTask.Item.ShopId, deletion.ProductId);
                        });

                        if (richArtikel != null)
                        {
                            ExceptionUtils.DoCatched(() => { Log.ReleaseVerbose("Artikel {0} (kArtikel: {1}) erfolgreich gelöscht", richArtikel.Item.Name, richArtikel.Item.WawiId); });
                            richArtikel.OnSuccess(null);
                        }
                        else
                        {
                            // A failed lookup is only logged. This is expected when the
                            // confirmation belongs to a child deletion, which is checked next.
                            ExceptionUtils.DoCatched(() => { Log.ReleaseVerbose("ProductDeletion hat geklappt, aber konnte Artikel nicht in delArtikelTaskList finden"); });
                        }

                        // Every deletion confirmation is also checked against the child deletions,
                        // so one of the two lookups normally writes the "not found" log line.
                        Tuple<Artikel, ResultTask<VakoArtikel>> foundVako = this.delVakoTaskList.Find((tuple) =>
                        {
                            return object.Equals(tuple.Item2.Item.ShopId, deletion.ProductId);
                        });

                        if (foundVako != null)
                        {
                            ExceptionUtils.DoCatched(() => { Log.ReleaseVerbose("Vako {0} (kArtikel: {1}) erfolgreich gelöscht", foundVako.Item2.Item.Name, foundVako.Item2.Item.WawiId); });
                            foundVako.Item2.OnSuccess(null);
                        }
                        else
                        {
                            ExceptionUtils.DoCatched(() => { Log.ReleaseVerbose("ProductDeletion hat geklappt, aber konnte Artikel nicht in delVakoTaskList finden"); });
                        }
                    }

                    // A category deletion confirmation resolves the first category deletion task
                    // whose ShopId equals the Code.
                    if (confirmation.CategoryDeletion != null)
                    {
                        CategoryDeletion deletion = confirmation.CategoryDeletion;

                        ResultTask<Kategorie> found = this.delKategoryTaskList.Find((artikelTask) =>
                        {
                            return object.Equals(artikelTask.Item.ShopId, deletion.Code);
                        });

                        if (found != null)
                        {
                            found.OnSuccess(null);
                        }
                    }
                }

            }

            //Errors
            if (response.Errors != null)
            {
                // One response error can refer to several parts at once. Each present part is
                // handled in turn below with the same error list.
                foreach (UploadError error in response.Errors)
                {
                    // The message combines code and text, for example code "X" and text "Y" give
                    // "X: Y".
                    var errorMessage = error.ErrorCode + ": " + error.ErrorMessage;
                    // With a connector, MapError turns the message and ErrorId into the item
                    // errors. Without one, a single ItemError is built directly.
                    List<ItemError> errors = connector != null ? connector.MapError("unknown", errorMessage, error.ErrorId).ToList() : new ItemError(error.ErrorId, errorMessage).ToList();

                    // Description errors are looked up among added articles and added children.
                    // Deletions and categories are handled further down.
                    if (error.ProductDescription != null)
                    {
                        ProductDescription productDescription = error.ProductDescription;

                        // Only the lists filled by Add are searched here, so a description error
                        // cannot reach a deletion task.
                        ResultTask<Artikel> richArtikel = this.addArtikelTaskList.Find((artikelTask) =>
                        {
                            return object.Equals(artikelTask.Item.ShopId, productDescription.ProductId);
                        });

                        if (richArtikel != null)
                        {
                            // A retry needs all four conditions, including a ShopId that contains
                            // the raw prefix. Because the prefix is removed before re-sending, a
                            // second failure of the same item no longer passes this check.
                            if (retry && connector != null && TextUtils.HasContent(richArtikel.Item.ShopId, false) && richArtikel.Item.ShopId.Contains(Artikel.RawPrefix))
                            {
                                // Each branch builds a new single-item task that reuses the
                                // original OnSuccess and OnError, so the result of the re-sent
                                // call reaches the caller's callbacks. An exception from the
                                // connector is swallowed, and then this method raises no callback
                                // for the task.
                                if (type == UploadType.Add)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        // The item is changed in place, so the stripped ShopId
                                        // stays on the caller's Artikel after the retry.
                                        richArtikel.Item.ShopId = richArtikel.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        artikelTaskList.Add(new ResultTask<Artikel>(richArtikel.Item, 
                                            richArtikel.OnSuccess, 
                                            richArtikel.OnError));
                                        connector.AddArtikel(artikelTaskList, false);
                                    }
                                    catch { }
                                }

                                // The branches are separate ifs, but type holds a single value, so
                                // at most one of them runs.
                                if (type == UploadType.Set)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        richArtikel.Item.ShopId = richArtikel.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        artikelTaskList.Add(new ResultTask<Artikel>(richArtikel.Item,
                                            richArtikel.OnSuccess,
                                            richArtikel.OnError));
                                        connector.SetArtikel(artikelTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.SetQuick)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        richArtikel.Item.ShopId = richArtikel.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        artikelTaskList.Add(new ResultTask<Artikel>(richArtikel.Item,
                                            richArtikel.OnSuccess,
                                            richArtikel.OnError));
                                        connector.SetArtikelQuick(artikelTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.Del)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        richArtikel.Item.ShopId = richArtikel.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        artikelTaskList.Add(new ResultTask<Artikel>(richArtikel.Item,
                                            richArtikel.OnSuccess,
                                            richArtikel.OnError));
                                        connector.DeleteArtikel(artikelTaskList, false);
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                // Without a retry, the mapped errors go straight to the task.
                                richArtikel.OnError(errors);
                            }
                        }

                        // The child lookup runs even when an article already matched the same
                        // ProductId.
                        Tuple<Artikel, ResultTask<VakoArtikel>> foundVako = this.addVakoTaskList.Find((tuple) =>
                        {
                            return object.Equals(tuple.Item2.Item.ShopId, productDescription.ProductId);
                        });

                        if (foundVako != null)
                        {
                            // Unlike the article case, a child is re-sent whenever retry is on and
                            // a connector exists, with no check for the raw prefix in its ShopId.
                            if (retry && connector != null)
                            {
                                if (type == UploadType.Add)
                                {
                                    try
                                    {
                                        var vakoTaskList = new List<ResultTask<VakoArtikel>>();
                                        // Replace has no effect when the prefix is absent, so a
                                        // ShopId without it is re-sent unchanged.
                                        foundVako.Item2.Item.ShopId = foundVako.Item2.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        vakoTaskList.Add(new ResultTask<VakoArtikel>(foundVako.Item2.Item,
                                            foundVako.Item2.OnSuccess,
                                            foundVako.Item2.OnError));
                                        connector.AddVako(foundVako.Item1, vakoTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.Set)
                                {
                                    try
                                    {
                                        var vakoTaskList = new List<ResultTask<VakoArtikel>>();
                                        foundVako.Item2.Item.ShopId = foundVako.Item2.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        vakoTaskList.Add(new ResultTask<VakoArtikel>(foundVako.Item2.Item,
                                            foundVako.Item2.OnSuccess,
                                            foundVako.Item2.OnError));
                                        connector.SetVako(foundVako.Item1, vakoTaskList, false);
                                    }
                                    catch { }
                                }

                                // Quick set for a child uses SetVako, the same call as a normal
                                // set, because no quick variant is called here.
                                if (type == UploadType.SetQuick)
                                {
                                    try
                                    {
                                        var vakoTaskList = new List<ResultTask<VakoArtikel>>();
                                        foundVako.Item2.Item.ShopId = foundVako.Item2.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        vakoTaskList.Add(new ResultTask<VakoArtikel>(foundVako.Item2.Item,
                                            foundVako.Item2.OnSuccess,
                                            foundVako.Item2.OnError));
                                        connector.SetVako(foundVako.Item1, vakoTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.Del)
                                {
                                    try
                                    {
                                        var vakoTaskList = new List<ResultTask<VakoArtikel>>();
                                        foundVako.Item2.Item.ShopId = foundVako.Item2.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        vakoTaskList.Add(new ResultTask<VakoArtikel>(foundVako.Item2.Item,
                                            foundVako.Item2.OnSuccess,
                                            foundVako.Item2.OnError));
                                        connector.DeleteVako(foundVako.Item1, vakoTaskList, false);
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                // With retry off or no connector, the child task receives the
                                // mapped errors.
                                foundVako.Item2.OnError(errors);
                            }
                        }
                    }

                    // Offer errors first try the same re-send as description errors. If that is
                    // not possible, the article itself is updated before the failure is reported.
                    if (error.ProductOffer != null)
                    {
                        ProductOffer productOffer = error.ProductOffer;

                        //AddedArtikel
                        ResultTask<Artikel> richArtikel = this.addArtikelTaskList.Find((artikelTask) =>
                        {
                            return object.Equals(artikelTask.Item.ShopId, productOffer.ProductId);
                        });

                        if (richArtikel != null)
                        {
                            // This is the exact opposite of the retry condition used for
                            // descriptions. Every offer error therefore takes exactly one of the
                            // two branches.
                            if (!retry || connector == null || !TextUtils.HasContent(richArtikel.Item.ShopId, false) || !richArtikel.Item.ShopId.Contains(Artikel.RawPrefix))
                            {
                                if (connector != null)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        // The item is changed in place to stock 0 and price
                                        // 9999.99 and sent with SetArtikelQuick. The empty
                                        // callbacks mean the outcome of that update is never
                                        // reported.
                                        richArtikel.Item.LagerbestandWawi = 0;
                                        richArtikel.Item.FinalPreis = 9999.99m;
                                        artikelTaskList.Add(new ResultTask<Artikel>(richArtikel.Item,
                                            (suc) => { },
                                            (err) => { }));
                                        connector.SetArtikelQuick(artikelTaskList, false);
                                    }
                                    catch { }
                                }

                                // The error is reported whether or not the update above was sent
                                // or threw, and whether or not a connector exists.
                                richArtikel.OnError(errors);
                            }
                            else
                            {
                                // Same re-send by UploadType as for description errors, reusing
                                // the original task callbacks.
                                if (type == UploadType.Add)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        richArtikel.Item.ShopId = richArtikel.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        artikelTaskList.Add(new ResultTask<Artikel>(richArtikel.Item,
                                            richArtikel.OnSuccess,
                                            richArtikel.OnError));
                                        connector.AddArtikel(artikelTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.Set)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        richArtikel.Item.ShopId = richArtikel.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        artikelTaskList.Add(new ResultTask<Artikel>(richArtikel.Item,
                                            richArtikel.OnSuccess,
                                            richArtikel.OnError));
                                        connector.SetArtikel(artikelTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.SetQuick)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        richArtikel.Item.ShopId = richArtikel.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        artikelTaskList.Add(new ResultTask<Artikel>(richArtikel.Item,
                                            richArtikel.OnSuccess,
                                            richArtikel.OnError));
                                        connector.SetArtikelQuick(artikelTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.Del)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        richArtikel.Item.ShopId = richArtikel.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        artikelTaskList.Add(new ResultTask<Artikel>(richArtikel.Item,
                                            richArtikel.OnSuccess,
                                            richArtikel.OnError));
                                        connector.DeleteArtikel(artikelTaskList, false);
                                    }
                                    catch { }
                                }
                            }
                        }

                        // Offer errors are also looked up among added children, independent of the
                        // article match above.
                        Tuple<Artikel, ResultTask<VakoArtikel>> foundVako = this.addVakoTaskList.Find((tuple) =>
                        {
                            return object.Equals(tuple.Item2.Item.ShopId, productOffer.ProductId);
                        });

                        if (foundVako != null)
                        {
                            // For children, this branch depends only on retry and the connector,
                            // with no ShopId check.
                            if (!retry || connector == null)
                            {
                                if (connector != null)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        // Both parent and child are set to stock 0 and price
                                        // 9999.99 in memory, but only the parent is sent to
                                        // SetArtikelQuick.
                                        foundVako.Item1.LagerbestandWawi = 0;
                                        foundVako.Item1.FinalPreis = 9999.99m;
                                        foundVako.Item2.Item.LagerbestandWawi = 0;
                                        foundVako.Item2.Item.FinalPreis = 9999.99m;
                                        artikelTaskList.Add(new ResultTask<Artikel>(foundVako.Item1,
                                            (suc) => { },
                                            (err) => { }));
                                        connector.SetArtikelQuick(artikelTaskList, false);
                                    }
                                    catch { }
                                }

                                // The child task receives the mapped errors after the fallback
                                // update.
                                foundVako.Item2.OnError(errors);
                            }
                            else
                            {
                                if (type == UploadType.Add)
                                {
                                    try
                                    {
                                        var vakoTaskList = new List<ResultTask<VakoArtikel>>();
                                        foundVako.Item2.Item.ShopId = foundVako.Item2.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        vakoTaskList.Add(new ResultTask<VakoArtikel>(foundVako.Item2.Item,
                                            foundVako.Item2.OnSuccess,
                                            foundVako.Item2.OnError));
                                        connector.AddVako(foundVako.Item1, vakoTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.Set)
                                {
                                    try
                                    {
                                        var vakoTaskList = new List<ResultTask<VakoArtikel>>();
                                        foundVako.Item2.Item.ShopId = foundVako.Item2.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        vakoTaskList.Add(new ResultTask<VakoArtikel>(foundVako.Item2.Item,
                                            foundVako.Item2.OnSuccess,
                                            foundVako.Item2.OnError));
                                        connector.SetVako(foundVako.Item1, vakoTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.SetQuick)
                                {
                                    try
                                    {
                                        var vakoTaskList = new List<ResultTask<VakoArtikel>>();
                                        foundVako.Item2.Item.ShopId = foundVako.Item2.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        vakoTaskList.Add(new ResultTask<VakoArtikel>(foundVako.Item2.Item,
                                            foundVako.Item2.OnSuccess,
                                            foundVako.Item2.OnError));
                                        connector.SetVako(foundVako.Item1, vakoTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.Del)
                                {
                                    try
                                    {
                                        var vakoTaskList = new List<ResultTask<VakoArtikel>>();
                                        foundVako.Item2.Item.ShopId = foundVako.Item2.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        vakoTaskList.Add(new ResultTask<VakoArtikel>(foundVako.Item2.Item,
                                            foundVako.Item2.OnSuccess,
                                            foundVako.Item2.OnError));
                                        connector.DeleteVako(foundVako.Item1, vakoTaskList, false);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }

                    // Category errors are not retried. They go straight to the first add task
                    // whose ShopId equals the Code.
                    if (error.Category != null)
                    {
                        Category category = error.Category;

                        ResultTask<Kategorie> found = this.addKategoryTaskList.Find((artikelTask) =>
                        {
                            return object.Equals(artikelTask.Item.ShopId, category.Code);
                        });

                        if (found != null)
                        {
                            // The same mapped error list used for articles is passed here.
                            found.OnError(errors);
                        }
                    }

                    // Deletion errors always write a warning, even when no task matches.
                    if (error.ProductDeletion != null)
                    {
                        // DoCatched keeps a logging failure from interrupting the error handling.
                        ExceptionUtils.DoCatched(() => { Log.Warning("ProductDeletion hatte Fehler"); });

                        ProductDeletion deletion = error.ProductDeletion;

                        ResultTask<Artikel> richArtikel = this.delArtikelTaskList.Find((artikelTask) =>
                        {
                            return object.Equals(artikelTask.Item.ShopId, deletion.ProductId);
                        });

                        if (richArtikel != null)
                        {
                            ExceptionUtils.DoCatched(() => { Log.Warning("ProductDeletion hatte Fehler bei Artikel {0} (kArtikel: {1})", richArtikel.Item.Name, richArtikel.Item.WawiId); });
                            ExceptionUtils.DoCatched(() => { Log.Warning(error.ErrorCode); });
                            // Uses the same gate as offer errors. When no retry happens, the
                            // article is pushed with stock 0 and price 9999.99 before the error is
                            // reported.
                            if (!retry || connector == null || !TextUtils.HasContent(richArtikel.Item.ShopId, false) || !richArtikel.Item.ShopId.Contains(Artikel.RawPrefix))
                            {
                                if (connector != null)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        richArtikel.Item.LagerbestandWawi = 0;
                                        richArtikel.Item.FinalPreis = 9999.99m;
                                        artikelTaskList.Add(new ResultTask<Artikel>(richArtikel.Item,
                                            (suc) => { },
                                            (err) => { }));
                                        connector.SetArtikelQuick(artikelTaskList, false);
                                    }
                                    catch { }
                                }

                                // The error code "PRODUCT_NOT_FOUND" is reported as the generic
                                // ArticleNotFound error instead of the mapped list. Any other code
                                // passes the mapped errors on.
                                if (TextUtils.Contains(error.ErrorCode, new string[] { "PRODUCT_NOT_FOUND" }))
                                {
                                    richArtikel.OnError(ItemError.Artikel.Allgemeines.ArticleNotFound.ToList());
                                }
                                else
                                {
                                    richArtikel.OnError(errors);
                                }
                            }
                            else
                            {
                                // Even though this path handles a deletion error, the operation
                                // that is re-sent follows the request's UploadType, so an Add-type
                                // request would call AddArtikel here.
                                if (type == UploadType.Add)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        richArtikel.Item.ShopId = richArtikel.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        artikelTaskList.Add(new ResultTask<Artikel>(richArtikel.Item,
                                            richArtikel.OnSuccess,
                                            richArtikel.OnError));
                                        connector.AddArtikel(artikelTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.Set)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        richArtikel.Item.ShopId = richArtikel.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        artikelTaskList.Add(new ResultTask<Artikel>(richArtikel.Item,
                                            richArtikel.OnSuccess,
                                            richArtikel.OnError));
                                        connector.SetArtikel(artikelTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.SetQuick)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        richArtikel.Item.ShopId = richArtikel.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        artikelTaskList.Add(new ResultTask<Artikel>(richArtikel.Item,
                                            richArtikel.OnSuccess,
                                            richArtikel.OnError));
                                        connector.SetArtikelQuick(artikelTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.Del)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        richArtikel.Item.ShopId = richArtikel.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        artikelTaskList.Add(new ResultTask<Artikel>(richArtikel.Item,
                                            richArtikel.OnSuccess,
                                            richArtikel.OnError));
                                        connector.DeleteArtikel(artikelTaskList, false);
                                    }
                                    catch { }
                                }
                            }
                        }

                        // Child deletion errors use the child deletion list and the same steps as
                        // offer errors for children, plus the not-found mapping.
                        Tuple<Artikel, ResultTask<VakoArtikel>> foundVako = this.delVakoTaskList.Find((tuple) =>
                        {
                            return object.Equals(tuple.Item2.Item.ShopId, deletion.ProductId);
                        });

                        if (foundVako != null)
                        {
                            ExceptionUtils.DoCatched(() => { Log.Warning("ProductDeletion hatte Fehler bei VakoArtikel {0} (kArtikel: {1})", foundVako.Item2.Item.Name, foundVako.Item2.Item.WawiId); });
                            ExceptionUtils.DoCatched(() => { Log.Warning(error.ErrorCode); });
                            // Only retry and the connector decide here, with no check for the raw
                            // prefix.
                            if (!retry || connector == null)
                            {
                                if (connector != null)
                                {
                                    try
                                    {
                                        var artikelTaskList = new List<ResultTask<Artikel>>();
                                        foundVako.Item1.LagerbestandWawi = 0;
                                        foundVako.Item1.FinalPreis = 9999.99m;
                                        foundVako.Item2.Item.LagerbestandWawi = 0;
                                        foundVako.Item2.Item.FinalPreis = 9999.99m;
                                        artikelTaskList.Add(new ResultTask<Artikel>(foundVako.Item1,
                                            (suc) => { },
                                            (err) => { }));
                                        connector.SetArtikelQuick(artikelTaskList, false);
                                    }
                                    catch { }
                                }

                                // As for articles, "PRODUCT_NOT_FOUND" turns into ArticleNotFound,
                                // and other codes pass the mapped errors on.
                                if (TextUtils.Contains(error.ErrorCode, new string[] { "PRODUCT_NOT_FOUND" }))
                                {
                                    foundVako.Item2.OnError(ItemError.Artikel.Allgemeines.ArticleNotFound.ToList());
                                }
                                else
                                {
                                    foundVako.Item2.OnError(errors);
                                }
                            }
                            else
                            {
                                // As above, the re-sent child operation follows the request's
                                // UploadType.
                                if (type == UploadType.Add)
                                {
                                    try
                                    {
                                        var vakoTaskList = new List<ResultTask<VakoArtikel>>();
                                        foundVako.Item2.Item.ShopId = foundVako.Item2.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        vakoTaskList.Add(new ResultTask<VakoArtikel>(foundVako.Item2.Item,
                                            foundVako.Item2.OnSuccess,
                                            foundVako.Item2.OnError));
                                        connector.AddVako(foundVako.Item1, vakoTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.Set)
                                {
                                    try
                                    {
                                        var vakoTaskList = new List<ResultTask<VakoArtikel>>();
                                        foundVako.Item2.Item.ShopId = foundVako.Item2.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        vakoTaskList.Add(new ResultTask<VakoArtikel>(foundVako.Item2.Item,
                                            foundVako.Item2.OnSuccess,
                                            foundVako.Item2.OnError));
                                        connector.SetVako(foundVako.Item1, vakoTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.SetQuick)
                                {
                                    try
                                    {
                                        var vakoTaskList = new List<ResultTask<VakoArtikel>>();
                                        foundVako.Item2.Item.ShopId = foundVako.Item2.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        vakoTaskList.Add(new ResultTask<VakoArtikel>(foundVako.Item2.Item,
                                            foundVako.Item2.OnSuccess,
                                            foundVako.Item2.OnError));
                                        connector.SetVako(foundVako.Item1, vakoTaskList, false);
                                    }
                                    catch { }
                                }

                                if (type == UploadType.Del)
                                {
                                    try
                                    {
                                        var vakoTaskList = new List<ResultTask<VakoArtikel>>();
                                        foundVako.Item2.Item.ShopId = foundVako.Item2.Item.ShopId.Replace(Artikel.RawPrefix, string.Empty);
                                        vakoTaskList.Add(new ResultTask<VakoArtikel>(foundVako.Item2.Item,
                                            foundVako.Item2.OnSuccess,
                                            foundVako.Item2.OnError));
                                        connector.DeleteVako(foundVako.Item1, vakoTaskList, false);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }

                    // A category deletion error is never retried and only sets the error on the
                    // first matching task.
                    if (error.CategoryDeletion != null)
                    {
                        CategoryDeletion deletion = error.CategoryDeletion;

                        ResultTask<Kategorie> found = this.delKategoryTaskList.Find((artikelTask) =>
                        {
                            return object.Equals(artikelTask.Item.ShopId, deletion.Code);
                        });

                        if (found != null)
                        {
                            // "SHOP_CATEGORY_NOT_FOUND" is reported as CategoryNotFound, and any
                            // other code passes the mapped errors on.
                            if (TextUtils.Contains(error.ErrorCode, new string[] { "SHOP_CATEGORY_NOT_FOUND" }))
                            {
                                found.OnError(ItemError.Kategorien.CategoryNotFound.ToList());
                            }
                            else
                            {
                                found.OnError(errors);
                            }
                        }
                    }
                }
            }
        }
    }
}
