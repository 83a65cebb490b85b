/*
 * Parses the HTML text of a product search page into a success flag and, on success, a
 * CodecheckProduct with EAN, manufacturer and key/value features. All work happens in the
 * constructor. When there is no data, Result stays null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Draderel.Common.Logging;
using Draderel.Utils;

namespace Draderel.Addon.Katalogdaten.codecheck
{
    public class CodecheckResponse
    {
        public CodecheckResponse(string response)
        {
            this.Success = SuccessValue.NoData;
            try
            {
                // The page counts as found unless it contains "produkt erfassen" in any case. A
                // null response throws here and is caught, giving NoData.
                this.Success = response.ToLower().Contains("produkt erfassen") ? SuccessValue.NoData : SuccessValue.Success;
            }
            catch
            {
                this.Success = SuccessValue.NoData;
            }
            if (this.Success == SuccessValue.NoData)
            {
                return;
            }
            this.Result = new CodecheckProduct
            {
                ProductFeature = new List<Feature>()
            };
            try
            {
                // Keeps only the text from the product-details marker up to the "herkunft"
                // heading, so later headings are not parsed.
                if (response.ToLower().Contains("<!-- details zum produkt -->"))
                {
                    response = response.Substring(response.ToLower().IndexOf("<!-- details zum produkt -->"));
                }
                if (response.ToLower().Contains("class=\"htit\">herkunft"))
                {
                    response = response.Substring(0, response.ToLower().IndexOf("class=\"htit\">herkunft"));
                }
                // Each section after a heading marker begins with the heading text. Sections
                // without </span>, including the text before the first marker, are skipped.
                foreach (string section in response.Split(new string[] { "class=\"htit\">" }, StringSplitOptions.None))
                {
                    if (!section.ToLower().Contains("</span>"))
                    {
                        continue;
                    }
                    Feature feature = new Feature();
                    // The key is the text before the first </span>, cut at any <br>; the value is
                    // the following part with tags and control characters removed.
                    string[] parts = Regex.Split(section, "</span>");
                    string key = parts[0];
                    string value = parts[1];
                    if (key.Contains("<br>"))
                    {
                        key = key.Substring(0, key.IndexOf("<br>"));
                    }
                    value = HtmlUtils.StripHtml(value, false);
                    value = HtmlUtils.StripControlCharacters(value);
                    if (value.Contains("<span"))
                    {
                        value = value.Substring(0, value.IndexOf("<span"));
                    }
                    value = value.Trim();
                    feature.Key = key;
                    feature.Value = WebUtility.HtmlDecode(value);
                    string keyLower = key.ToLower();
                    // Rows about corrections or entry info, and empty or "-" values, are dropped.
                    // The check uses the value before HTML decoding.
                    if (keyLower.Contains("stimmen die angaben") || keyLower.Contains("änderung") || keyLower.Contains("erfasst") || string.IsNullOrEmpty(value) || value.Equals("-"))
                    {
                        continue;
                    }
                    // EAN and manufacturer rows are taken out of the feature list and keep the
                    // undecoded value; all other rows become features.
                    if (keyLower.Contains("ean-nummer"))
                    {
                        this.Result.Ean = value;
                    }
                    else if (keyLower.Contains("hersteller") || keyLower.Contains("vertrieb"))
                    {
                        this.Result.Hersteller = value;
                    }
                    else if (!this.Result.ProductFeature.Contains(feature))
                    {
                        this.Result.ProductFeature.Add(feature);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops parsing, but features added so far are kept and Success
                // stays Success.
                Log.Warning(ex);
            }
        }

        public SuccessValue Success { get; private set; }

        public CodecheckProduct Result { get; private set; }
    }

    public class CodecheckProduct
    {
        public string Ean { get; set; }

        public string Hersteller { get; set; }

        public List<Feature> ProductFeature { get; set; }
    }

    public class Feature
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
