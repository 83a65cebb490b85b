/*
 * Checks the text, HTML, time-window and collection helpers against fixed examples, each pairing
 * an input with the exact output the helper must give.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Utils;
using Draderel.Utils;
using Xunit;

namespace Draderel.Tests {
    /// <summary>
    /// The text and collection rules the connectors and jobs rest on.
    /// </summary>
    public class UtilsRulesTests {
        /// <summary>
        /// Append keeps 7 letters plus "..." within 10, ElipeseReplacement keeps 9 plus one
        /// ellipsis character, and Null cuts hard. Wort drops a word that no longer fits, so 14
        /// loses "aus", which needs 15. With trim set, blanks are removed before the limit applies.
        /// </summary>
        [Theory]
        [InlineData("Kaffeemaschine Deluxe", 10, Points.Append, false, "Kaffeem...")]
        [InlineData("Kaffeemaschine Deluxe", 10, Points.ElipeseReplacement, false, "Kaffeemas\u2026")]
        [InlineData("Kaffeemaschine Deluxe", 10, Points.Null, false, "Kaffeemasc")]
        [InlineData("ART-12345-BLAU-XL", 8, Points.Left, false, "ART-1234")]
        [InlineData("Rote Schuhe aus Leder", 15, Points.Wort, false, "Rote Schuhe aus")]
        [InlineData("Rote Schuhe aus Leder", 14, Points.Wort, false, "Rote Schuhe")]
        [InlineData("  kurz  ", 10, Points.Drei, true, "kurz")]
        [InlineData("Tasche  mit Riemen", 10, Points.Drei, true, "Tasche...")]
        [InlineData("kurz", 10, Points.Append, false, "kurz")]
        public void CutKeepsTheLimitWithItsPoints(string text, int length, Points points, bool trim, string expected) {
            string cut = text.Cut(length, points, trim);
            Assert.Equal(expected, cut);
            // Whatever the mode, the result stays within the limit with its dots included.
            Assert.True(cut.Length <= length);
        }

        [Fact]
        public void ACarrierNameWithoutLeadingLettersIsNoCarriersAndAPartOfOnesNameIsItsOwn() {
            // A name starting with a digit yields no carrier, while a hyphenated spelling still
            // resolves to the carrier's name written with a blank.
            Assert.Null(LogistikerUtils.GetLogistiker(null, "4PX"));
            Assert.Equal("Deutsche Post", LogistikerUtils.GetLogistiker(null, "Deutsche-Post").Name);
        }

        [Fact]
        public void CutAliasesMarkLikeTheirVariant() {
            string text = new string('x', 50);
            // End and NormalDotsGerman mark like Append, the default mode cuts like Never, and a
            // null text stays null.
            Assert.Equal(text.Cut(20, Points.Append), text.Cut(20, Points.End));
            Assert.Equal(text.Cut(20, Points.Append), text.Cut(20, Points.NormalDotsGerman));
            Assert.Equal(text.Cut(20), text.Cut(20, Points.Never));
            Assert.Null(TextUtils.Cut(null, 20, Points.Append));
        }

        [Fact]
        public void StripTagsRemovesDisallowedElementsWithTheirContent() {
            // Disallowed tags are matched regardless of case, as with IFRAME. They are removed
            // together with their attributes and content, and self-closing ones go too.
            var disallowed = new List<string> { "script", "iframe", "input" };
            string html = "<p>Gut<script type=\"text/javascript\">alert(1)</script> und <b>fest</b></p><IFRAME src=\"x\"></IFRAME><input name=\"q\"/>";
            Assert.Equal("<p>Gut und <b>fest</b></p>", HtmlUtils.StripTags(html, disallowed));
        }

        [Fact]
        public void StripTagsKeepsOnlyAllowedTagsAndTheirText() {
            var allowed = new List<string> { "a", "br", "p" };
            string html = "<div class=\"x\"><p>Mehr <span>unter</span> <a href=\"http://x.de\">Link</a><br/></p><style>p{}</style></div>";
            // With an allow list, div and span disappear but their text stays, while the
            // disallowed style element goes with its content. StripTag removes one named element,
            // including prefixed tags inside it.
            Assert.Equal("<p>Mehr unter <a href=\"http://x.de\">Link</a><br/></p>", html.StripTags(new List<string> { "style" }, allowed));
            Assert.Equal("<p>Text</p>", HtmlUtils.StripTag("<xml><o:p>Word</o:p></xml><p>Text</p>", "xml"));
        }

        [Fact]
        public void StripHtmlLeavesPlainTextAndDecodesOnRequest() {
            // Passing false keeps entities such as &amp; encoded, and the default decodes them.
            // HTML comments are dropped either way.
            Assert.Equal("Größe &amp; Farbe", "<p>Größe <b>&amp;</b> Farbe</p><!-- x -->".StripHtml(false));
            Assert.Equal("Größe & Farbe", "<p>Größe <b>&amp;</b> Farbe</p>".StripHtml());
            Assert.Equal("a b", "a<br />b".ReplaceBr(" "));
        }

        [Theory]
        [InlineData(null, "03:00", true)]
        [InlineData("08:00-18:00", "12:30", true)]
        [InlineData("08:00-18:00", "18:01", false)]
        [InlineData("22:00-06:00", "23:15", true)]
        [InlineData("22:00-06:00; 12:00-13:00", "12:10", true)]
        [InlineData("22:00-06:00", "07:00", false)]
        public void LazySyncRunsOnlyInsideItsTimeSpans(string spans, string now, bool expected) {
            Assert.Equal(expected, TimeUtils.IsInRange(spans, TimeSpan.Parse(now)));
        }

        [Fact]
        public void VariantsAreEveryCombinationInPropertyOrder() {
            // Two colours times three sizes give 6 combinations, and the first list varies slowest
            // in the output.
            var werte = new List<List<string>> { new List<string> { "rot", "blau" }, new List<string> { "S", "M", "L" } };
            Assert.Equal(6L, werte.Combinations());
            Assert.Equal(new[] { "rot S", "rot M", "rot L", "blau S", "blau M", "blau L" },
                werte.CartesianProduct().Select(c => string.Join(" ", c)).ToArray());
        }

        private enum Flag { Deleted, Manually }

        [Fact]
        public void StoredFlagsParseAndDropUnknownNames() {
            // The split gives Deleted, Gone, an empty entry and Manually. ParseEnum drops the two
            // names Flag lacks, and a null string yields no flags at all.
            var flags = Option<string>.Create("Deleted;Gone;;Manually").Map(s => s.Split(';')).Unflatten()
                .ParseEnum<string, Flag>().Flatten().ToList();
            Assert.Equal(new List<Flag> { Flag.Deleted, Flag.Manually }, flags);
            Assert.Empty(Option<string>.Create(null).Map(s => s.Split(';')).Unflatten().ParseEnum<string, Flag>().Flatten());
        }
    }
}
