/*
 * Runs the Hood connector against a local proxy from StandIn.WithProxy and inspects the XML
 * request it sent. The nested Hood class fills the fields OnCreate would load, with account name
 * haendler, and optionally a DatabaseConnector. Serve runs a connector call and parses the first
 * request body. The insert test also creates the settings tables in dbhood so the article's
 * shipping costs come from them. Fixed replies show how an auction id or the reply's errors reach
 * the task callbacks.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace.Hood;
using Xunit;

namespace Draderel.Tests {
    /// <summary>
    /// The Hood connector up to its XML request, which a local HttpListener (the proxy) receives
    /// and answers; the article's shipping costs come from the settings in the database dbhood.
    /// </summary>
    public class HoodTests {
        /// <summary>
        /// The insert test's DoWith uses this login for dbhood.
        /// </summary>
        private static readonly ILogin Login = StandIn.LoginTo("dbhood");

        private static readonly UShop HoodShop = new UShop { Id = 1, Marketplace = Marketplaces.Hood };

        /// <summary>
        /// The connector with the settings OnCreate would load and, when given, the Unicorn.
        /// </summary>
        private class Hood : HoodConnector {
            /// <summary>
            /// db defaults to null; the delete test passes none and still gets a request built.
            /// </summary>
            public Hood(DatabaseConnector db = null) : base(HoodShop) {
                unicorn = db;
                shopSettings = new ShopSettings();
                shopSettings.Access.To<HoodAccess>().User = "haendler";
                marketplaceSettings = new MarketplaceSettings();
            }
        }

        /// <summary>
        /// Runs the action with a local proxy that answers with the reply; returns the first
        /// request's body.
        /// </summary>
        private static XmlDocument Serve(string reply, Action action) {
            var request = new XmlDocument();
            // Indexing [0] throws if the action sent no request, so a connector that never reaches
            // the proxy fails here.
            request.LoadXml(StandIn.WithProxy(_ => reply, action)[0].Body);
            return request;
        }

        [Fact]
        public void AuctionInsertSendsTheArticleAndTakesItsAuctionIdFromTheReply() {
            var artikel = new Artikel {
                WawiId = 4711, Name = "Lampe", ArtikelNummer = "L-1", PortalFallbackId = "1234", Preis = 20m, PreisReduziert = 15m,
                LagerbestandWawi = 3.7m, Ean = "012345678905", MwSt = Steuer.MwSt19
            };
            // Created before DoWith so dbhood exists when Login is used.
            StandIn.NewDatabase("dbhood");
            string shopId = null;
            XmlDocument request = null;
            DatabaseConnector.DoWith(db => {
                // Both settings tables share these columns; tEinstellungenArtikel adds kWawiArtId
                // to tie a row to one article.
                const string columns = "\"kId\" BIGINT AUTO_INCREMENT PRIMARY KEY, \"cGroup\" VARCHAR(255), \"cKey\" VARCHAR(255), \"cValue\" LONGTEXT, \"cUser\" VARCHAR(255), \"dChanged\" DATETIME, \"kShopId\" BIGINT";
                db.Execute("CREATE TABLE \"tEinstellungenShop\" (" + columns + ")");
                db.Execute("CREATE TABLE \"tEinstellungenArtikel\" (" + columns + ", \"kWawiArtId\" BIGINT)");
                // The row is for shop 1 and article 4711, matching HoodShop.Id and the article's
                // WawiId; standard_nat 4.9 in the JSON is expected back as 4.90 in the request.
                db.Execute("INSERT INTO \"tEinstellungenArtikel\" (\"cGroup\", \"cKey\", \"cValue\", \"kShopId\", \"kWawiArtId\") VALUES ('Artikel', 'VersandkostenGroup', '{\"standard_nat\":4.9}', 1, 4711)");

                // The reply's auctionID 99 is what OnSuccess passes as shopId; its referenceID
                // 4711 matches the article's WawiId.
                request = Serve("<response><auction><status>success</status><referenceID>4711</referenceID><auctionID>99</auctionID></auction></response>",
                    () => new Hood(db).AddArtikel(new List<ResultTask<Artikel>> { new ResultTask<Artikel>(artikel, id => shopId = id, errors => Assert.Fail(errors.AsString())) }));
            }, Login);

            Assert.Equal("auctionInsert", request.SelectSingleNode("/api/function").InnerText);
            Assert.Equal("haendler", request.SelectSingleNode("/api/accountName").InnerText);
            var auction = request.SelectSingleNode("/api/auctions/auction");
            Assert.Equal("1234", auction.SelectSingleNode("categoryID").InnerText);
            Assert.Equal("Lampe", auction.SelectSingleNode("auctionName").InnerText);
            // PreisReduziert 15m, not Preis 20m, is sent as the buy-now price.
            Assert.Equal("15.00", auction.SelectSingleNode("priceBuyNow").InnerText);
            // LagerbestandWawi 3.7m is sent as 3, cut down rather than rounded to 4.
            Assert.Equal("3", auction.SelectSingleNode("quantity").InnerText);
            // The 12-digit Ean is sent with a leading zero as 13 digits.
            Assert.Equal("0012345678905", auction.SelectSingleNode("ean").InnerText);
            Assert.Equal("4.90", auction.SelectSingleNode("shipmethods/shipmethod[@name='standard_nat']/value").InnerText);
            Assert.Equal("4711", auction.SelectSingleNode("referenceID").InnerText);
            Assert.Equal("99", shopId);
        }

        [Fact]
        public void ErrorsOfTheReplyReachEveryDeletedArticleOneByOne() {
            List<ItemError> received = null;

            // Two globalError elements and no auction element; both messages reach the one task's
            // error callback, in reply order.
            var request = Serve("<response><globalError>Auktion gesperrt</globalError><globalError>Zugang abgelaufen</globalError></response>",
                () => new Hood().DeleteArtikel(new List<ResultTask<Artikel>> { new ResultTask<Artikel>(new Artikel { ShopId = "99" }, id => Assert.Fail("no success expected"), errors => received = errors) }));

            // The article's ShopId "99" names the auction to delete.
            Assert.Equal("99", request.SelectSingleNode("/api/auctions/auction/auctionID").InnerText);
            Assert.Equal(new[] { "Auktion gesperrt", "Zugang abgelaufen" }, received.ConvertAll(error => error.Message));
        }
    }
}
