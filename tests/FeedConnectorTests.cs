/*
 * Builds the two feed-based connectors through MarketplaceConnectors.Create and drives them
 * without OnCreate. The Ricardoshops test creates dbfeed and seeds Wawi rows in eazybusiness. It
 * then puts the Unicorn and Wawi DatabaseConnectors into the connector's non-public fields by
 * reflection. After the call it reads back the newest products_*.xml in the temp folder and checks
 * each element the article should produce. The SumoScout test checks that an article with variants
 * is answered once, with a null id, and nothing else.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace;
using Draderel.Marketplace.SumoScout;
using Xunit;
using static Draderel.Tests.StandIn;
using Resources = Draderel.Properties.Resources;

namespace Draderel.Tests {
    /// <summary>
    /// The feed connectors of 007 (Ricardoshops, SumoScout), created as MarketplaceConnectors.Create
    /// picks them and run without OnCreate: the databases OnCreate would connect are the MariaDB
    /// stand-in's (stubs/mariadb.sh), a Unicorn database of their own and the Wawi eazybusiness.
    /// </summary>
    public class FeedConnectorTests {
        /// <summary>
        /// Looks the field up on MarketplaceConnector, the base class, so it works for any
        /// connector subclass; an unknown name makes GetField return null and the SetValue call
        /// throw.
        /// </summary>
        private static void SetField(object connector, string name, object value) {
            typeof(MarketplaceConnector).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(connector, value);
        }

        [Fact]
        public void RicardoshopsFeedIsBuiltFromTheArticleWithItsImagesAndAttributes() {
            // dbfeed must exist before the outer DoWith below, which logs in to it for the
            // connector's unicorn field.
            NewDatabase("dbfeed", Script("sqlserver.sql"), Resources.draderel);
            var connector = MarketplaceConnectors.Create(new UShop { Marketplace = Marketplaces.Ricardoshops });
            Assert.Equal("RicardoshopsConnector", connector.GetType().Name);
            // Bilder 91711 and 91712 get tArtikelbildPlattform rows below and 91713 gets none; the
            // feed is expected to hold 1.jpg as main image, only 2.jpg under images, and no 3.jpg.
            var artikel = new Artikel {
                WawiId = 91701, Name = "Lampe", Beschreibung = "Hell", Mpn = "L-1", MwSt = Steuer.MwSt8, Preis = 20m, PreisUvp = 25m,
                Preise = new Dictionary<Waehrung, decimal> { { Waehrung.Euro, 20m } }, LagerbestandWawi = 3m, Lieferzeit = 4,
                Suchbegriffe = "lampe, licht"
            };
            artikel.Bezeichnungen[Sprache.Franzoesisch] = "Lampe FR";
            artikel.ArtikelBilder.Add(new ArtikelBild { WawiId = 91711, Url = "http://img/1.jpg", DefaultImage = true });
            artikel.ArtikelBilder.Add(new ArtikelBild { WawiId = 91712, Url = "http://img/2.jpg" });
            artikel.ArtikelBilder.Add(new ArtikelBild { WawiId = 91713, Url = "http://img/3.jpg" });
            artikel.ArtikelAttribute.Add(new ArtikelAttribut { WawiId = 5, Titel = "Farbe", Wert = "Rot" });
            // Taken a second back so that a feed written within the same second still passes the
            // LastWriteTime filter despite coarse file timestamps.
            var started = DateTime.Now.AddSeconds(-1);

            // The outer DoWith opens dbfeed as unicorn and the inner one eazybusiness as wawi;
            // both connections live only inside the lambdas, so the connector is used before they
            // return.
            DatabaseConnector.DoWith(unicorn => DatabaseConnector.DoWith(wawi => {
                // Emptied first so that tversion holds exactly one row, version 1.0.12.0.
                wawi.Execute("DELETE FROM \"tversion\"");
                wawi.Execute("INSERT INTO \"tversion\" (\"cVersion\") VALUES ('1.0.12.0')");
                // Removes rows left by an earlier run so the insert of keys 91711 and 91712 does
                // not collide with them.
                wawi.Execute("DELETE FROM \"tArtikelbildPlattform\" WHERE \"kArtikel\" = 91701");
                wawi.Execute("INSERT INTO \"tArtikelbildPlattform\" (\"kArtikelbildPlattform\", \"kArtikel\", \"kBild\", \"nNr\", \"kPlattform\", \"kShop\") VALUES (91711, 91701, 1, 1, 1, 0), (91712, 91701, 2, 2, 1, 0)");
                SetField(connector, "unicorn", unicorn);
                SetField(connector, "wawi", wawi);
                // Both callbacks fail the test, so the call must return without reporting an id or
                // errors; the finally removes the image rows even when it throws.
                try {
                    connector.AdddArtikel(artikel, id => Assert.Fail("no answer expected"), errors => Assert.Fail(errors.AsString()));
                } finally {
                    wawi.Execute("DELETE FROM \"tArtikelbildPlattform\" WHERE \"kArtikel\" = 91701");
                }
            }, LoginTo("eazybusiness")), LoginTo("dbfeed"));

            // The upload itself fails (the stand-in has no SFTP login); the feed file it was to send stays.
            var file = new DirectoryInfo(Path.GetTempPath()).GetFiles("products_*.xml").Where(f => f.LastWriteTime >= started)
                .OrderByDescending(f => f.LastWriteTime).First();
            // The file is deleted right after loading so feeds do not pile up in the temp folder
            // across runs.
            var feed = XDocument.Load(file.FullName).Root;
            file.Delete();
            Assert.Equal("true", (string)feed.Attribute("fullImport"));
            var product = Assert.Single(feed.Elements("product"));
            Assert.Equal("91701", (string)product.Element("refNumber"));
            Assert.Equal("active", (string)product.Element("status"));
            // One translation per language, in order: German from Name, French from Bezeichnungen.
            Assert.Equal(new[] { "de:Lampe", "fr:Lampe FR" }, product.Element("name").Elements().Select(t => (string)t.Attribute("locale") + ":" + t.Value));
            // StartsWith, because the description goes on past the article's own text after the
            // break.
            Assert.StartsWith("Hell<br>Weitere Informationen", product.Element("description").Element("translation").Value);
            Assert.Equal("1666", (string)product.Element("categories").Element("category"));
            // Prices are written with two decimals: Preis 20m gives 20.00 and PreisUvp 25m the
            // originalPrice 25.00.
            Assert.Equal("20.00", (string)product.Element("price").Element("value"));
            Assert.Equal("25.00", (string)product.Element("price").Element("originalPrice"));
            // The article's MwSt8 is expected as the tax value CH_full_8.
            Assert.Equal("CH_full_8", (string)product.Element("taxes").Element("tax"));
            Assert.Equal("3", (string)product.Element("stock"));
            // Keyed by the key attribute; ToDictionary throws on a repeated key, so each key must
            // occur once in the feed.
            var attributes = product.Element("attributes").Elements("attribute").ToDictionary(a => (string)a.Attribute("key"));
            Assert.Equal("http://img/1.jpg", attributes["mainImage"].Element("entry").Value);
            Assert.Equal(new[] { "http://img/2.jpg" }, attributes["images"].Elements("entry").Select(e => e.Value));
            // Suchbegriffe "lampe, licht" is split at the comma and trimmed into two entries.
            Assert.Equal(new[] { "lampe", "licht" }, attributes["keywords"].Elements("entry").Select(e => e.Value));
            Assert.Equal("range2", attributes["shippingInfo"].Element("entry").Value);
            Assert.Equal("L-1", attributes["productNumber"].Element("entry").Value);
            // The single ArtikelAttribut becomes the single simpleFeature, with its WawiId 5 as
            // id.
            var feature = Assert.Single(product.Element("simpleFeatures").Elements("simpleFeature"));
            Assert.Equal("5", (string)feature.Attribute("id"));
            Assert.Equal("Farbe", feature.Element("name").Value);
            Assert.Equal("Rot", feature.Element("value").Value);
        }

        [Fact]
        public void SumoScoutAnswersAnArticleWithVariantsAsDoneWithoutSendingIt() {
            // The cast fails unless Create picks SumoScoutConnector for this marketplace.
            var connector = (SumoScoutConnector)MarketplaceConnectors.Create(new UShop { Marketplace = Marketplaces.SumoScout });
            var parent = new Artikel { WawiId = 1, Name = "Shirt" };
            parent.VakoArtikel.Add(new VakoArtikel(parent) { WawiId = 2 });
            var answers = new List<string>();

            connector.AdddArtikel(parent, answers.Add, errors => Assert.Fail(errors.AsString()));
            // Flush runs before the check so that anything the connector holds back is sent or
            // answered first.
            connector.Flush();

            // Exactly one answer, and it is a null id; the errors callback never fires.
            Assert.Equal(new string[] { null }, answers);
        }
    }
}
