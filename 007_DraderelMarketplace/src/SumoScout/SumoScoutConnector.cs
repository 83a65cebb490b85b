/*
 * Connects a marketplace shop to the SumoScout auction web service for listing articles and
 * reading orders. OnCreate loads the shop settings and fills the shared login that every request
 * carries, so it has to run before any other call. AddArtikel and SetArtikel skip articles that
 * have variant children, convert the rest with CreateItem, send them in one batch and report each
 * result back to its task by position. The Bestellungen property pages through sold transactions
 * and turns each into an order with GetBestellung, matching its lines against known articles and
 * variants. DeleteArtikel and SetStorno send single calls that identify the item or transaction by
 * its numeric id.
 */
namespace Draderel.Marketplace.SumoScout
{
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
	using System.Linq;
    using System.Text;
    using Draderel.Common.Database.Unicorn;
    using Draderel.Common.Logging;
    using Draderel.Interface;
    using Draderel.Utils;
    using Draderel.Wawi.JTL;
    using Attribute = Draderel.Marketplace.SumoScout.ServiceReference.Attribute;
    using Newtonsoft.Json;
    using Draderel.Interface.Exceptions;

    public class SumoScoutConnector : BatchMarketplaceConnector
    {
        /// <summary>
        /// One service proxy per connector instance, reused for every request this class makes.
        /// </summary>
        private readonly ServiceReference.auctionwsdlPortType client = new ServiceReference.auctionwsdlPortTypeClient();
        /// <summary>
        /// Shared by every request; it stays empty until OnCreate sets the username and token.
        /// </summary>
        private readonly ServiceReference.Login login = new ServiceReference.Login();

        /// <summary>
        /// Registers the connector under the name "SumoScout" with the article and order features
        /// only.
        /// </summary>
        public SumoScoutConnector(
            UShop shop)
            : base(
                shop, 
                "SumoScout", 
                Features.Artikel, Features.Bestellungen)
        {
            // Replaces whatever payment methods the base class set up, so SumoScout is the only
            // one left and matches the Zahlungsart that GetBestellung stamps on every order.
            SupportedZahlungsarten.Clear();
            SupportedZahlungsarten.Add(Zahlungsart.SumoScout);
        }

        public override void OnCreate()
        {
            base.OnCreate();
            // Settings must load here, before any request. The access data, the order window and
            // the attribute inheritance flag all come from shopSettings.
            shopSettings = SettingsConnector.LoadSettings(unicorn, Shop, false);
            ServiceReference.LoginPW loginPw = new ServiceReference.LoginPW() { username = shopSettings.Access.To<Common.Settings.Access.SumoScoutAccess>().User, password = shopSettings.Access.To<Common.Settings.Access.SumoScoutAccess>().Password };
            string token = "getToken";

            // Only the username and the literal token are copied into the shared login; loginPw is
            // otherwise not used after this.
            this.login.username = loginPw.username;
            this.login.token = token;
        }

        public override void AddArtikel(List<ResultTask<Artikel>> artikelList)
        {
            // Iterates over a copy because matching tasks are removed from artikelList inside the
            // loop. Articles with variant children succeed at once with a null id and are not
            // sent, and removing them also changes the caller's list.
            foreach (ResultTask<Artikel> item in artikelList.ToArray())
            {
                if (item.Item.VakoArtikel.Count > 0)
                {
                    item.OnSuccess(null);
                    artikelList.Remove(item);
                }
            }

            List<ServiceReference.Item> items = new List<ServiceReference.Item>();
            List<ResultTask<Artikel>> uploadable = new List<ResultTask<Artikel>>();
            // items and uploadable are filled in step, so index i in one matches index i in the
            // other; articles that CreateItem rejects are left out of both.
            BuildItemList(artikelList, items, uploadable);
            if (items.Count > 0)
            {
                ServiceReference.addItemsRequest request = new ServiceReference.addItemsRequest()
                {
                    version = "3.0",
                    login = this.login,
                    message = "addItems",
                    itemList = items.ToArray()
                };
                ServiceReference.addItemsResponse response = client.addItems(request);
                // Results are paired with tasks by index, so response.itemList is read in the same
                // order as the request. An itemnum above zero is the marketplace id stored on
                // success; zero or less counts as a failure with the service's error_status.
                for (int i = 0; i < items.Count; i++)
                {
                    ResultTask<Artikel> task = uploadable[i];
                    ServiceReference.Item returnValue = response.itemList[i];
                    if (returnValue.itemnum > 0)
                    {
                        task.OnSuccess(returnValue.itemnum.ToString());
                    }
                    else
                    {
                        task.OnError(new ItemError(returnValue.error_status, "Ask sumoscout", false).ToList());
                        Log.Warning($"Could not add Artikel ({returnValue.error_status})");
                    }
                }
            }
        }

