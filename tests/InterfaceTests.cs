/*
 * Checks the domain model in Draderel.Interface with no database or network. NewArtikel builds a
 * new, identical article with one image and one variant on each call, so every hash comparison
 * starts from equal input. The tests cover the fields the Unicorn hash covers, and lookups of tax
 * rates, countries and ItemErrors. They also cover how ResultTask hands outcomes to its callbacks,
 * category trees and their hash, field assertions, variant identity and the equality of
 * WawiObjects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;
using Xunit;

namespace Draderel.Tests {
    public class InterfaceTests {
        /// <summary>
        /// Each call returns a new object, so a change made for one case never leaks into the next.
        /// </summary>
        private static Artikel NewArtikel() {
            var artikel = new Artikel {
                WawiId = 7, ShopId = "S7", ArtikelNummer = "A-7", Name = "Hose", Preis = 20m, LagerbestandWawi = 5,
                MwSt = Steuer.MwSt19, Hersteller = new Hersteller { Name = "Acme" }
            };
            artikel.ArtikelBilder.Add(new ArtikelBild { WawiId = 1, Url = "http://img/1.jpg" });
            artikel.VakoArtikel.Add(new VakoArtikel(artikel, new List<WertEigenschaft> { new WertEigenschaft("Farbe", "Rot") }, false) { WawiId = 8, Preis = 21m });
            return artikel;
        }

        [Fact]
        public void HashChangesWithSyncedFieldsOnly() {
            // The extension method and HashUtils.CalculateUnicornHash must agree, and two
            // separately built equal articles must hash alike.
            var hash = NewArtikel().CalculateUnicornHash();
            Assert.Equal(hash, HashUtils.CalculateUnicornHash(NewArtikel()));

            // Each change touches one synced field, some nested in the image list, the variant
            // list or MultiAktiv; each is applied to its own fresh article so only that field
            // differs.
            var changes = new List<Action<Artikel>> {
                a => a.Name = "Jacke", a => a.Preis = 19.99m, a => a.LagerbestandWawi = 4, a => a.MwSt = Steuer.MwSt7,
                a => a.ArtikelBilder[0].ShopId = "B1", a => a.VakoArtikel[0].Preis = 22m, a => a.MultiAktiv.ValueFinal = true
            };
            foreach (var change in changes) {
                var artikel = NewArtikel();
                change(artikel);
                Assert.NotEqual(hash, artikel.CalculateUnicornHash());
            }

            // Status, Message, Action, LastCheck and Anmerkung must leave the hash unchanged, even
            // when set to the current time.
            var untouched = NewArtikel();
            untouched.Status = StatusValue.Uploaded;
            untouched.Message = "ok";
            untouched.Action = ActionValue.Update;
            untouched.LastCheck = DateTime.Now;
            untouched.Anmerkung = "letztes Update: " + DateTime.Now;
            Assert.Equal(hash, untouched.CalculateUnicornHash());
        }

        [Fact]
        public void FindsTaxRatesAndCountries() {
            // Known rates return the shared instances, as Assert.Same checks; 5m still returns a
            // Steuer whose Satz is 5.
            Assert.Same(Steuer.MwSt19, Steuer.GetSteuer(19m));
            Assert.Same(Steuer.NoMwSt, Steuer.GetSteuer(0m));
            Assert.Equal(5m, Steuer.GetSteuer(5m).Satz);
            // Undefined and NoMwSt are distinct, so an unknown rate is not taken for a zero rate.
            Assert.NotEqual(Steuer.Undefined, Steuer.NoMwSt);

            // GetLand accepts German and English names, padded and lower case included, and two-
            // or three-letter codes; GetLandFromIso accepts codes only, so a name gives null
            // there.
            Assert.Same(Land.DE, Land.GetLand("Deutschland"));
            Assert.Same(Land.DE, Land.GetLand(" germany "));
            Assert.Same(Land.DE, Land.GetLand("DE"));
            Assert.Same(Land.AU, Land.GetLand("AUT"));
            Assert.Same(Land.CH, Land.GetLandFromIso("ch"));
            Assert.Null(Land.GetLandFromIso("Schweiz"));
            Assert.Null(Land.GetLand("Atlantis"));
            Assert.True(Land.GetLand("Frankreich").Eu);
            Assert.False(Land.CH.Eu);
            Assert.Equal("0049", Land.DE.Vorwahl);
        }

        [Fact]
        public void ItemErrorsAreFoundByCodeAndMessage() {
            var known = new[] {
                ItemError.Logistican.TrackingAlreadySet, ItemError.Logistican.AlreadyInLogistics, ItemError.Bestellungen.OrderAlreadyCancelled,
                ItemError.Bestellungen.OrderStateAlreadySet, ItemError.Bestellungen.SentNotPossibleBecauseOrderCancelled,
                ItemError.Kategorien.CategoryNotFound, ItemError.Artikel.Allgemeines.ArticleNotFound, ItemError.Sonstiges.ErrorOnAsserting,
                ItemError.Sonstiges.Kommunikation.ParameterHasInvalidValue, ItemError.Artikel.Bilder.PictureNotFound
            };
            foreach (var error in known) {
                // Codes are positive and GetFromId returns the very same instance, which needs
                // unique codes, as the Distinct count below checks; 0 gives null.
                Assert.True(error.Code > 0);
                Assert.Same(error, ItemError.GetFromId((int)error.Code));
            }
            Assert.Equal(known.Length, known.Select(error => error.Code).Distinct().Count());
            Assert.Null(ItemError.GetFromId(0));

            // The text "402: artikel nicht gefunden" is recognised as ArticleNotFound; text that
            // is not recognised gives null.
            Assert.Same(ItemError.Artikel.Allgemeines.ArticleNotFound, ItemError.TryGetUnknownError("402: artikel nicht gefunden"));
            Assert.Null(ItemError.TryGetUnknownError("something else"));

            // An ItemError built from a message gets code -1, and AsString on its list prints code
            // and message as "-1: Bad price".
            var unknown = new ItemError("Bad price", false);
            Assert.Equal(-1, unknown.Code);
            Assert.Equal("-1: Bad price", unknown.ToList().AsString());
            Assert.Equal(ErrorValue.Delete, ItemError.Artikel.Allgemeines.ArticleNotFound.Type);
        }

        [Fact]
        public void ResultTaskPassesOutcomeToCallbacks() {
            string shopId = null;
            List<ItemError> errors = null;
            var task = new ResultTask<Artikel>(NewArtikel(), id => shopId = id, list => errors = list);
            // Connectors hand a task on by copying its item and callbacks.
            var forwarded = new ResultTask<Artikel>(task.Item, task.OnSuccess, task.OnError);
            // Calling the copied callbacks writes into this method's locals, so the copy shares
            // the original's delegates.
            forwarded.OnSuccess("X-1");
            forwarded.OnError(ItemError.Artikel.Allgemeines.ShopIdIsInvalid.ToList());
            Assert.Equal("X-1", shopId);
            Assert.Equal(ItemError.Artikel.Allgemeines.ShopIdIsInvalid.Code, errors.Single().Code);

            VersandInfo received = null;
            // The three-type form sets item, success and error types separately; here OnSuccess
            // takes a VersandInfo instead of a string.
            var info = new ResultTask<BestellVersandInfo, VersandInfo, List<ItemError>>(new BestellVersandInfo(new Bestellung { WawiId = 3 }), v => received = v, e => { });
            info.OnSuccess(new VersandInfo { TrackingNummer = "T1" });
            Assert.Equal("T1", received.TrackingNummer);
        }

        [Fact]
        public void KategorieTreeHashAndAssert() {
            // Tree 1 with children 2 (which holds 3) and 4; Visit goes depth first, parent before
            // children, giving 1, 2, 3, 4.
            var root = new Node<Kategorie>(new Kategorie { WawiId = 1 });
            var child = new Node<Kategorie>(new Kategorie { WawiId = 2 });
            child.Children.Add(new Node<Kategorie>(new Kategorie { WawiId = 3 }));
            root.Children.Add(child);
            root.Children.Add(new Node<Kategorie>(new Kategorie { WawiId = 4 }));
            var visited = new List<long>();
            root.Visit(k => visited.Add(k.WawiId));
            Assert.Equal(new long[] { 1, 2, 3, 4 }, visited);

            // With only the parent's Wawi name set, asserting Name yields one error; once the
            // category has its own Wawi name it yields none.
            var kategorie = new Kategorie { WawiId = 2, OberKategorie = new Kategorie { WawiId = 1 } };
            kategorie.OberKategorie.MultiName.ValueWawi = "Kleidung";
            Assert.Single(kategorie.Assert(new List<Kategorie.Fields> { Kategorie.Fields.Name }));
            kategorie.MultiName.ValueWawi = "Hosen";
            Assert.Empty(kategorie.Assert(new List<Kategorie.Fields> { Kategorie.Fields.Name }));
            // Struktur joins the names from the parent down with " > ".
            Assert.Equal("Kleidung > Hosen", kategorie.Struktur());

            // Status is left out of the hash; a user name value enters it, even with a Wawi name
            // already set.
            var hash = kategorie.Hash;
            kategorie.Status = StatusValue.Done;
            Assert.Equal(hash, kategorie.Hash);
            kategorie.MultiName.ValueUser = "Jeans";
            Assert.NotEqual(hash, kategorie.Hash);
        }

        [Fact]
        public void ArtikelAssertNamesMissingFields() {
            // Bezeichnung passes with Name set; Preis 0 gives ArticleHasNoPrice and the unset Ean
            // ArticleHasNoEan, in the order of the field list.
            var artikel = new Artikel { Name = "Hose", Preis = 0m };
            var errors = artikel.Assert(new List<ArtikelBase.Fields> { ArtikelBase.Fields.Bezeichnung, ArtikelBase.Fields.Preis, ArtikelBase.Fields.Ean });
            Assert.Equal(new[] { ItemError.Artikel.Allgemeines.ArticleHasNoPrice, ItemError.Artikel.Allgemeines.ArticleHasNoEan }, errors);
        }

        [Fact]
        public void VariantsAreIdentifiedByTheirValues() {
            // b gets a copy of the list, so equal VakoHash comes from equal values and not from a
            // shared list.
            var parent = new Artikel { WawiId = 10 };
            var rot = new List<WertEigenschaft> { new WertEigenschaft(new EigenschaftBase { WawiId = 1, Name = "Farbe" }, new Eigenschaftswert { WawiId = 11, Wert = "Rot" }) };
            var a = new VakoArtikel(parent, rot, false) { WawiId = 20 };
            var b = new VakoArtikel(parent, rot.ToList(), false) { WawiId = 21 };
            Assert.Equal(a.VakoHash, b.VakoHash);
            Assert.NotEqual(a.VakoHash, new VakoArtikel(parent, new List<WertEigenschaft> { new WertEigenschaft("Farbe", "Blau") }, false).VakoHash);
            Assert.Equal("Farbe: Rot", a.GetEigeschaftWertDescription());
            // The non-raw shop id is VK_, parent WawiId 10, an underscore and the variant's WawiId
            // 20; the raw form starts with RawPrefix followed by VakoPrefix.
            Assert.Equal("VK_10_20", a.GenerateShopId(false));
            Assert.StartsWith(Artikel.RawPrefix + VakoArtikel.VakoPrefix, a.GenerateShopId(true));

            // The Info.Both string parses back to the same ids, and the names come back as
            // "Farbe:Rot".
            var back = WertEigenschaft.FromString(a.Eigenschaften.ToString(Info.Both));
            Assert.Equal(a.Eigenschaften.ToString(Info.ID), back.ToString(Info.ID));
            Assert.Equal("Farbe:Rot", back.ToString(Info.Name));
        }

        [Fact]
        public void WawiObjectsAreKeyedByIdAndDeleteIsTheDefaultAction() {
            // A new Artikel with WawiId 5 finds the entry, so equality and hash code go by WawiId;
            // an Artikel and a Kategorie with the same id still differ.
            var actions = new Dictionary<Artikel, ActionValue> { { new Artikel { WawiId = 5 }, ActionValue.Insert } };
            Assert.Equal(ActionValue.Insert, actions[new Artikel { WawiId = 5 }]);
            Assert.NotEqual<WawiObject>(new Artikel { WawiId = 5 }, new Kategorie { WawiId = 5 });
            // Delete is the zero value of ActionValue, so an unset action reads as delete.
            Assert.Equal(ActionValue.Delete, default(ActionValue));
            // A Sprache built only from Iso "GER" equals Sprache.Deutsch.
            Assert.Equal(Sprache.Deutsch, new Sprache { Iso = "GER" });
        }
    }
}
