/*
 * Parses the plain-text reply of an openEAN lookup into a status and a product record. The string
 * constructor splits the reply into lines and collects known key=value pairs up to the second
 * "---" line. It then converts the error value into SuccessValue; any parse failure leaves the
 * status at NotFound. Only on Found does it build an OpenEanProduct. It HTML-decodes the text
 * fields, cuts the vendor at its first comma and turns the numeric contents value into a list of
 * German attribute labels.
 */
using System;
using System.Collections.Generic;

namespace Draderel.Addon.Katalogdaten.openEan
{
    using Draderel.Common.Logging;

    /// <summary>
    /// Class for representing an openean-response.
    /// </summary>
    public class OpenEanResponse
    {
        /// <summary>
        /// Gets or sets the success
        /// </summary>
        public SuccessValue Success { get; set; }

        /// <summary>
        /// Gets or sets the result
        /// </summary>
        public OpenEanProduct Result { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenEanResponse"/> class.
        /// </summary>
        public OpenEanResponse()
        {
            // Defaults to NotFound, so a response built without data is skipped by callers that
            // check for Found.
            this.Success = SuccessValue.NotFound;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenEanResponse"/> class.
        /// </summary>
        /// <param name="response">The response.</param>
        public OpenEanResponse(string response)
        {
            this.Success = SuccessValue.NotFound;

            // These are the keys read from the reply, and each must appear only once. A repeated
            // key makes Dictionary.Add throw, which lands in the catch below with Success still
            // NotFound. Matching uses the exact prefix with "=", so "name=" does not match a
            // "detailname=" line.
            List<string> options = new List<string>() { "error", "name", "detailname", "vendor", "maincat", "subcat", "contents", "descr", "origin", "validated", "asin" };
            Dictionary<string, string> values = new Dictionary<string, string>();

            int countHeadSpaces = 0;
            try
            {
                // Splits on CRLF, CR or LF, so replies with any of these line endings are handled.
                string[] parts = System.Text.RegularExpressions.Regex.Split(response, "\r\n|\r|\n");
                foreach (string part in parts)
                {
                    // The second "---" line ends parsing, and key lines after it are ignored. A
                    // "---" line itself matches no key.
                    if (part.Equals("---"))
                    {
                        countHeadSpaces++;
                        if (countHeadSpaces >= 2)
                        {
                            break;
                        }
                    }

                    foreach (string option in options)
                    {
                        string prefix = string.Format("{0}=", option);
                        if (part.StartsWith(prefix))
                        {
                            // Stores the text after the key prefix; for example, "vendor=Muster
                            // GmbH" is stored as "Muster GmbH".
                            values.Add(option, part.Replace(prefix, string.Empty));
                        }
                    }
                }

                // A missing error key or a non-numeric value throws here and is caught, which
                // leaves NotFound. Otherwise the number is cast to SuccessValue.
                this.Success = (SuccessValue)Convert.ToInt16(values["error"]);
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }

            if (this.Success == SuccessValue.Found)
            {
                // Attribute starts as an empty list so verarbeiteResponse can iterate it even when
                // no contents value was sent. EAN is not filled by this parser.
                this.Result = new OpenEanProduct() { Attribute = new List<string>() };
                try
                {
                    foreach (KeyValuePair<string, string> value in values)
                    {
                        switch (value.Key)
                        {
                            case "name":
                                this.Result.Name = System.Net.WebUtility.HtmlDecode(value.Value);
                                break;
                            case "detailname":
                                this.Result.Detailname = System.Net.WebUtility.HtmlDecode(value.Value);
                                break;
                            case "vendor":
                                this.Result.Hersteller = System.Net.WebUtility.HtmlDecode(value.Value);
                                // The vendor is cut at its first comma, so "Muster GmbH, Berlin"
                                // becomes "Muster GmbH".
                                if (this.Result.Hersteller.Contains(","))
                                {
                                    this.Result.Hersteller = this.Result.Hersteller.Substring(0, this.Result.Hersteller.IndexOf(","));
                                }

                                break;
                            case "maincat":
                                this.Result.Kategorie = System.Net.WebUtility.HtmlDecode(value.Value);
                                break;
                            case "subcat":
                                this.Result.SubKategorie = System.Net.WebUtility.HtmlDecode(value.Value);
                                break;
                            case "descr":
                                this.Result.Beschreibung = System.Net.WebUtility.HtmlDecode(value.Value);
                                break;
                            case "asin":
                                this.Result.ASIN = System.Net.WebUtility.HtmlDecode(value.Value);
                                break;
                        }

                        // contents is read as a sum of flag weights. Going from the highest weight
                        // down, a label is added when the remaining value reaches that weight, and
                        // the weight is then subtracted.
                        if (value.Key.Equals("contents") && Draderel.Utils.TextUtils.HasContent(value.Value, false))
                        {
                            int attr = Convert.ToInt16(value.Value);

                            // Example: 37 reaches 32 and leaves 5, which reaches 4 and leaves 1,
                            // which reaches 1. The labels are "BIO-Lebensmittel nach
                            // EU-Ökoverordnung", "diätetisches Lebensmittel" and "laktosefrei".
                            if (attr >= 64)
                            {
                                this.Result.Attribute.Add("fair gehandeltes Produkt nach FAIRTRADE™-Standard");
                                attr -= 64;
                            }

                            if (attr >= 32)
                            {
                                this.Result.Attribute.Add("BIO-Lebensmittel nach EU-Ökoverordnung");
                                attr -= 32;
                            }

                            if (attr >= 16)
                            {
                                this.Result.Attribute.Add("fruktosefrei");
                                attr -= 16;
                            }

                            if (attr >= 8)
                            {
                                this.Result.Attribute.Add("glutenfrei");
                                attr -= 8;
                            }

                            if (attr >= 4)
                            {
                                this.Result.Attribute.Add("diätetisches Lebensmittel");
                                attr -= 4;
                            }

                            if (attr >= 2)
                            {
                                this.Result.Attribute.Add("koffeeinfrei");
                                attr -= 2;
                            }

                            if (attr >= 1)
                            {
                                this.Result.Attribute.Add("laktosefrei");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here keeps the fields set so far and the Found status.
                    Log.Warning(ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Class for representing an openean-product.
    /// </summary>
    public class OpenEanProduct
    {
        /// <summary>
        /// Gets or sets the ean
        /// </summary>
        public string EAN { get; set; }

        /// <summary>
        /// Gets or sets the name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the detailname
        /// </summary>
        public string Detailname { get; set; }

        /// <summary>
        /// Gets or sets the hersteller
        /// </summary>
        public string Hersteller { get; set; }

        /// <summary>
        /// Gets or sets the kategorie
        /// </summary>
        public string Kategorie { get; set; }

        /// <summary>
        /// Gets or sets the sub kategorie
        /// </summary>
        public string SubKategorie { get; set; }

        /// <summary>
        /// Gets or sets the beschreibung
        /// </summary>
        public string Beschreibung { get; set; }

        /// <summary>
        /// Gets or sets the ASIN
        /// </summary>
        public string ASIN { get; set; }

        /// <summary>
        /// Gets or sets the attribute- list.
        /// </summary>
        public List<string> Attribute { get; set; }
    }
}