        public override void SetArtikel(List<ResultTask<Artikel>> artikelList)
        {
            // Same filtering as AddArtikel: parent articles with variants succeed with a null id
            // and are removed from the caller's list before the batch is built.
            foreach (ResultTask<Artikel> item in artikelList.ToArray())
            {
                if (item.Item.VakoArtikel.Count > 0)
                {
                    item.OnSuccess(null);
                    artikelList.Remove(item);
                }
            }

            List<ServiceReference.Item> items = new List<ServiceReference.Item>();
            List<ResultTask<Artikel>> uploadable = new List<ResultTask<Artikel>>();
            BuildItemList(artikelList, items, uploadable);
            if (items.Count > 0)
            {
                ServiceReference.updateItemsRequest request = new ServiceReference.updateItemsRequest()
                {
                    version = "3.0",
                    login = this.login,
                    message = "updateItems",
                    itemList = items.ToArray()
                };
                ServiceReference.updateItemsResponse response = client.updateItems(request);
                // Pairs each returned item with its task by position, as in AddArtikel; a positive
                // itemnum is taken as the id after the update.
                for (int i = 0; i < items.Count; i++)
                {
                    ResultTask<Artikel> task = uploadable[i];
                    ServiceReference.Item returnValue = response.itemList[i];
                    if (returnValue.itemnum > 0)
                    {
                        task.OnSuccess(returnValue.itemnum.ToString());
                    }
                    else
                    {
                        task.OnError(new ItemError(returnValue.error_status, "Ask sumoscout", false).ToList());
                        Log.Warning($"Could not update Artikel ({returnValue.error_status})");
                    }
                }
            }
        }

        /// <summary>
        /// Appends to the two lists passed in rather than returning new ones, keeping items[i] and
        /// uploadable[i] for the same article.
        /// </summary>
        private void BuildItemList(List<ResultTask<Artikel>> artikelList, List<ServiceReference.Item> items, List<ResultTask<Artikel>> uploadable)
        {
            foreach (ResultTask<Artikel> task in artikelList)
            {
                ServiceReference.Item item = CreateItem(task.Item);
                if (item != null)
                {
                    items.Add(item);
                    uploadable.Add(task);
                }
            }
        }

        /// <summary>
        /// Returns null when PortalId isn't an integer, because it is used as the category id and
        /// an item without a category is not built.
        /// </summary>
        private ServiceReference.Item CreateItem(Artikel artikel)
        {
            ServiceReference.Item item = null;
            int categoryId;
            if (int.TryParse(artikel.PortalId, out categoryId))
            {
                // i stays 0 when ShopId is empty or not numeric, and then itemnumSpecified is
                // false, so the item is sent without an item number.
                int i = 0;
                if (artikel.ShopId.HasContent())
                {
                    int.TryParse(artikel.ShopId, out i);
                }
                // Each xxxSpecified flag tells the XML serializer whether to emit the matching
                // optional value field. Stock is rounded down, so 3.7 in stock is sent as quantity
                // 3.
                item = new ServiceReference.Item
                {
                    itemnum = i,
                    itemnumSpecified = i > 0,
                    item_price = (float)artikel.Preis,
                    item_priceSpecified = true,
                    item_ean = artikel.Ean,
                    item_quantity = (int)System.Math.Floor(artikel.Lagerbestand),
                    item_quantitySpecified = true,
                    item_title = artikel.Name,
                    item_description = artikel.Beschreibung,
                    category_1 = new ServiceReference.ItemCategory()
                    {
                        id = categoryId,
                        idSpecified = true
                    },
                    item_tax = (float)artikel.MwSt.Satz,
                    item_taxSpecified = true,
                    item_weight = artikel.ArtikelGewicht
                };
                // Only images that JtlConnector.HasImage accepts are sent; if none pass, images is
                // set to an empty array rather than left null.
                if (artikel.ArtikelBilder.Count > 0)
                {
                    List<ServiceReference.Image> images = new List<ServiceReference.Image>();
                    foreach (ArtikelBild image in artikel.ArtikelBilder)
                    {
                        if (JtlConnector.HasImage(this.wawi, this.Shop, artikel, image))
                        {
                            images.Add(new ServiceReference.Image()
                            {
                                imageURL = image.Url
                            });
                        }
                    }
                    item.images = images.ToArray();
                }
                // Attributes are sent as title and value pairs, in the article's own order.
                if (artikel.ArtikelAttribute.Count > 0)
                {
                    List<Attribute> attributes = new List<Attribute>();
                    foreach (ArtikelAttribut attribut in artikel.ArtikelAttribute)
                    {
                        attributes.Add(new Attribute
                        {
                            name = attribut.Titel,
                            value = attribut.Wert
                        });
                    }
                    item.attributes = attributes.ToArray();
                }
                // A variant article sends each property as a name and value pair and groups itself
                // under its own ShopId through variant_group.
                if (artikel is VakoArtikel vako)
                {
                    List<ServiceReference.Variant> variants = new List<ServiceReference.Variant>();
                    foreach (WertEigenschaft eigenschaft in vako.Eigenschaften)
                    {
                        variants.Add(new ServiceReference.Variant
                        {
                            name = eigenschaft.Name,
                            value = eigenschaft.Wert.Wert
                        });
                    }
                    item.source = "Telmevik";
                    item.variant_group = vako.ShopId;
                    item.variants = variants.ToArray();
                }
            }
            return item;
        }

