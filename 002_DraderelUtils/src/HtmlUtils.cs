using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;

namespace Draderel.Utils {
    public class HtmlLink {
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public static class HtmlUtils {
        private static readonly Regex Tag = new Regex(@"<\s*/?\s*([a-zA-Z][a-zA-Z0-9:-]*)\b[^>]*>", RegexOptions.Compiled);
        private static readonly Regex Comment = new Regex(@"<!--.*?-->", RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex Declaration = new Regex(@"<[!?][^>]*>", RegexOptions.Compiled);
        private static readonly Regex Br = new Regex(@"<\s*br\s*/?\s*/?\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Body = new Regex(@"<body\b[^>]*>(.*?)</body\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex Anchor = new Regex(@"<a\b[^>]*?href\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))[^>]*>(.*?)</a\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex AnchorTag = new Regex(@"<\s*/?\s*a\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Spaces that UrlEncode wrote as '+' written as %20, which every server decodes as a space.
        /// </summary>
        public static string FixEncode(this string encoded) {
            return encoded?.Replace("+", "%20");
        }

        /// <summary>
        /// Removes control characters; tab, line feed and carriage return stay.
        /// </summary>
        public static string StripControlCharacters(string text) {
            return text == null ? null : new string(text.Where(c => !char.IsControl(c) || c == '\t' || c == '\n' || c == '\r').ToArray());
        }

        /// <summary>
        /// Removes all tags, comments and declarations; decode also turns entities into characters.
        /// </summary>
        public static string StripHtml(this string html, bool decode = true) {
            if (html == null) return null;
            string text = Tag.Replace(Declaration.Replace(Comment.Replace(html, string.Empty), string.Empty), string.Empty);
            return decode ? WebUtility.HtmlDecode(text) : text;
        }

        /// <summary>
        /// Removes the disallowed elements with their content (a lone or unclosed tag of them on
        /// its own); when onlyAllowedTags is given, every other tag is removed and its text kept.
        /// </summary>
        public static string StripTags(this string html, IEnumerable<string> disallowedTags, IEnumerable<string> onlyAllowedTags = null) {
            if (html == null) return null;
            foreach (var tag in (disallowedTags ?? Enumerable.Empty<string>()).Where(t => t.HasContent(true))) {
                string name = Regex.Escape(tag.Trim());
                html = Regex.Replace(html, @"<\s*" + name + @"\b[^>]*>.*?<\s*/\s*" + name + @"\s*>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                html = Regex.Replace(html, @"<\s*/?\s*" + name + @"\b[^>]*>", string.Empty, RegexOptions.IgnoreCase);
            }
            if (onlyAllowedTags != null && onlyAllowedTags.Any()) {
                var allowed = new HashSet<string>(onlyAllowedTags.Select(t => t.Trim()), StringComparer.OrdinalIgnoreCase);
                html = Tag.Replace(html, m => allowed.Contains(m.Groups[1].Value) ? m.Value : string.Empty);
            }
            return html;
        }

        public static string StripTag(string html, string tag) {
            return StripTags(html, new[] { tag });
        }

        /// <summary>
        /// Line breaks (CR LF, LF, CR) replaced by replacement; no text gives an empty one.
        /// </summary>
        public static string ReplaceNewLine(this string text, string replacement = " ") {
            return (text ?? string.Empty).Replace("\r\n", replacement).Replace("\n", replacement).Replace("\r", replacement);
        }

        /// <summary>
        /// Every br tag (br, br/, br /) replaced by replacement, a line break by default.
        /// </summary>
        public static string ReplaceBr(this string html, string replacement = null) {
            return html == null ? null : Br.Replace(html, replacement ?? Environment.NewLine);
        }

        /// <summary>
        /// Entities such as &amp;auml; or &amp;#228; turned into characters.
        /// </summary>
        public static string convertHtmlEncoded(string text) {
            return text == null ? null : WebUtility.HtmlDecode(text);
        }

        /// <summary>
        /// Typographic characters written plainly: curly quotes, dashes, ellipsis and non-breaking
        /// spaces (entities decoded first), so texts compare and encode alike.
        /// </summary>
        public static string convertSonderzeichen(this string text) {
            if (text == null) return null;
            return WebUtility.HtmlDecode(text)
                .Replace('\u201E', '"').Replace('\u201C', '"').Replace('\u201D', '"').Replace('\u00AB', '"').Replace('\u00BB', '"')
                .Replace('\u201A', '\'').Replace('\u2018', '\'').Replace('\u2019', '\'').Replace('\u00B4', '\'').Replace('`', '\'')
                .Replace('\u2013', '-').Replace('\u2014', '-').Replace('\u00A0', ' ')
                .Replace("\u2026", "...");
        }

        /// <summary>
        /// The content of the body element, or the whole text when it has none.
        /// </summary>
        public static string ExtractBody(string html) {
            if (html == null) return null;
            var match = Body.Match(html);
            return match.Success ? match.Groups[1].Value : html;
        }

        public static bool ContainsHtml(string text) {
            return text != null && Tag.IsMatch(text);
        }

        /// <summary>
        /// An absolute http or https URL with a host.
        /// </summary>
        public static bool checkURL(string url) {
            Uri uri;
            return url.HasContent(true) && Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && uri.Host.HasContent();
        }

        /// <summary>
        /// The a-elements with an href: Url is the href (entities decoded), Name the link text
        /// without markup.
        /// </summary>
        public static List<HtmlLink> ExtractHtmlLinks(string html) {
            var links = new List<HtmlLink>();
            if (html == null) return links;
            foreach (Match match in Anchor.Matches(html)) {
                string url = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
                links.Add(new HtmlLink {
                    Url = WebUtility.HtmlDecode(url).Trim(),
                    Name = StripHtml(match.Groups[4].Value).Trim()
                });
            }
            return links;
        }

        /// <summary>
        /// Removes the a-tags; the link text stays.
        /// </summary>
        public static string RemoveLinks(this string html) {
            return html == null ? null : AnchorTag.Replace(html, string.Empty);
        }
    }
}
