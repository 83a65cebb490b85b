/*
 * Exercises the marketplace connector layer without database or licence: each connector is built
 * directly from a UShop that carries only its marketplace, so each test reaches just the factory,
 * the callback wrappers, the batch queue or the offer mapping. Two nested connectors let a test
 * script the answer. SingleConnector forwards each add to a delegate the test sets, and
 * ListConnector records the lists the batch queue hands it, two tasks at a time. Every test builds
 * its own connector, so no state carries over between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace;
using Draderel.Marketplace.Dummy;
using Draderel.Marketplace.Hitmeister;
using Draderel.Marketplace.Hitmeister.Exchange;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Draderel.Tests {
    /// <summary>
    /// The marketplace connectors as the tasks reach them: MarketplaceConnectors.Create, the
    /// public wrappers of MarketplaceConnector and the queues of BatchMarketplaceConnector. The
    /// connectors are created directly, without OnCreate (no database, no licence).
    /// </summary>
    public class MarketplaceTests {
        /// <summary>
        /// Only Marketplace is set and every other shop field keeps its default, which is enough
        /// for Create to choose a connector.
        /// </summary>
        private static UShop Shop(Marketplaces marketplace) {
            return new UShop { Marketplace = marketplace };
        }

        /// <summary>
        /// A connector whose article add answers as the test says.
        /// </summary>
        private class SingleConnector : MarketplaceConnector {
            /// <summary>
            /// Each test that adds an article sets this first. A connector left without it, as in
            /// the Supports test, would throw NullReferenceException on an add.
            /// </summary>
            public Action<Artikel, Action<string>, Action<List<ItemError>>> Add;

            /// <summary>
            /// It offers Artikel and Kategorie only, which the Supports test checks against
            /// Bestellungen and Vakos.
            /// </summary>
            public SingleConnector() : base(Shop(Marketplaces.Dummy), "Single", Features.Artikel, Features.Kategorie) {
            }

            public override void AddArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError) {
                Add(artikel, onSuccess, onError);
            }
        }

        /// <summary>
        /// A batch connector with batches of two that records the lists it is sent.
        /// </summary>
        private class ListConnector : BatchMarketplaceConnector {
            /// <summary>
            /// Gets one entry per batch call, in call order, so a test can read the size of every
            /// batch that was actually sent.
            /// </summary>
            public readonly List<List<ResultTask<Artikel>>> Sent = new List<List<ResultTask<Artikel>>>();
            /// <summary>
            /// When set, every batch call throws it before recording anything, so a test can see
            /// how the base class spreads one failure over the tasks of a list.
            /// </summary>
            public Exception Failure;

            public ListConnector() : base(Shop(Marketplaces.Dummy), "List", Features.Artikel) {
            }

            /// <summary>
            /// With two tasks per batch, the third of three adds stays queued until Flush.
            /// </summary>
            protected override int BatchSize => 2;

            public override void AddArtikel(List<ResultTask<Artikel>> artikelList) {
                if (Failure != null) throw Failure;
                Sent.Add(artikelList);
                // Each task is answered with S plus its WawiId, so WawiId 3 gives S3, and the test
                // can check the order and the pairing of the answers.
                artikelList.ForEach(task => task.OnSuccess("S" + task.Item.WawiId));
            }
        }

        #region MarketplaceConnectors.Create

        [Fact]
        public void CreatePicksTheConnectorNamedAfterTheShopsMarketplace() {
            Assert.IsType<HitmeisterConnector>(MarketplaceConnectors.Create(Shop(Marketplaces.Hitmeister)));
            Assert.IsType<DraderelConnector>(MarketplaceConnectors.Create(Shop(Marketplaces.Draderel)));
            Assert.IsType<DummyConnector>(MarketplaceConnectors.Create(Shop(Marketplaces.Dummy)));
        }

        [Fact]
        public void CreateFallsBackToTheDummyForAMarketplaceWithoutConnector() {
            // Products has no connector of its own, so Create returns a DummyConnector that keeps
            // the shop and offers no features.
            var connector = MarketplaceConnectors.Create(Shop(Marketplaces.Products));

            Assert.IsType<DummyConnector>(connector);
            Assert.Equal(Marketplaces.Products, connector.Shop.Marketplace);
            Assert.Empty(connector.SupportedFeatures);
        }

        #endregion

        #region Wrappers

        [Fact]
        public void WrapperPassesTheOverridesAnswerOn() {
            var connector = new SingleConnector { Add = (artikel, onSuccess, onError) => onSuccess("4711") };
            string shopId = null;

            // AdddArtikel is the public wrapper around the overridden AddArtikel, and the id the
            // override gives to onSuccess reaches the caller unchanged.
            connector.AdddArtikel(new Artikel(), id => shopId = id, errors => Assert.Fail(errors.AsString()));

            Assert.Equal("4711", shopId);
        }

        [Fact]
        public void WrapperRoutesAnItemExceptionsErrorsToOnError() {
            // The ItemException carries its own error list, which the wrapper hands to onError.
            var connector = new SingleConnector { Add = (artikel, onSuccess, onError) => throw new ItemException(ItemError.Artikel.Allgemeines.ArticleNotFound.ToList()) };
            List<ItemError> received = null;

            connector.AdddArtikel(new Artikel(), id => Assert.Fail("no success expected"), errors => received = errors);

            Assert.Equal(ItemError.Artikel.Allgemeines.ArticleNotFound.Code, Assert.Single(received).Code);
        }

        [Fact]
        public void WrapperMapsAnExceptionToTheKnownErrorItsMessageNames() {
            // Only the message text ties this exception to the known error. With other text in
            // front of it, the message still maps to that very ItemError instance, not to a copy.
            var connector = new SingleConnector { Add = (artikel, onSuccess, onError) => throw new InvalidOperationException("Server: " + ItemError.Sonstiges.Kommunikation.DailyApiLimitReached.Message) };
            List<ItemError> received = null;

            connector.AdddArtikel(new Artikel(), id => Assert.Fail("no success expected"), errors => received = errors);

            Assert.Same(ItemError.Sonstiges.Kommunikation.DailyApiLimitReached, Assert.Single(received));
        }

        [Fact]
        public void WrapperDoesNotAnswerTwiceWhenTheSuccessCallbackThrows() {
            var connector = new SingleConnector { Add = (artikel, onSuccess, onError) => onSuccess("1") };
            var errorCalls = 0;

            // The caller's own success callback throws after the override has answered, and the
            // wrapper must not turn that into an onError call, so errorCalls stays 0.
            connector.AdddArtikel(new Artikel(), id => throw new InvalidOperationException("caller"), errors => errorCalls++);

            Assert.Equal(0, errorCalls);
        }

        [Fact]
        public void OperationTheConnectorDoesNotOfferAnswersWithAnError() {
            var connector = MarketplaceConnectors.Create(Shop(Marketplaces.Dummy));
            List<ItemError> received = null;

            // The dummy offers no category deletion, so DeleteeKategorie answers through onError
            // with a single error whose message names DeleteKategorie.
            connector.DeleteeKategorie(new Kategorie(), id => Assert.Fail("no success expected"), errors => received = errors);

            Assert.Contains("DeleteKategorie", Assert.Single(received).Message);
        }

        [Fact]
        public void SupportsAnswersFromTheConnectorsFeatures() {
            var connector = new SingleConnector();

            Assert.True(connector.Supports(Features.Kategorie));
            Assert.False(connector.Supports(Features.Bestellungen));
            // SupportsSome is true when at least one feature is offered. Artikel is offered, so
            // the first pair passes, while Bestellungen and Vakos are both absent.
            Assert.True(connector.SupportsSome(Features.Bestellungen, Features.Artikel));
            Assert.False(connector.SupportsSome(Features.Bestellungen, Features.Vakos));
        }

        #endregion

        #region Batch connector

        [Fact]
        public void BatchConnectorSendsFullBatchesAndTheRestOnFlush() {
            var connector = new ListConnector();
            var shopIds = new List<string>();

            // Three adds with a batch size of two: the first two fill a batch that is sent at
            // once, and the third waits.
            for (var i = 1; i <= 3; i++)
                connector.AdddArtikel(new Artikel { WawiId = i }, shopIds.Add, errors => Assert.Fail(errors.AsString()));

            Assert.Equal(new[] { 2 }, connector.Sent.Select(list => list.Count));
            // Flush sends the rest, a partial batch of one.
            connector.Flush();

            Assert.Equal(new[] { 2, 1 }, connector.Sent.Select(list => list.Count));
            // The answers come back in the order of the adds, across both batches.
            Assert.Equal(new[] { "S1", "S2", "S3" }, shopIds);
        }

        [Fact]
        public void BatchConnectorGivesEveryTaskOfAFailedListTheError() {
            // Every batch call throws, so the two adds that fill the first batch fail together.
            var connector = new ListConnector { Failure = new ItemException(ItemError.Sonstiges.Kommunikation.NoProductsInRequest.ToList()) };
            var failed = new List<long>();

            connector.AdddArtikel(new Artikel { WawiId = 1 }, id => Assert.Fail("no success expected"), errors => failed.Add(1));
            connector.AdddArtikel(new Artikel { WawiId = 2 }, id => Assert.Fail("no success expected"), errors => failed.Add(2));

            // Both tasks get the error through their own onError once the second add fills the
            // batch, without Flush.
            Assert.Equal(new long[] { 1, 2 }, failed);
        }

        [Fact]
        public void MapErrorKeepsTheMarketplacesCodeForAnUnknownMessage() {
            // The message names no known error, so the result keeps the marketplace's code 4711
            // and carries the message text.
            var error = new ListConnector().MapError("AddArtikel", "quota exceeded", 4711);

            Assert.Equal(4711, error.Code);
            Assert.Contains("quota exceeded", error.Message);
        }

        #endregion

        #region Hitmeister

        [Fact]
        public void HitmeisterOfferIsBuiltFromTheArticleInCentsWithItsPriceFloor() {
            // The cast holds because Create picks this connector type for the shop's marketplace.
            var connector = (HitmeisterConnector)MarketplaceConnectors.Create(Shop(Marketplaces.Hitmeister));
            var artikel = new Artikel {
                Ean = "012345678905", ArtikelNummer = "A-17", Preis = 20.00m, LagerbestandWawi = 3.7m,
                Condition = Condition.Good, Lieferzeit = 5
            };
            // The price floor as a percentage of the price: 85 percent of 2000 cents gives a
            // minimum_price of 1700.
            artikel.FunktionsAttribute["repricerminimumpricepercent"] = "85";

            // Json.NET turns the unit into a JObject, so the test reads the field names that go
            // into the request.
            var unit = JObject.FromObject(connector.BuildUnit(artikel));

            // The twelve-digit EAN is padded with a leading zero to thirteen digits.
            Assert.Equal("0012345678905", (string)unit["ean"]);
            Assert.Equal("A-17", (string)unit["id_offer"]);
            Assert.Equal("200", (string)unit["condition"]);
            // Prices are in cents, so 20.00 becomes 2000.
            Assert.Equal(2000, (int)unit["listing_price"]);
            Assert.Equal(1700, (int)unit["minimum_price"]);
            // A stock of 3.7 is cut down to 3, not rounded up to 4.
            Assert.Equal(3, (int)unit["amount"]);
            Assert.Equal("c", (string)unit["delivery_time"]);
            // With false as its second argument, BuildUnit returns something other than a
            // HitmeisterCreateArtikel.
            Assert.Null(connector.BuildUnit(artikel, false) as HitmeisterCreateArtikel);
        }

        #endregion
    }
}