        public override void DeleteArtikel(Artikel artikel, System.Action<string> onSuccess, System.Action<List<ItemError>> onError)
        {
            try
            {
                // version, message and item are passed by ref and sessionId by out, following the
                // signature of the deleteItem operation.
                string version = "3.0";
                string sessionId;
                string message = "deleteItem";
                ServiceReference.Item item = new ServiceReference.Item()
                {
                    itemnum = int.Parse(artikel.ShopId),
                    itemnumSpecified = true
                };
                client.deleteItem(ref version, out sessionId, ref message, this.login, ref item);
                onSuccess(null);
            }
            catch (System.ArgumentNullException)
            {
                onError(null);
            }
            catch (System.FormatException)
            {
                onError(null);
            }
            catch (System.OverflowException)
            {
                onError(null);
            }
        }

        public override List<Bestellung> Bestellungen
        {
            get
            {
                List<Bestellung> bestellungen = new List<Bestellung>();

                // The window starts at midnight BestellungZeitraum days before today and ends now;
                // with 7 days, the request asks for everything from midnight a week ago up to the
                // current time.
                int days = (int)shopSettings.BestellungZeitraum;
                int page = 1;
                // Fetches 20 transactions per page until a page comes back null or empty. With 45
                // sold transactions, pages 1 to 3 return 20, 20 and 5, page 4 is empty, and the
                // loop stops after four requests.
                while (true)
                {
                    ServiceReference.getTransactionsRequest request = new ServiceReference.getTransactionsRequest()
                    {
                        version = "3.0",
                        message = "getTransactions",
                        login = login,
                        target = "sold",
                        num = 20,
                        page = page,
                        fromDate = string.Format("{0:yyyy-MM-dd HH:mm:ss}", System.DateTime.Today.AddDays(-days)),
                        toDate = string.Format("{0:yyyy-MM-dd HH:mm:ss}", System.DateTime.Now)
                    };

                    ServiceReference.getTransactionsResponse response = client.getTransactions(request);
                    if (response.transactions == null || response.transactions.Length == 0)
                    {
                        break;
                    }
                    foreach (ServiceReference.Transaction transaction in response.transactions)
                    {
                        bestellungen.Add(this.GetBestellung(transaction));
                    }
                    ++page;
                }

                return bestellungen;
            }
        }

