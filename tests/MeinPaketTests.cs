/*
 * Drives the MeinPaket connector's add and set methods and checks the XML uploads it sends. A
 * subclass fills the fields the connector would otherwise load itself. Upload rebuilds a Unicorn
 * and a Wawi database for each call and inserts a new shop. It runs the action behind a proxy that
 * answers quota queries with Quota and every other request with the test's reply. It returns only
 * the upload bodies, parsed, and the tests assert on these and on the success and error callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace;
using Draderel.Marketplace.MeinPaket;
using Xunit;
using static Draderel.Tests.StandIn;
using Resources = Draderel.Properties.Resources;

namespace Draderel.Tests {
    /// <summary>
    /// The MeinPaket connector as the tasks call it, up to its XML requests: a local HttpListener
    /// stands in as HTTP proxy for the marketplace, keeps what is sent and answers it. The
    /// connector works on a Unicorn (dbmeinpaket) and a Wawi (dbmeinpaketwawi) of its own.
    /// </summary>
    public class MeinPaketTests {
        /// <summary>
        /// Namespaces used to find elements in the uploads: product elements in the first,
        /// productId and login in the second.
        /// </summary>
        private static readonly XNamespace Products = "http://www.meinpaket.de/xsd/dietmar/1.0/products";
        private static readonly XNamespace Common = "http://www.meinpaket.de/xsd/dietmar/1.0/common";

        /// <summary>
        /// Returned for any request body containing "&lt;dataRequest", with 5000 available for
        /// productUpload.
        /// </summary>
        private const string Quota = "<dataResponse xmlns=\"http://www.meinpaket.de/xsd/dietmar/1.0/data\"><quotaData>"
            + "<restrictedService name=\"productUpload\" availableSingleRequest=\"5000\"/></quotaData></dataResponse>";

        /// <summary>
        /// The connector with what OnCreate would load: the databases, empty settings and the login.
        /// </summary>
        private class MeinPaket : MeinPaketConnector {
            /// <summary>
            /// Sets the protected fields directly instead of loading them. The private access field
            /// is set by reflection, and its user "haendler" is expected later as the upload's
            /// login.
            /// </summary>
            public MeinPaket(UShop shop, DatabaseConnector unicorn, DatabaseConnector wawi) : base(shop) {
                this.unicorn = unicorn;
                this.wawi = wawi;
                appSettings = new ApplicationSettings();
                shopSettings = new ShopSettings();
                marketplaceSettings = new MarketplaceSettings();
                typeof(MeinPaketConnector).GetField("access", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(this, new MeinPaketAccess { User = "haendler", Password = "geheim" });
            }
        }

        /// <summary>
        /// Runs the action on the connector of a new shop, with a local HttpListener as proxy that
        /// answers a quota query with ample quota and every other request with reply; returns the
        /// uploads sent.
        /// </summary>
        private static List<XDocument> Upload(string reply, Action<DatabaseConnector> seedWawi, Action<MeinPaketConnector> action) {
            // Unicorn schema and procedures from the resources; the Wawi gets its schema and one
            // tversion row.
            NewDatabase("dbmeinpaket", Script("sqlserver.sql"), Resources.draderel, Resources.unicornProcedure);
            NewDatabase("dbmeinpaketwawi", Script("jtlwawi.sql"), "INSERT INTO \"tversion\" (\"cVersion\") VALUES ('1.0.12.0')");
            var shop = new UShop { Name = "Paketshop", Marketplace = Marketplaces.MeinPaket };
            // The proxy picks the answer by body: a quota query gets Quota, anything else gets
            // reply.
            var sent = WithProxy(body => body.Contains("<dataRequest") ? Quota : reply, () =>
                DatabaseConnector.DoWith(unicorn => DatabaseConnector.DoWith(wawi => {
                    unicorn.Insert(shop);
                    seedWawi(wawi);
                    action(new MeinPaket(shop, unicorn, wawi));
                }, LoginTo("dbmeinpaketwawi")), LoginTo("dbmeinpaket"))).ConvertAll(request => request.Body);
            // Quota queries are dropped; only bodies containing "<uploadRequest" are parsed.
            return sent.Where(body => body.Contains("<uploadRequest")).Select(XDocument.Parse).ToList();
        }

        /// <summary>
        /// Example: (parent, 11, "Rot", "M") gives S-11 "Shirt Rot" with stock 2, price 20 and
        /// properties Farbe=Rot and Grösse=M, added to parent.VakoArtikel.
        /// </summary>
        private static VakoArtikel Variant(Artikel parent, long wawiId, string farbe, string groesse) {
            var vako = new VakoArtikel(parent) { WawiId = wawiId, ArtikelNummer = "S-" + wawiId, Name = "Shirt " + farbe, Condition = Condition.New, Preis = 20m, LagerbestandWawi = 2 };
            vako.Eigenschaften.Add(new WertEigenschaft { Name = "Farbe", Wert = new Eigenschaftswert { Wert = farbe } });
            // The property name is spelt with "ss", while the upload is expected to carry "Größe".
            vako.Eigenschaften.Add(new WertEigenschaft { Name = "Grösse", Wert = new Eigenschaftswert { Wert = groesse } });
            parent.VakoArtikel.Add(vako);
            return vako;
        }

        [Fact]
        public void VariantsGoUpInTheParentsVariantGroupWithItsImagesAndTheirPropertiesMatchedToTheAllowedOnes() {
            var parent = new Artikel { WawiId = 10, ArtikelNummer = "S-10", Name = "Shirt", Beschreibung = "Ein Shirt", Condition = Condition.New, Preis = 20m, LagerbestandWawi = 4 };
            parent.ArtikelBilder.Add(new ArtikelBild { WawiId = 3, Url = "http://img.example/3.jpg" });
            parent.ArtikelAttribute.Add(new ArtikelAttribut { Titel = "Material", Wert = "Baumwolle" });
            var rot = Variant(parent, 11, "Rot", "M");
            rot.ArtikelBilder.Add(new ArtikelBild { WawiId = 4, Url = "http://img.example/4.jpg" });
            var blau = Variant(parent, 12, "Blau", "L");
            var gruen = Variant(parent, 13, "Grün", "S");
            // Stock 0: this variant is expected to fail with the stock error instead of being
            // sent.
            gruen.LagerbestandWawi = 0;
            var answered = new List<string>();
            // Confirms both sent variants by productId in the form "article number (WawiId)".
            string reply = "<uploadResponse xmlns=\"http://www.meinpaket.de/xsd/dietmar/1.0/products\" xmlns:c=\"http://www.meinpaket.de/xsd/dietmar/1.0/common\">"
                + "<confirmation><productOffer><c:productId>S-11 (11)</c:productId></productOffer></confirmation>"
                + "<confirmation><productOffer><c:productId>S-12 (12)</c:productId></productOffer></confirmation></uploadResponse>";

            // Seeds platform image rows 3 for article 10 and 4 for article 11, matching the
            // WawiIds of the article images.
            var uploads = Upload(reply, wawi => wawi.Execute("INSERT INTO \"tArtikelbildPlattform\" (\"kArtikelbildPlattform\", \"kArtikel\", \"kBild\", \"nNr\", \"kPlattform\", \"kShop\") VALUES (3, 10, 1, 1, 1, 0), (4, 11, 2, 1, 1, 0)"),
                connector => {
                    connector.AdddVako(parent, rot, id => answered.Add("rot"), errors => Assert.Fail(errors.AsString()));
                    connector.AdddVako(parent, blau, id => answered.Add("blau"), errors => Assert.Fail(errors.AsString()));
                    // Without stock a variant is not sent; its task gets the stock error.
                    connector.AdddVako(parent, gruen, id => Assert.Fail("no success expected"), errors => answered.Add(errors.AsString()));
                });

            // Order of the callbacks: the two successes, then the error list of the variant
            // without stock.
            Assert.Equal(new[] { "rot", "blau", ItemError.Artikel.Allgemeines.AvailbilityMustBeGreater0.ToList().AsString() }, answered);
            // Single per upload: each variant went up in an upload of its own, two in all.
            var descriptions = uploads.Select(upload => upload.Descendants(Products + "productDescription").Single()).ToList();
            Assert.Equal(new[] { "S-11 (11)", "S-12 (12)" }, descriptions.Select(d => (string)d.Element(Common + "productId")));
            Assert.Equal("haendler", (string)uploads[0].Descendants(Common + "login").Single());
            var first = descriptions[0];
            // The group code derives from the parent's WawiId 10.
            Assert.Equal("variantgroup-10", (string)first.Element(Products + "variantGroupInfo").Attribute("code"));
            Assert.Equal("true", (string)first.Element(Products + "variantGroupInfo").Attribute("useAsFixedProduct"));
            Assert.Equal(new[] { "http://img.example/3.jpg", "http://img.example/4.jpg" }, first.Elements(Products + "image").Select(image => (string)image.Element(Products + "url")));
            // Each entry is name=value=variant flag: the parent's Material is not a variant
            // attribute; colour and size are.
            Assert.Equal(new[] { "Material=Baumwolle=false", "Farbe=Rot=true", "Größe=M=true" },
                first.Elements(Products + "attribute").Select(a => (string)a.Element(Products + "name") + "=" + (string)a.Element(Products + "value") + "=" + (string)a.Attribute("variant")));
            // The blue variant has no image of its own, only the parent's image 3.
            Assert.Equal(new[] { "http://img.example/3.jpg" }, descriptions[1].Elements(Products + "image").Select(image => (string)image.Element(Products + "url")));
        }

        [Fact]
        public void AnErrorTheMarketplaceAnswersReachesTheArticlesTaskAsItsItemError() {
            var artikel = new Artikel { WawiId = 20, ArtikelNummer = "L-20", Name = "Lampe", Ean = "4006381333932", Condition = Condition.New, Preis = 10m, LagerbestandWawi = 1 };
            List<ItemError> received = null;
            // The error names INVALID_EAN for productId L-20 (20), the id of the article sent.
            string reply = "<uploadResponse xmlns=\"http://www.meinpaket.de/xsd/dietmar/1.0/products\" xmlns:c=\"http://www.meinpaket.de/xsd/dietmar/1.0/common\">"
                + "<error><errorId>1029</errorId><errorCode>INVALID_EAN</errorCode><errorMessage>EAN ungültig</errorMessage>"
                + "<productDescription><c:productId>L-20 (20)</c:productId></productDescription></error></uploadResponse>";

            var uploads = Upload(reply, wawi => { }, connector => {
                // Flush runs after SettArtikel while the proxy is still up, and only then are the
                // uploads collected.
                connector.SettArtikel(artikel, id => Assert.Fail("no success expected"), errors => received = errors);
                connector.Flush();
            });

            Assert.Equal("Lampe", (string)Assert.Single(uploads).Descendants(Products + "productDescription").Single().Element(Products + "name"));
            // The answer arrives as the very instance ItemError.Artikel.Allgemeines.EanNotValid,
            // checked by reference.
            Assert.Same(ItemError.Artikel.Allgemeines.EanNotValid, Assert.Single(received));
        }
    }
}
