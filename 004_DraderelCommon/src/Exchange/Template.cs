/*
 * Turns an article (Artikel) into formatted HTML by filling an editable HTML template with its
 * data. GetBody takes the part of Code between the body tags and caches it. GetDescription takes
 * that text and replaces "$#...#$" placeholders one after another with article values, image and
 * link URLs, attributes, custom fields, features, cross-sell numbers, property names and the
 * template's own TemplateVars. Each "$#Sichtbarkeit...#$" tag becomes a CSS display value, so the
 * template can show or hide blocks. Images that have bytes but no URL are queued with the upload
 * manager, and the call waits for that task before images are inserted; leftover tags and
 * placeholders are then hidden or stripped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using Draderel.Common.Upload;
using Draderel.Common.Logging;
using Draderel.Interface;
using Draderel.Utils;
using Draderel.Common.Utils;

namespace Draderel.Common.Exchange
{
    /// <summary>
    /// Beschreibt ein Template zur Formatierung der Artikelbeschreibung
    /// </summary>
    public class Template
    {
        #region Constants

        /// <summary>
        /// Inserted in place of a Sichtbarkeit tag when the related value is present. The value is
        /// a CSS declaration, so a tag placed in a style attribute such as
        /// style="$#Sichtbarkeit.EAN#$" becomes style="display:block".
        /// </summary>
        private const string visibilityTrue = "display:block";
        /// <summary>
        /// Used for absent values. At the end of GetDescription it also replaces every Sichtbarkeit
        /// tag that nothing else resolved, so unknown or unused tags hide their block by default.
        /// </summary>
        private const string visibilityFalse = "display:none";
        #endregion

        #region Properties

        /// <summary>
        /// Flag, ob Template erlaubt ist
        /// </summary>
        public bool Allowed { get; set; }

        /// <summary>
        /// Flag, ob Template aktiv ist
        /// </summary>
        public bool Active { get; set; }

        /// <summary>
        /// Template ID -> 0 = global, andere Zahlen = Lokal
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Name des Templates
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Bearbeitbarer HTML-Code
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// HTML-Body-Templatecode
        /// </summary>
        public string Body { get; set; }
        /// <summary>
        /// Liste der Templatevariablen (Merkmale)
        /// </summary>
        public List<TemplateVar> TemplateVars { get; set; }

        #endregion

        /// <summary>
        /// Default-Konstruktor mit Intiialisierung
        /// </summary>
        public Template()
        {
            // GetDescription enumerates TemplateVars directly, so the list must not be null when
            // it runs; a new template starts with an empty list.
            TemplateVars = new List<TemplateVar>();
        }

        /// <summary>
        /// Returns the Body of the Code
        /// </summary>
        /// <returns></returns>
        public string GetBody()
        {
            // Body acts as a cache. Once it holds content, Code is not parsed again, so a later
            // change to Code has no effect on the output until Body is cleared.
            if (Body.HasContent())
            {
                return Body;
            }

            // Without a body tag the whole Code is used as it is. For example, a fragment like
            // "<div>$#Text.Beschreibung#$</div>" passes straight through.
            var body = Code;
            try
            {
                // The check ignores case and spaces, so "<BODY>" and "< body>" both pass it. The
                // regex below only matches "<body" written without a space.
                if (body.ToLower().Replace(" ", string.Empty).Contains("<body"))
                {
                    // Failures of the split are swallowed here without logging. Only an exception
                    // outside this block reaches the warning below.
                    try
                    {
                        // Regex.Split with a capturing group puts the captured text into the
                        // result. "<html><body class="x">Hi</body></html>" yields "<html>", the
                        // attribute text and "Hi</body></html>", so index 2 is everything after
                        // the opening tag. If the regex does not match, as with "< body>", the
                        // array has one element and index 2 throws. The empty catch swallows that,
                        // and body stays the full Code.
                        body = Regex.Split(body, "<body(.*?[^>]?)>", RegexOptions.IgnoreCase)[2];
                        if (body.ToLower().Replace(" ", string.Empty).Contains("</body"))
                        {
                            // Index 0 is the text before the first closing tag. Continuing the
                            // example, "Hi</body></html>" gives "Hi".
                            body = Regex.Split(body, "</body(.*?[^>]?)>", RegexOptions.IgnoreCase)[0];
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception exc)
            {
                // This is reached when Code is null, because ToLower on null throws. The warning
                // is logged, and null is then cached and returned. GetDescription checks Code for
                // null before it calls this method.
                Log.Warning(exc);
            }
            // Stores the extracted part, or the full Code, so later calls return it without
            // parsing.
            Body = body;
            return body;
        }

        /// <summary>
        /// Gibt die Artikelbeschreibung mit Template als formatierten HTML-Code zurück
        /// </summary>
        /// <returns>Artikelbeschreibung</returns>
        public string GetDescription(Draderel.Interface.Artikel artikel)
        {
            // A missing description is replaced on the article itself with a fixed German notice.
            // The caller's object is therefore changed even when no template is applied.
            if (!artikel.Beschreibung.HasContent())
            {
                artikel.Beschreibung = "Sehr geehrter Interessent,<br><br>dieser Artikel wurde automatisch mit unicorn 2 angelegt.<br><br>Leider war zum Zeitpunkt des Erstellens noch keine Beschreibung hinterlegt, wir holen dies aber schnellstmöglich nach.<br>Bis dahin können Sie uns auch gerne persönlich kontaktieren.<br>Unsere Kontaktinformationen finden Sie im Impressum.<br><br>Vielen Dank für Ihr Verständnis.";
            }

            // A template that is not both allowed and active leaves the text untouched. The result
            // is then the Beschreibung, possibly the default notice, not HTML built from Code.
            if (!Allowed || !Active)
            {
                return artikel.Beschreibung;
            }

            // A null Code also returns the plain description. An empty Code passes this check and
            // produces an empty result.
            if (Code == null)
            {
                return artikel.Beschreibung;
            }

            // BeschreibungOriginal keeps the first untemplated text. Once it is set, it is not
            // overwritten here, so later calls insert that text even if Beschreibung has changed
            // since.
            if (!artikel.BeschreibungOriginal.HasContent())
            {
                artikel.BeschreibungOriginal = string.Copy(artikel.Beschreibung);
            }

            // All replacements below work on one string in sequence. Inserted values become part
            // of that string, so placeholder text inside article data is also filled by later
            // steps, for example "$#Text.EAN#$" written inside the description.
            string descWithTemplate = GetBody();
            // String.Replace with a null replacement removes the placeholder, so absent text
            // values such as a null EAN or Anmerkung simply disappear.
            descWithTemplate = descWithTemplate.Replace("$#Text.Beschreibung#$", artikel.BeschreibungOriginal);
            descWithTemplate = descWithTemplate.Replace("$#Text.Artikelname#$", artikel.Name);
            // Artikelname and Auktionsname both receive the article name.
            descWithTemplate = descWithTemplate.Replace("$#Text.Auktionsname#$", artikel.Name);
            descWithTemplate = descWithTemplate.Replace("$#Text.ArtNr#$", artikel.ArtikelNummer);
            // Manufacturer placeholders become empty when Hersteller is null, so a template may
            // use them for articles without a manufacturer.
            descWithTemplate = descWithTemplate.Replace("$#Text.Hersteller#$", artikel.Hersteller != null ? artikel.Hersteller.Name : string.Empty);
            descWithTemplate = descWithTemplate.Replace("$#Text.HerstellerURL#$", artikel.Hersteller != null ? artikel.Hersteller.Homepage : string.Empty);
            descWithTemplate = descWithTemplate.Replace("$#Text.HerstellerBeschreibung#$", artikel.Hersteller != null ? artikel.Hersteller.Beschreibung : string.Empty);
            descWithTemplate = descWithTemplate.Replace("$#Text.HAN#$", artikel.Mpn);
            descWithTemplate = descWithTemplate.Replace("$#Text.EAN#$", artikel.Ean);
            descWithTemplate = descWithTemplate.Replace("$#Text.ISBN#$", artikel.Isbn);
            // Formatting uses the current culture with two decimals, so 12.5 becomes "12.50", or
            // "12,50" under a German culture. Preis and Artikelpreis receive the same value.
            descWithTemplate = descWithTemplate.Replace("$#Text.Preis#$", string.Format("{0:0.00}", artikel.Preis));
            descWithTemplate = descWithTemplate.Replace("$#Text.Artikelpreis#$", string.Format("{0:0.00}", artikel.Preis));
            // Optional numbers follow one rule: zero or a negative value gives an empty string. A
            // PreisReduziert of 0 therefore leaves nothing where the special price would stand.
            descWithTemplate = descWithTemplate.Replace("$#Text.Sonderpreis#$", artikel.PreisReduziert > 0 ? string.Format("{0:0.00}", artikel.PreisReduziert) : string.Empty);
            descWithTemplate = descWithTemplate.Replace("$#Text.MwStSatz#$", artikel.MwSt != null ? string.Format("{0:0.00}", artikel.MwSt.Satz) : string.Empty);
            descWithTemplate = descWithTemplate.Replace("$#Text.GrundpreisEinheit#$", artikel.Grundpreis != null ? artikel.Grundpreis.Unit.ToString() : string.Empty);
            // The base-price volume uses three decimals, so 0.75 becomes "0.750". Gewicht is
            // formatted the same way below.
            descWithTemplate = descWithTemplate.Replace("$#Text.GrundpreisMenge#$", artikel.Grundpreis != null ? string.Format("{0:0.000}", artikel.Grundpreis.Volume) : string.Empty);
            descWithTemplate = descWithTemplate.Replace("$#Text.MinBestellmenge#$", artikel.MindestBestellMenge > 0 ? string.Format("{0:0.00}", artikel.MindestBestellMenge) : string.Empty);
            descWithTemplate = descWithTemplate.Replace("$#Text.Anmerkung#$", artikel.Anmerkung);
            descWithTemplate = descWithTemplate.Replace("$#Text.Gewicht#$", artikel.ArtikelGewicht > 0 ? string.Format("{0:0.000}", artikel.ArtikelGewicht) : string.Empty);
            descWithTemplate = descWithTemplate.Replace("$#Text.Kurzbeschreibung#$", artikel.KurzBeschreibung);
            // Lieferzeit is formatted with the "D" format string, not with the decimal patterns
            // used for prices and weights.
            descWithTemplate = descWithTemplate.Replace("$#Text.Lieferzeit#$", artikel.Lieferzeit.ToString("D"));
            descWithTemplate = descWithTemplate.Replace("$#Text.UVP#$", artikel.PreisUvp > 0 ? string.Format("{0:0.00}", artikel.PreisUvp) : string.Empty);
            descWithTemplate = descWithTemplate.Replace("$#Text.Suchbegriffe#$", artikel.Suchbegriffe);

            // From here each field has a visibility tag that becomes display:block when the value
            // exists and display:none otherwise. Sonderpreis, Gewicht and UVP are blanked at zero
            // above, and they are tested with > 0 here as well.
            if (artikel.BeschreibungOriginal.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Beschreibung#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Beschreibung#$", visibilityFalse);
            }

            if (artikel.Name.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Artikelname#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Artikelname#$", visibilityFalse);
            }

            if (artikel.Name.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Auktionsname#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Auktionsname#$", visibilityFalse);
            }

            if (artikel.ArtikelNummer.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.ArtNr#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.ArtNr#$", visibilityFalse);
            }

            // The manufacturer tags check for a null Hersteller before reading its members,
            // matching the empty-string fallback used for its text values.
            if (artikel.Hersteller != null && artikel.Hersteller.Name.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Hersteller#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Hersteller#$", visibilityFalse);
            }

            if (artikel.Hersteller != null && artikel.Hersteller.Homepage.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.HerstellerURL#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.HerstellerURL#$", visibilityFalse);
            }

            if (artikel.Hersteller != null && artikel.Hersteller.Beschreibung.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.HerstellerBeschreibung#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.HerstellerBeschreibung#$", visibilityFalse);
            }

            if (artikel.Mpn.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.HAN#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.HAN#$", visibilityFalse);
            }

            if (artikel.Ean.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EAN#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EAN#$", visibilityFalse);
            }

            if (artikel.Isbn.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.ISBN#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.ISBN#$", visibilityFalse);
            }

            // Preis and Artikelpreis visibility is tested with HasContent, not with the > 0 test
            // used for Sonderpreis and UVP.
            if (artikel.Preis.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Preis#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Preis#$", visibilityFalse);
            }

            if (artikel.Preis.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Artikelpreis#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Artikelpreis#$", visibilityFalse);
            }

            if (artikel.PreisReduziert > 0)
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Sonderpreis#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Sonderpreis#$", visibilityFalse);
            }

            if (artikel.MwSt != null && artikel.MwSt.Satz.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.MwStSatz#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.MwStSatz#$", visibilityFalse);
            }

            if (artikel.Grundpreis != null && artikel.Grundpreis.Unit.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.GrundpreisEinheit#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.GrundpreisEinheit#$", visibilityFalse);
            }

            if (artikel.MindestBestellMenge.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.MinBestellmenge#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.MinBestellmenge#$", visibilityFalse);
            }

            if (artikel.Anmerkung.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Anmerkung#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Anmerkung#$", visibilityFalse);
            }

            if (artikel.ArtikelGewicht > 0)
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Gewicht#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Gewicht#$", visibilityFalse);
            }

            if (artikel.KurzBeschreibung.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Kurzbeschreibung#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Kurzbeschreibung#$", visibilityFalse);
            }

            if (artikel.Lieferzeit.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Lieferzeit#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Lieferzeit#$", visibilityFalse);
            }

            if (artikel.PreisUvp > 0)
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.UVP#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.UVP#$", visibilityFalse);
            }

            if (artikel.Suchbegriffe.HasContent())
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Suchbegriffe#$", visibilityTrue);
            }
            else
            {
                descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Suchbegriffe#$", visibilityFalse);
            }

            // Handle notwendige Uploads, führe anschliessend/erst synchronisierte Templateersetzung aus
            List<MediaUploadTask> tasks = new List<MediaUploadTask>();
            bool hasUpload = false;
            // Collects images that have binary data but no URL yet. Images with a URL, or with
            // null or empty data, are skipped, so an image that already carries a URL is not
            // queued again.
            foreach (ArtikelBild bild in artikel.ArtikelBilder)
            {
                if (bild.Image == null || bild.Image.Length == 0 || bild.Url.HasContent())
                {
                    continue;
                }

                hasUpload = true;
                // Each image becomes its own upload task with the label "TemplateBild".
                tasks.Add(new ArtikelBildUploadTask(bild, "TemplateBild"));

            }

            // Nothing is queued or awaited when no image needs uploading.
            if (hasUpload && tasks.Count > 0)
            {
                // LinkedUploadTask.LinkNodes joins the tasks into one task. Only that combined
                // task is handed to UploadManager and watched.
                MediaUploadTask task = LinkedUploadTask.LinkNodes(tasks);
                UploadManager.Addd(task);
                // The calling thread polls Finished in a loop with no pause until the upload task
                // reports completion. GetDescription does not continue before then, so the image
                // placeholders below are filled only after this point.
                while (true)
                {
                    if (task.Finished)
                    {
                        break;
                    }
                }
            }

            #region ArtikelBilder

            // Image slots run from 1 to 99, and slot i reads ArtikelBilder[i - 1]. The "#$" suffix
            // keeps "$#Bild.URL1#$" from matching inside "$#Bild.URL10#$".
            for (int i = 1; i < 100; ++i)
            {
                string urlTemplateString = "$#Bild.URL" + i + "#$";
                string kommTemplateString = "$#Bild.Kommentar" + i + "#$";

                // The comment placeholder is filled only when the URL placeholder for the same
                // slot is present. A template that has only "$#Bild.Kommentar2#$" keeps that
                // placeholder until the final cleanup removes it, leaving nothing.
                if (descWithTemplate.Contains(urlTemplateString))
                {
                    string url = string.Empty;
                    string kommentar = string.Empty;
                    // Slots beyond the list, and null entries, yield empty values. With two
                    // images, "$#Bild.URL3#$" becomes empty and the three slot-3 visibility tags
                    // become display:none.
                    if (artikel.ArtikelBilder.Count >= i && artikel.ArtikelBilder[i - 1] != null)
                    {
                        url = artikel.ArtikelBilder[i - 1].Url;
                        kommentar = artikel.ArtikelBilder[i - 1].Beschreibung;
                    }
                    // A null Url or Beschreibung from the list removes its placeholder, since
                    // Replace treats a null replacement as empty.
                    descWithTemplate = descWithTemplate.Replace(urlTemplateString, url);
                    descWithTemplate = descWithTemplate.Replace(kommTemplateString, kommentar);
                    // Visibility depends only on the URL. An image with a URL but no comment is
                    // still shown, and so is its comment block.
                    if (url.HasContent())
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Bild" + i + "#$", visibilityTrue);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Bild.URL" + i + "#$", visibilityTrue);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Bild.Kommentar" + i + "#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Bild" + i + "#$", visibilityFalse);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Bild.URL" + i + "#$", visibilityFalse);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Bild.Kommentar" + i + "#$", visibilityFalse);
                    }
                }
                else
                {
                    // Without a URL placeholder the slot's tags are hidden, even if the article
                    // has an image in that position.
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Bild" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Bild.URL" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Bild.Kommentar" + i + "#$", visibilityFalse);
                }

                if (!descWithTemplate.Contains(kommTemplateString))
                {
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Bild" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Bild.URL" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Bild.Kommentar" + i + "#$", visibilityFalse);
                }
            }

            #endregion
            #region ArtikelLinks

            // Links use the same slot scheme as images. Slot i reads ArtikelLinks[i - 1], the name
            // placeholder is filled only together with the URL placeholder, and visibility depends
            // on the URL alone.
            for (int i = 1; i < 100; ++i)
            {
                string urlTemplateString = "$#Link.URL" + i + "#$";
                string nameTemplateString = "$#Link.Name" + i + "#$";

                if (descWithTemplate.Contains(urlTemplateString))
                {
                    string url = string.Empty;
                    string name = string.Empty;
                    if (artikel.ArtikelLinks.Count >= i && artikel.ArtikelLinks[i - 1] != null)
                    {
                        url = artikel.ArtikelLinks[i - 1].Url;
                        name = artikel.ArtikelLinks[i - 1].Name;
                    }
                    descWithTemplate = descWithTemplate.Replace(urlTemplateString, url);
                    descWithTemplate = descWithTemplate.Replace(nameTemplateString, name);
                    if (url.HasContent())
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Link" + i + "#$", visibilityTrue);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Link.URL" + i + "#$", visibilityTrue);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Link.Name" + i + "#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Link" + i + "#$", visibilityFalse);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Link.URL" + i + "#$", visibilityFalse);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Link.Name" + i + "#$", visibilityFalse);
                    }
                }
                else
                {
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Link" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Link.URL" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Link.Name" + i + "#$", visibilityFalse);
                }

                if (!descWithTemplate.Contains(nameTemplateString))
                {
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Link" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Link.URL" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Link.Name" + i + "#$", visibilityFalse);
                }
            }

            #endregion
            #region Attribute Variables

            // Numbered attribute slots read ArtikelAttribute[i - 1], but their visibility differs
            // from images and links. The slot tag shows when either the title or the value has
            // content, while the Titel and Wert tags each follow their own value.
            for (int i = 1; i < 100; ++i)
            {
                string titelTemplateString = "$#Attribut.Titel" + i + "#$";
                string wertTemplateString = "$#Attribut.Wert" + i + "#$";

                if (descWithTemplate.Contains(titelTemplateString))
                {
                    string titel = string.Empty;
                    string wert = string.Empty;
                    if (artikel.ArtikelAttribute.Count >= i && artikel.ArtikelAttribute[i - 1] != null)
                    {
                        titel = artikel.ArtikelAttribute[i - 1].Titel;
                        wert = artikel.ArtikelAttribute[i - 1].Wert;
                    }
                    descWithTemplate = descWithTemplate.Replace(titelTemplateString, titel);
                    descWithTemplate = descWithTemplate.Replace(wertTemplateString, wert);
                    // Example: an attribute with title "Farbe" and an empty value shows
                    // "$#Sichtbarkeit.Attribut1#$" and its Titel tag, but hides its Wert tag.
                    if (titel.HasContent() || wert.HasContent())
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut" + i + "#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut" + i + "#$", visibilityFalse);
                    }
                    if (titel.HasContent())
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.Titel" + i + "#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.Titel" + i + "#$", visibilityFalse);
                    }
                    if (wert.HasContent())
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.Wert" + i + "#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.Wert" + i + "#$", visibilityFalse);
                    }
                }
                else
                {
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.Titel" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.Wert" + i + "#$", visibilityFalse);
                }

                if (!descWithTemplate.Contains(wertTemplateString))
                {
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.Titel" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.Wert" + i + "#$", visibilityFalse);
                }
            }

            // Named attribute placeholders use the title itself, both as written and with spaces
            // removed. Title "Farbe aussen" fills "$#Attribut.Farbe aussen#$" and
            // "$#Attribut.Farbeaussen#$" with the value. This runs after the numbered slots, so an
            // attribute titled "Titel1" finds nothing left to fill.
            foreach (ArtikelAttribut attribut in artikel.ArtikelAttribute)
            {
                string titelTemplateString = "$#Attribut." + attribut.Titel + "#$";
                string titelTemplateStringWithoutSpaces = "$#Attribut." + attribut.Titel.Replace(" ", string.Empty) + "#$";

                if (descWithTemplate.Contains(titelTemplateString))
                {
                    // Replace fills every occurrence at once. With duplicate titles the first
                    // attribute in list order wins, because later ones no longer find the
                    // placeholder, and their visibility replacement hits a tag that is already
                    // gone.
                    descWithTemplate = descWithTemplate.Replace(titelTemplateString, attribut.Wert);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut." + attribut.Titel + "#$", visibilityTrue);
                }
                else
                {
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut." + attribut.Titel + "#$", visibilityFalse);
                }

                // For a title without spaces both strings are equal. The first branch has already
                // replaced everything, so this branch only tries to hide a tag that no longer
                // exists.
                if (descWithTemplate.Contains(titelTemplateStringWithoutSpaces))
                {
                    descWithTemplate = descWithTemplate.Replace(titelTemplateStringWithoutSpaces, attribut.Wert);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut." + attribut.Titel.Replace(" ", string.Empty) + "#$", visibilityTrue);
                }
                else
                {
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut." + attribut.Titel.Replace(" ", string.Empty) + "#$", visibilityFalse);
                }


                // Handle Attribut Tabs
                if (attribut.Tab > 0)
                {
                    // Attributes with a positive Tab number also fill tab placeholders. For Tab 3,
                    // "$#Attribut.tab3 name#$" or "$#Attribut.tab3name#$" gets the title, and
                    // "$#Attribut.tab3 inhalt#$" or its spaceless form gets the value. Several
                    // attributes with the same Tab number resolve to the first one in the list.
                    string tabNameTag = "$#Attribut.tab" + attribut.Tab + " name#$";
                    string tabNameTagWithoutSpaces = "$#Attribut.tab" + attribut.Tab + "name#$";

                    if (descWithTemplate.Contains(tabNameTag))
                    {
                        descWithTemplate = descWithTemplate.Replace(tabNameTag, attribut.Titel);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.tab" + attribut.Tab + " name#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.tab" + attribut.Tab + " name#$", visibilityFalse);
                    }

                    if (descWithTemplate.Contains(tabNameTagWithoutSpaces))
                    {
                        descWithTemplate = descWithTemplate.Replace(tabNameTagWithoutSpaces, attribut.Titel);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.tab" + attribut.Tab + "name#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.tab" + attribut.Tab + "name#$", visibilityFalse);
                    }

                    string tabContentTag = "$#Attribut.tab" + attribut.Tab + " inhalt#$";
                    string tabContentTagWithoutSpaces = "$#Attribut.tab" + attribut.Tab + "inhalt#$";

                    if (descWithTemplate.Contains(tabContentTag))
                    {
                        descWithTemplate = descWithTemplate.Replace(tabContentTag, attribut.Wert);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.tab" + attribut.Tab + " inhalt#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.tab" + attribut.Tab + " inhalt#$", visibilityFalse);
                    }

                    if (descWithTemplate.Contains(tabContentTagWithoutSpaces))
                    {
                        descWithTemplate = descWithTemplate.Replace(tabContentTagWithoutSpaces, attribut.Wert);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.tab" + attribut.Tab + "inhalt#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Attribut.tab" + attribut.Tab + "inhalt#$", visibilityFalse);
                    }
                }
            }

            #endregion
            #region Eigene Variables

            // Custom fields are skipped when their list is null. The image, link, attribute,
            // feature, cross-sell and property lists are read without such a check, so they must
            // not be null.
            if (artikel.EigeneFelder != null)
            {
                // Uses the same numbered slot scheme as the attributes, reading EigeneFelder[i -
                // 1].
                for (int i = 1; i < 100; ++i)
                {
                    string titelTemplateString = "$#EigenesFeld.Titel" + i + "#$";
                    string wertTemplateString = "$#EigenesFeld.Wert" + i + "#$";

                    if (descWithTemplate.Contains(titelTemplateString))
                    {
                        string titel = string.Empty;
                        string wert = string.Empty;
                        if (artikel.EigeneFelder.Count >= i && artikel.EigeneFelder[i - 1] != null)
                        {
                            titel = artikel.EigeneFelder[i - 1].Titel;
                            wert = artikel.EigeneFelder[i - 1].Wert;
                        }
                        descWithTemplate = descWithTemplate.Replace(titelTemplateString, titel);
                        descWithTemplate = descWithTemplate.Replace(wertTemplateString, wert);
                        if (titel.HasContent() || wert.HasContent())
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld" + i + "#$", visibilityTrue);
                        }
                        else
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld" + i + "#$", visibilityFalse);
                        }
                        if (titel.HasContent())
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Titel" + i + "#$", visibilityTrue);
                        }
                        else
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Titel" + i + "#$", visibilityFalse);
                        }
                        if (wert.HasContent())
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Wert" + i + "#$", visibilityTrue);
                        }
                        else
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Wert" + i + "#$", visibilityFalse);
                        }
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld" + i + "#$", visibilityFalse);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Titel" + i + "#$", visibilityFalse);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Wert" + i + "#$", visibilityFalse);
                    }

                    if (!descWithTemplate.Contains(wertTemplateString))
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld" + i + "#$", visibilityFalse);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Titel" + i + "#$", visibilityFalse);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Wert" + i + "#$", visibilityFalse);
                    }
                }

                // Named and tab placeholders for custom fields, built like the attribute ones but
                // with the EigenesFeld prefix.
                foreach (ArtikelAttribut eigenesFeld in artikel.EigeneFelder)
                {
                    string titelTemplateString = "$#EigenesFeld." + eigenesFeld.Titel + "#$";
                    string titelTemplateStringWithoutSpaces = "$#EigenesFeld." + eigenesFeld.Titel.Replace(" ", string.Empty) + "#$";

                    if (descWithTemplate.Contains(titelTemplateString))
                    {
                        descWithTemplate = descWithTemplate.Replace(titelTemplateString, eigenesFeld.Wert);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld." + eigenesFeld.Titel + "#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld." + eigenesFeld.Titel + "#$", visibilityFalse);
                    }

                    if (descWithTemplate.Contains(titelTemplateStringWithoutSpaces))
                    {
                        descWithTemplate = descWithTemplate.Replace(titelTemplateStringWithoutSpaces, eigenesFeld.Wert);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld." + eigenesFeld.Titel.Replace(" ", string.Empty) + "#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld." + eigenesFeld.Titel.Replace(" ", string.Empty) + "#$", visibilityFalse);
                    }


                    // Handle EigenesFeld Tabs
                    if (eigenesFeld.Tab > 0)
                    {
                        string tabNameTag = "$#EigenesFeld.tab" + eigenesFeld.Tab + " name#$";
                        string tabNameTagWithoutSpaces = "$#EigenesFeld.tab" + eigenesFeld.Tab + "name#$";

                        if (descWithTemplate.Contains(tabNameTag))
                        {
                            descWithTemplate = descWithTemplate.Replace(tabNameTag, eigenesFeld.Titel);
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + " name#$", visibilityTrue);
                        }
                        else
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + " name#$", visibilityFalse);
                        }

                        if (descWithTemplate.Contains(tabNameTagWithoutSpaces))
                        {
                            descWithTemplate = descWithTemplate.Replace(tabNameTagWithoutSpaces, eigenesFeld.Titel);
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + "name#$", visibilityTrue);
                        }
                        else
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + "name#$", visibilityFalse);
                        }


                        string tabContentTag = "$#EigenesFeld.tab" + eigenesFeld.Tab + " inhalt#$";
                        string tabContentTagWithoutSpaces = "$#EigenesFeld.tab" + eigenesFeld.Tab + "inhalt#$";

                        if (descWithTemplate.Contains(tabContentTag))
                        {
                            descWithTemplate = descWithTemplate.Replace(tabContentTag, eigenesFeld.Wert);
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + " inhalt#$", visibilityTrue);
                        }
                        else
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + " inhalt#$", visibilityFalse);
                        }

                        if (descWithTemplate.Contains(tabContentTagWithoutSpaces))
                        {
                            descWithTemplate = descWithTemplate.Replace(tabContentTagWithoutSpaces, eigenesFeld.Wert);
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + "inhalt#$", visibilityTrue);
                        }
                        else
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + "inhalt#$", visibilityFalse);
                        }
                    }
                }

                // Gleich nochmal v2 mit Fragezeichen!

                for (int i = 1; i < 100; ++i)
                {
                    // A second form of the same placeholders with literal question marks, such as
                    // "$?#?EigenesFeld?.Titel1#$". Contains and Replace compare plain text, so the
                    // question marks are not regex syntax here. The visibility tags it writes use
                    // the plain "$#Sichtbarkeit.EigenesFeld" names.
                    string titelTemplateString = "$?#?EigenesFeld?.Titel" + i + "#$";
                    string wertTemplateString = "$?#?EigenesFeld?.Wert" + i + "#$";

                    if (descWithTemplate.Contains(titelTemplateString))
                    {
                        string titel = string.Empty;
                        string wert = string.Empty;
                        if (artikel.EigeneFelder.Count >= i && artikel.EigeneFelder[i - 1] != null)
                        {
                            titel = artikel.EigeneFelder[i - 1].Titel;
                            wert = artikel.EigeneFelder[i - 1].Wert;
                        }
                        descWithTemplate = descWithTemplate.Replace(titelTemplateString, titel);
                        descWithTemplate = descWithTemplate.Replace(wertTemplateString, wert);
                        if (titel.HasContent() || wert.HasContent())
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld" + i + "#$", visibilityTrue);
                        }
                        else
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld" + i + "#$", visibilityFalse);
                        }
                        if (titel.HasContent())
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Titel" + i + "#$", visibilityTrue);
                        }
                        else
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Titel" + i + "#$", visibilityFalse);
                        }
                        if (wert.HasContent())
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Wert" + i + "#$", visibilityTrue);
                        }
                        else
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Wert" + i + "#$", visibilityFalse);
                        }
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld" + i + "#$", visibilityFalse);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Titel" + i + "#$", visibilityFalse);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Wert" + i + "#$", visibilityFalse);
                    }

                    if (!descWithTemplate.Contains(wertTemplateString))
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld" + i + "#$", visibilityFalse);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Titel" + i + "#$", visibilityFalse);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.Wert" + i + "#$", visibilityFalse);
                    }
                }

                foreach (ArtikelAttribut eigenesFeld in artikel.EigeneFelder)
                {
                    // Named and tab forms of the question-mark placeholders, such as
                    // "$?#?EigenesFeld?.Farbe#$" for a field titled "Farbe" or
                    // "$?#?EigenesFeld?.tab2 name#$" for Tab 2.
                    string titelTemplateString = "$?#?EigenesFeld?." + eigenesFeld.Titel + "#$";
                    string titelTemplateStringWithoutSpaces = "$?#?EigenesFeld?." + eigenesFeld.Titel.Replace(" ", string.Empty) + "#$";

                    if (descWithTemplate.Contains(titelTemplateString))
                    {
                        descWithTemplate = descWithTemplate.Replace(titelTemplateString, eigenesFeld.Wert);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld." + eigenesFeld.Titel + "#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld." + eigenesFeld.Titel + "#$", visibilityFalse);
                    }

                    if (descWithTemplate.Contains(titelTemplateStringWithoutSpaces))
                    {
                        descWithTemplate = descWithTemplate.Replace(titelTemplateStringWithoutSpaces, eigenesFeld.Wert);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld." + eigenesFeld.Titel.Replace(" ", string.Empty) + "#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld." + eigenesFeld.Titel.Replace(" ", string.Empty) + "#$", visibilityFalse);
                    }


                    // Handle EigenesFeld Tabs
                    if (eigenesFeld.Tab > 0)
                    {
                        string tabNameTag = "$?#?EigenesFeld?.tab" + eigenesFeld.Tab + " name#$";
                        string tabNameTagWithoutSpaces = "$?#?EigenesFeld?.tab" + eigenesFeld.Tab + "name#$";

                        if (descWithTemplate.Contains(tabNameTag))
                        {
                            descWithTemplate = descWithTemplate.Replace(tabNameTag, eigenesFeld.Titel);
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + " name#$", visibilityTrue);
                        }
                        else
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + " name#$", visibilityFalse);
                        }

                        if (descWithTemplate.Contains(tabNameTagWithoutSpaces))
                        {
                            descWithTemplate = descWithTemplate.Replace(tabNameTagWithoutSpaces, eigenesFeld.Titel);
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + "name#$", visibilityTrue);
                        }
                        else
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + "name#$", visibilityFalse);
                        }


                        string tabContentTag = "$?#?EigenesFeld?.tab" + eigenesFeld.Tab + " inhalt#$";
                        string tabContentTagWithoutSpaces = "$?#?EigenesFeld?.tab" + eigenesFeld.Tab + "inhalt#$";

                        if (descWithTemplate.Contains(tabContentTag))
                        {
                            descWithTemplate = descWithTemplate.Replace(tabContentTag, eigenesFeld.Wert);
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + " inhalt#$", visibilityTrue);
                        }
                        else
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + " inhalt#$", visibilityFalse);
                        }

                        if (descWithTemplate.Contains(tabContentTagWithoutSpaces))
                        {
                            descWithTemplate = descWithTemplate.Replace(tabContentTagWithoutSpaces, eigenesFeld.Wert);
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + "inhalt#$", visibilityTrue);
                        }
                        else
                        {
                            descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.EigenesFeld.tab" + eigenesFeld.Tab + "inhalt#$", visibilityFalse);
                        }
                    }
                }
            }

            #endregion
            #region Merkmal Variables

            // Features (ArtikelMerkmale) use the numbered and named schemes of the attributes,
            // without tab placeholders.
            for (int i = 1; i < 100; ++i)
            {
                string titelTemplateString = "$#Merkmal.Titel" + i + "#$";
                string wertTemplateString = "$#Merkmal.Wert" + i + "#$";

                if (descWithTemplate.Contains(titelTemplateString))
                {
                    string titel = string.Empty;
                    string wert = string.Empty;
                    if (artikel.ArtikelMerkmale.Count >= i && artikel.ArtikelMerkmale[i - 1] != null)
                    {
                        titel = artikel.ArtikelMerkmale[i - 1].Titel;
                        wert = artikel.ArtikelMerkmale[i - 1].Wert;
                    }
                    descWithTemplate = descWithTemplate.Replace(titelTemplateString, titel);
                    descWithTemplate = descWithTemplate.Replace(wertTemplateString, wert);
                    if (titel.HasContent() || wert.HasContent())
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal" + i + "#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal" + i + "#$", visibilityFalse);
                    }
                    if (titel.HasContent())
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal.Titel" + i + "#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal.Titel" + i + "#$", visibilityFalse);
                    }
                    if (wert.HasContent())
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal.Wert" + i + "#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal.Wert" + i + "#$", visibilityFalse);
                    }
                }
                else
                {
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal.Titel" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal.Wert" + i + "#$", visibilityFalse);
                }

                if (!descWithTemplate.Contains(wertTemplateString))
                {
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal.Titel" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal.Wert" + i + "#$", visibilityFalse);
                }
            }

            foreach (ArtikelAttribut merkmal in artikel.ArtikelMerkmale)
            {
                string titelTemplateString = "$#Merkmal." + merkmal.Titel + "#$";
                string titelTemplateStringWithoutSpaces = "$#Merkmal." + merkmal.Titel.Replace(" ", string.Empty) + "#$";

                if (descWithTemplate.Contains(titelTemplateString))
                {
                    descWithTemplate = descWithTemplate.Replace(titelTemplateString, merkmal.Wert);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal." + merkmal.Titel + "#$", visibilityTrue);
                }
                else
                {
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal." + merkmal.Titel + "#$", visibilityFalse);
                }

                if (descWithTemplate.Contains(titelTemplateStringWithoutSpaces))
                {
                    descWithTemplate = descWithTemplate.Replace(titelTemplateStringWithoutSpaces, merkmal.Wert);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal." + merkmal.Titel.Replace(" ", string.Empty) + "#$", visibilityTrue);
                }
                else
                {
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Merkmal." + merkmal.Titel.Replace(" ", string.Empty) + "#$", visibilityFalse);
                }
            }

            #endregion

            #region Querverkauf

            // Cross-sell slot i fills a placeholder such as "$#Cross.ArtNr1#$" with the article
            // number of ArtikelQuerverkaufe[i - 1]. Both visibility tags follow whether that
            // number has content.
            for (int i = 1; i < 100; ++i)
            {
                string artNrTemplateString = "$#Cross.ArtNr" + i + "#$";
                if (descWithTemplate.Contains(artNrTemplateString))
                {
                    string artNr = string.Empty;
                    if (artikel.ArtikelQuerverkaufe.Count >= i && artikel.ArtikelQuerverkaufe[i - 1] != null)
                    {
                        artNr = artikel.ArtikelQuerverkaufe[i - 1].ArtikelNummer;
                    }
                    descWithTemplate = descWithTemplate.Replace(artNrTemplateString, artNr);
                    if (artNr.HasContent())
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Cross" + i + "#$", visibilityTrue);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Cross.ArtNr" + i + "#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Cross" + i + "#$", visibilityFalse);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Cross.ArtNr" + i + "#$", visibilityFalse);
                    }
                }
                else
                {
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Cross" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Cross.ArtNr" + i + "#$", visibilityFalse);
                }
            }
            // Property name slots work the same way with EigenschaftenNamen, using the Name of
            // each entry.
            for (int i = 1; i < 100; ++i)
            {
                string nameTemplateString = "$#Eigenschaft.Name" + i + "#$";
                if (descWithTemplate.Contains(nameTemplateString))
                {
                    string name = string.Empty;
                    if (artikel.EigenschaftenNamen.Count >= i && artikel.EigenschaftenNamen[i - 1] != null)
                    {
                        name = artikel.EigenschaftenNamen[i - 1].Name;
                    }
                    descWithTemplate = descWithTemplate.Replace(nameTemplateString, name);
                    if (name.HasContent())
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Eigenschaft" + i + "#$", visibilityTrue);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Eigenschaft.Name" + i + "#$", visibilityTrue);
                    }
                    else
                    {
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Eigenschaft" + i + "#$", visibilityFalse);
                        descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Eigenschaft.Name" + i + "#$", visibilityFalse);
                    }
                }
                else
                {
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Eigenschaft" + i + "#$", visibilityFalse);
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit.Eigenschaft.Name" + i + "#$", visibilityFalse);
                }
            }
            #endregion

            #region TemplateVar Variables
            // Each Variable holds the complete placeholder text. Its visibility tag is built by
            // removing "$#" and adding the prefix "$#Sichtbarkeit.", so "$#Shop.Logo#$" gives
            // "$#Sichtbarkeit.Shop.Logo#$". These run after all built-in replacements, so a
            // variable named like a built-in placeholder finds it already filled.
            foreach (TemplateVar templateVar in TemplateVars)
            {
                if (descWithTemplate.Contains(templateVar.Variable))
                {
                    descWithTemplate = descWithTemplate.Replace(templateVar.Variable, templateVar.Wert);
                    // The tag shows whenever the placeholder is in the text. The value is not
                    // checked, so an empty Wert still shows its block.
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit." + templateVar.Variable.Replace("$#", string.Empty), visibilityTrue);
                }
                else
                {
                    descWithTemplate = descWithTemplate.Replace("$#Sichtbarkeit." + templateVar.Variable.Replace("$#", string.Empty), visibilityFalse);
                }
            }
            #endregion

            #region VisibilityTags

            try
            {
                // Any "$#Sichtbarkeit...#$" still present had no matching data above and is set to
                // display:none. The lazy group stops at the first "#$", so adjacent tags are
                // matched separately.
                var regex = new Regex(@"\$\#Sichtbarkeit(.+?)\#\$");
                // The match list comes from the string as it was before the loop, and reassigning
                // descWithTemplate does not change it. A tag that occurs twice is replaced
                // everywhere at its first match, so the second Replace finds nothing.
                foreach (Match match in regex.Matches(descWithTemplate))
                {
                    ExceptionUtils.DoCatched(new Action(() =>
                    {
                        descWithTemplate = descWithTemplate.Replace(match.Groups[0].Value, visibilityFalse);
                    }));
                }
            }
            catch { }

            try
            {
                // Does the same for the question-mark form "$?#Sichtbarkeit...#$".
                var regex = new Regex(@"\$\?\#Sichtbarkeit(.+?)\#\$");
                foreach (Match match in regex.Matches(descWithTemplate))
                {
                    ExceptionUtils.DoCatched(new Action(() =>
                    {
                        descWithTemplate = descWithTemplate.Replace(match.Groups[0].Value, visibilityFalse);
                    }));
                }
            }
            catch { }

            #endregion

            // remove all CR-LF
            descWithTemplate = descWithTemplate.Replace("\r\n", "");
            // Cleanup left-over Variables
            if (descWithTemplate.Contains("$#") && descWithTemplate.Contains("#$"))
            {
                // Removes any text between "$#" and the next "#$", whether or not it is a known
                // placeholder, so "a $#Text.Foo#$ b" becomes "a  b". CR-LF pairs are removed just
                // above, but "." does not match a bare "\n", so a span broken by a lone line feed
                // is kept.
                descWithTemplate = Regex.Replace(descWithTemplate, @"\$\#(.*?[^#$]?)\#\$", string.Empty);
            }

            if (descWithTemplate.Contains("$?#") && descWithTemplate.Contains("#$"))
            {
                // Removes leftovers of the question-mark form the same way, such as an unfilled
                // "$?#?EigenesFeld?.Titel5#$".
                descWithTemplate = Regex.Replace(descWithTemplate, @"\$\?\#(.*?[^#$]?)\#\$", string.Empty);
            }

            // The result holds only the body part of Code; text outside the body tags is not
            // included.
            return descWithTemplate;
        }
    }
}