        /// <summary>
        /// Assumes buyer, both addresses, totals and items are present on the transaction; each
        /// text field passes through FixEncoding before it is stored.
        /// </summary>
        private Bestellung GetBestellung(ServiceReference.Transaction transaction)
        {
            // The status checks shipped before paid, so a shipped and paid transaction becomes
            // Ausgeliefert, a paid one Bezahlt and anything else Offen. DateTime.Parse reads
            // checkout_time with the current culture and throws if it can't parse it.
            Bestellung bestellung = new Bestellung()
            {
                Kunde = new Kunde
                {
                    Kundennummer = transaction.buyer.id.ToString(),
                    Email = transaction.buyer.mail.FixEncoding(),
                    Anrede = transaction.billing_address.title.FixEncoding(),
                    Firma = transaction.billing_address.company.FixEncoding(),
                    Vorname = transaction.billing_address.first_name.FixEncoding(),
                    Nachname = transaction.billing_address.last_name.FixEncoding(),
                    Adresse = new Adresse
                    {
                        Straße = transaction.billing_address.street.FixEncoding(),
                        Hausnummer = transaction.billing_address.number.FixEncoding(),
                        PLZ = transaction.billing_address.zip.FixEncoding(),
                        Ort = transaction.billing_address.city.FixEncoding(),
                        Land = Land.GetLand(transaction.billing_address.country.FixEncoding())
                    }
                },
                Lieferanschrift = new Anschrift
                {
                    Anrede = transaction.delivery_address.title.FixEncoding(),
                    Firma = transaction.delivery_address.company.FixEncoding(),
                    Vorname = transaction.delivery_address.first_name.FixEncoding(),
                    Nachname = transaction.delivery_address.last_name.FixEncoding(),
                    Adresse = new Adresse
                    {
                        Straße = transaction.delivery_address.street.FixEncoding(),
                        Hausnummer = transaction.delivery_address.number.FixEncoding(),
                        PLZ = transaction.delivery_address.zip.FixEncoding(),
                        Ort = transaction.delivery_address.city.FixEncoding(),
                        Land = Land.GetLand(transaction.delivery_address.country)
                    }
                },
                Shop = this.Shop.Convert(),
                ShopId = transaction.transactions_id.ToString().FixEncoding(),
                BestellStatus = transaction.shipped > 0
                    ? Draderel.Interface.Status.Ausgeliefert
                    : transaction.paid > 0
                      ? Draderel.Interface.Status.Bezahlt
                      : Draderel.Interface.Status.Offen,
                Bestelldatum = System.DateTime.Parse(transaction.checkout_time),
                Gesammtkosten = (decimal)transaction.totals.price,
                Zahlungsart = Zahlungsart.SumoScout
            };
            foreach (ServiceReference.TransactionItem item in transaction.items)
            {
                Artikel artikel = new Artikel()
                {
                    ShopId = item.itemnum.ToString().FixEncoding(),
                    Name = item.title.FixEncoding(),
                    MwSt = Steuer.GetSteuer((decimal)item.taxrate),
                    Menge = item.quantity,
                    Preis = (decimal)item.price
                };
                // Every order line gets a variant wrapper with the same ShopId; it is attached to
                // the article only if the variant lookup below succeeds.
                VakoArtikel vako = new VakoArtikel(artikel, shopSettings.InheritAttributeToParent)
                {
                    ShopId = artikel.ShopId,
                };
                // variant_attributes holds pairs split by ";;", each written as name and value
                // separated by ":". "Farbe:Rot;;Größe:M" yields two properties, while a part such
                // as "a:b:c" or one with an empty side splits into a count other than two and is
                // skipped.
                if (item.variant_attributes.HasContent())
                {
                    foreach (string split in item.variant_attributes.Split(new string[] { ";;" }, System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] eigenschaft_wert = split.Split(new string[] { ":" }, System.StringSplitOptions.RemoveEmptyEntries);
                        if (eigenschaft_wert.Length == 2)
                        {
                            WertEigenschaft we = new WertEigenschaft(eigenschaft_wert[0], eigenschaft_wert[1]);
                            vako.Eigenschaften.Add(we);
                        }
                    }
                }

                // A true result from the variant lookup links the line to a variant; otherwise the
                // plain article is matched through UArtikel.UpdateFromShopId.
                if (UVariant.UpdateFromShopIdAndParent(unicorn, this.Shop, vako))
                {
                    artikel.VakoArtikel.Add(vako);
                }
                else
                {
                    UArtikel.UpdateFromShopId(unicorn, Shop, artikel);
                }
                bestellung.Artikel.Add(artikel);
            }
            return bestellung;
        }

        public override void SetStorno(Storno info, System.Action<string> onSuccess, System.Action<List<ItemError>> onError)
        {
            int transId;
            // The order's ShopId is the transaction id stored by GetBestellung. An empty itemnums
            // array is sent, and onSuccess(null) follows once the call returns.
            if (int.TryParse(info.Bestellung.ShopId, out transId))
            {
                ServiceReference.cancelTransactionRequest request = new ServiceReference.cancelTransactionRequest()
                {
                    login = login,
                    message = "cancelTransaction",
                    version = "3.0",
                    transactionId = transId,
                    itemnums = new ServiceReference.CancelTransactionItemnum[]
                    {
                    }
                };
                this.client.cancelTransaction(request);
                onSuccess(null);
            }
        }

        /// <summary>
        /// Each Assert method returns a new empty field list.
        /// </summary>
        public override List<ArtikelBase.Fields> AssertBase()
        {
            return new List<ArtikelBase.Fields>();
        }

        public override List<Artikel.ArtikelFields> AssertArtikel()
        {
            return new List<Artikel.ArtikelFields>();
        }

        public override List<Kategorie.Fields> AssertKategorien()
        {
            return new List<Kategorie.Fields>();
        }
    }


}
