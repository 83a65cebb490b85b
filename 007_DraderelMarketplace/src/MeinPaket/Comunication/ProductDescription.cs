/*
 * Builds the productDescription sent to the marketplace from a warehouse Artikel, or for a variant
 * child from a VakoArtikel plus its parent Artikel. The variant constructor first runs the Artikel
 * constructor on the child. It then overwrites EAN, name, manufacturer and descriptions from the
 * child, merges the parent's attributes and features through AddAttributes, adds the child's
 * properties as variant attributes and sets a variant group code. Both paths clean the name,
 * shorten texts through TextUtils.Cut, and mark a non-new condition in the name, the long
 * description and a strict_B-Ware attribute. Most steps catch and log their own exceptions, so one
 * bad field does not stop the rest of the object from being filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Utils;
using Draderel.Wawi.JTL;

namespace Draderel.Marketplace.MeinPaket.Comunication
{
    [XmlType(TypeName = "productDescription")]
    public class ProductDescription
    {
        /// <summary>
        /// The identifying fields productId, ean, manufacturerName and manufacturerPN are written
        /// in the common namespace, while the remaining elements use the default namespace.
        /// </summary>
        [XmlElement(ElementName = "productId", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
        public string ProductId { get; set; }

        [XmlElement(ElementName = "ean", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common", IsNullable = false)]
        public string Ean { get; set; }

        [XmlElement(ElementName = "manufacturerName", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
        public string ManufacturerName { get; set; }

        [XmlElement(ElementName = "manufacturerPN", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
        public string ManufacturerProductNumber { get; set; }

        [XmlElement(ElementName = "variantGroupInfo")]
        public VariantGroupInfo VariantGroupInfo { get; set; }

        [XmlElement(ElementName = "name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "shortDescription")]
        public string ShortDescription { get; set; }

        [XmlElement(ElementName = "longDescription")]
        public string LongDescription { get; set; }

        /// <summary>
        /// Because the lists use XmlElement rather than XmlArray, each entry is written as a
        /// repeated sibling element with no wrapper, and a list left null produces no elements at
        /// all.
        /// </summary>
        [XmlElement(ElementName = "image")]
        public List<Image> Images { get; set; }

        [XmlElement(ElementName = "marketplaceCategory")]
        public Category MarketplaceCategory { get; set; }

        [XmlElement(ElementName = "shopCategory")]
        public Category ShopCategory { get; set; }

        [XmlElement(ElementName = "attribute")]
        public List<Attribute> Attributes { get; set; }

        [XmlElement(ElementName = "deletions")]
        public List<CategoryDeletion> CategoryDeletions { get; set; }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances when reading XML.
        /// </summary>
        public ProductDescription()
        {

        }

        /// <summary>
        /// The chained constructor runs first with the child cast to Artikel, so ProductId, images,
        /// category, the child's own attributes and possibly the condition attribute are already
        /// set when this body starts. Those values stay in place even if the chained constructor
        /// returned early.
        /// </summary>
        public ProductDescription(DatabaseConnector wawi, UShop shop, Artikel artikel, VakoArtikel vakoArtikel)
            : this(wawi, shop, (Artikel)vakoArtikel)
        {
            try
            {
                // Unlike the Artikel constructor, this step copies the child's EAN without cutting
                // it to 13 characters.
                if (vakoArtikel.Condition == Condition.New && TextUtils.HasContent(vakoArtikel.Ean))
                {
                    Ean = vakoArtikel.Ean;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }

            // The child's name is preferred, and the parent's name is used when the child's name
            // is empty. The name is cut to 100 with trailing points before the internal prefix
            // markers are removed.
            Name = TextUtils.Cut(TextUtils.HasContent(vakoArtikel.Name) ? vakoArtikel.Name : artikel.Name, 100, Points.Append);
            Name = Name.Replace(VakoArtikel.VariantPrefix, string.Empty);
            Name = Name.Replace(VakoArtikel.VakoPrefix, string.Empty);
            Name = Name.Replace(Artikel.ArticlePrefix, string.Empty);
            Name = Name.Replace(Artikel.EmulatedPrefix, string.Empty);
            Name = Name.Replace(Artikel.EmulatedVakoChilds, string.Empty);
            Name = Name.Replace(Artikel.RawPrefix, string.Empty);
            Name = Name.Trim();
            // If nothing is left after the prefixes are stripped, the constructor stops here,
            // leaving whatever the chained constructor set and skipping all variant-specific
            // fields.
            if (!TextUtils.HasContent(Name)) return;

            // A non-new child gets its condition text in front of the name. For example, "Kamera"
            // with condition text "B-Ware" becomes "B-Ware: Kamera".
            if (vakoArtikel.Condition != Condition.New)
            {
                Name = string.Format("{0}: {1}", vakoArtikel.ConditionText, Name);
            }

            try
            {
                // Here the manufacturer name is enough by itself; the MPN is added only when
                // present. The Artikel constructor instead requires both values.
                if (vakoArtikel.Condition == Condition.New && vakoArtikel.Hersteller != null && TextUtils.HasContent(vakoArtikel.Hersteller.Name, true))
                {
                    ManufacturerName = TextUtils.Cut(vakoArtikel.Hersteller.Name, 100, Points.Append);

                    if (TextUtils.HasContent(vakoArtikel.Mpn, true))
                    {
                        ManufacturerProductNumber = vakoArtikel.Mpn;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }

            // The short text pipeline first replaces br tags with spaces, then strips the
            // remaining HTML, replaces newlines, converts HTML-encoded characters and cuts the
            // result to 200. This order lets line breaks separate words instead of gluing them
            // together.
            if (TextUtils.HasContent(vakoArtikel.KurzBeschreibung, true))
            {
                ShortDescription = TextUtils.Cut(
                    HtmlUtils.convertHtmlEncoded(
                        HtmlUtils.ReplaceNewLine(
                            HtmlUtils.StripHtml(
                                HtmlUtils.ReplaceBr(vakoArtikel.KurzBeschreibung, " "), false
                            )
                        )
                    ), 200, Points.Append);

                // The long description keeps its HTML and is cut to 4000. When Beschreibung is
                // empty, the BeschreibungFolgt placeholder is used. A failure inside DoCatched is
                // passed with Log.LogLevel.Nothing.
                ExceptionUtils.DoCatched(() =>
                    LongDescription = TextUtils.Cut(TextUtils.HasContent(vakoArtikel.Beschreibung, true) ? vakoArtikel.Beschreibung : Constants.BeschreibungFolgt, 4000, Points.Append),
                    false, Log.LogLevel.Nothing
                );
            }
            else
            {
                // Without a short description, the short text is derived from Beschreibung, but
                // only if something remains after the HTML is stripped. Otherwise the
                // KurzBeschreibungFolgt placeholder is used.
                ShortDescription = TextUtils.HasContent(HtmlUtils.StripHtml(vakoArtikel.Beschreibung, false), true) ? TextUtils.Cut(
                    HtmlUtils.convertHtmlEncoded(
                        HtmlUtils.ReplaceNewLine(
                            HtmlUtils.StripHtml(
                                HtmlUtils.ReplaceBr(vakoArtikel.Beschreibung, " "), false
                            )
                        )
                    ), 200, Points.Append)
                : Constants.KurzBeschreibungFolgt;

                ExceptionUtils.DoCatched(() =>
                    LongDescription = TextUtils.Cut(TextUtils.HasContent(vakoArtikel.Beschreibung, true) ? vakoArtikel.Beschreibung : Constants.BeschreibungFolgt, 4000, Points.Append),
                    false, Log.LogLevel.Nothing
                );
            }

            // The condition header goes in front of the long description, separated by a blank
            // line, and the combined text is cut again to 4000.
            if (vakoArtikel.Condition != Condition.New)
            {
                LongDescription = TextUtils.Cut(string.Format("Zustand: {0}", vakoArtikel.ConditionText) + Environment.NewLine + Environment.NewLine + LongDescription, 4000, Points.Append);
            }

            // This passes the parent article, so the parent's attributes and features are merged
            // into the list. Names already present from the child are skipped.
            AddAttributes(artikel);
            if (vakoArtikel.Condition != Condition.New)
            {
                try
                {
                    if (Attributes == null)
                        Attributes = new List<Attribute>();

                    // Damaged_Product maps to "Demoware", Damaged_Packing to "Verpackungsschäden",
                    // Refurbished to "Refurbished", and any other non-new condition to "B-Ware".
                    Attribute b = new Attribute
                    {
                        Code = "strict_B-Ware",
                        Name = "Zustand",
                        Value = vakoArtikel.Condition == Condition.Damaged_Product ? "Demoware" :
                                vakoArtikel.Condition == Condition.Damaged_Packing ? "Verpackungsschäden" :
                                vakoArtikel.Condition == Condition.Refurbished ? "Refurbished" : "B-Ware"
                    };
                    // The chained constructor has already added a strict_B-Ware entry for a
                    // non-new child, so this check keeps just one entry with that code.
                    if (!Attributes.Any(a => a.Code == b.Code))
                        Attributes.Add(b);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }
            }

            // The child's properties become variant attributes that use the property name as code.
            // Null entries and entries without a value are logged and skipped, and entries here
            // are not checked for duplicates.
            foreach (var wertEigenschaft in vakoArtikel.Eigenschaften)
            {
                try
                {
                    if (Attributes == null)
                        Attributes = new List<Attribute>();

                    if (wertEigenschaft == null)
                    {
                        Log.Warning("wertEigenschaft is null");
                        continue;
                    }

                    if (wertEigenschaft.Wert == null)
                    {
                        Log.Warning("wertEigenschaft.Wert is null");
                        continue;
                    }

                    if(TextUtils.HasContent(wertEigenschaft.Name) && TextUtils.HasContent(wertEigenschaft.Wert.Wert))
                    {
                        try
                        {
                            Attribute at = new Attribute
                            {
                                Code = wertEigenschaft.Name,
                                Variant = true,
                                Name = TextUtils.Cut(wertEigenschaft.Name, 100, Points.Append),
                                Value = TextUtils.Cut(wertEigenschaft.Wert.Wert, 100, Points.Append),
                            };
                            Attributes.Add(at);
                        }
                        catch(Exception ex)
                        {
                            Log.Warning(ex);
                        }
                    }
                    else
                        Log.Warning("wertEigenschaft.Name or wertEigenschaft.Wert.Wert is null");
                    
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }
            }
            try
            {
                // The group code comes from the parent: its WawiId when positive, otherwise its
                // ShopId. For example, WawiId 42 gives "variantgroup-42", and WawiId 0 with ShopId
                // "A7" gives "variantgroup-A7".
                VariantGroupInfo info = new VariantGroupInfo
                {
                    Code = $"variantgroup-{(artikel.WawiId > 0 ? artikel.WawiId.ToString() : artikel.ShopId)}"
                };
                this.VariantGroupInfo = info;
            }
            catch (Exception ex)
            {
                Log.Warning("Problems on creating variantGroupInfo");
                Log.Warning(ex);
            }
        }

        /// <summary>
        /// This constructor builds the description for a plain article and is also the first step
        /// of the variant constructor.
        /// </summary>
        public ProductDescription(DatabaseConnector wawi, UShop shop, Artikel artikel)
        {
            // The shop id is cut to 100 and is set before the name check, so it is present even
            // when the constructor returns early.
            ProductId = TextUtils.Cut(artikel.ShopId, 100);
            try
            {
                if (artikel.Condition == Condition.New && TextUtils.HasContent(artikel.Ean))
                {
                    // The EAN is sent only for new articles and is cut to 13 characters.
                    Ean = TextUtils.Cut(artikel.Ean, 13);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }

            // The internal prefix markers are removed from the cut name and the result is trimmed.
            // An empty result ends the constructor.
            Name = TextUtils.Cut(artikel.Name, 100, Points.Append);
            Name = Name.Replace(VakoArtikel.VariantPrefix, string.Empty);
            Name = Name.Replace(VakoArtikel.VakoPrefix, string.Empty);
            Name = Name.Replace(Artikel.ArticlePrefix, string.Empty);
            Name = Name.Replace(Artikel.EmulatedPrefix, string.Empty);
            Name = Name.Replace(Artikel.EmulatedVakoChilds, string.Empty);
            Name = Name.Replace(Artikel.RawPrefix, string.Empty);
            Name = Name.Trim();
            if (!TextUtils.HasContent(Name)) return;

            if (artikel.Condition != Condition.New)
            {
                Name = string.Format("{0}: {1}", artikel.ConditionText, Name);
            }

            try
            {
                // The manufacturer name and MPN are both sent only when the article is new and
                // both have content.
                if (artikel.Condition == Condition.New && artikel.Hersteller != null && TextUtils.HasContent(artikel.Mpn) && TextUtils.HasContent(artikel.Hersteller.Name))
                {
                    ManufacturerName = TextUtils.Cut(artikel.Hersteller.Name, 100, Points.Append);
                    ManufacturerProductNumber = TextUtils.Cut(artikel.Mpn, 100, Points.Append);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }

            if (TextUtils.HasContent(artikel.KurzBeschreibung))
            {
                ShortDescription = TextUtils.Cut(
                    HtmlUtils.convertHtmlEncoded(
                        HtmlUtils.ReplaceNewLine(
                            HtmlUtils.StripHtml(
                                HtmlUtils.ReplaceBr(artikel.KurzBeschreibung, " "), false
                            )
                        )
                    ),  200, Points.Append);
                ExceptionUtils.DoCatched(() =>
                    LongDescription = TextUtils.Cut(TextUtils.HasContent(artikel.Beschreibung) ? artikel.Beschreibung : Constants.BeschreibungFolgt, 4000, Points.Append),
                    false, Log.LogLevel.Nothing
                );
            }
            else
            {
                ShortDescription = TextUtils.HasContent(HtmlUtils.StripHtml(artikel.Beschreibung, false)) ? TextUtils.Cut(
                    HtmlUtils.convertHtmlEncoded(
                        HtmlUtils.ReplaceNewLine(
                            HtmlUtils.StripHtml(
                                HtmlUtils.ReplaceBr(artikel.Beschreibung, " "), false
                            )
                        )
                    ),  200, Points.Append)
                : Constants.KurzBeschreibungFolgt;
                ExceptionUtils.DoCatched(() =>
                    LongDescription = TextUtils.Cut(TextUtils.HasContent(artikel.Beschreibung) ? artikel.Beschreibung : Constants.BeschreibungFolgt, 4000, Points.Append)
                    , false, Log.LogLevel.Nothing);
            }

            if (artikel.Condition != Condition.New)
            {
                LongDescription = TextUtils.Cut(
                    string.Format("Zustand: {0}", artikel.ConditionText) + Environment.NewLine + Environment.NewLine + LongDescription, 4000, Points.Append
                );
            }

            // The portal id becomes the marketplace category code. Without it, no
            // marketplaceCategory element is written.
            if (TextUtils.HasContent(artikel.PortalId))
            {
                MarketplaceCategory = new Category
                {
                    Code = artikel.PortalId
                };
            }

            // The image list is always created here, even if no image qualifies.
            if (Images == null)
                Images = new List<Image>();

            try
            {
                // attachCount counts only the images that were added. The check after each add
                // stops the loop once the count reaches MAXIMUMIMAGECOUNT.
                int attachCount = 0;
                foreach (var artikelBild in artikel.ArtikelBilder)
                {
                    if (attachCount > UploadRequest.MAXIMUMIMAGECOUNT)
                        break;

                    // An image is taken only if JtlConnector reports it, its URL is non-empty and
                    // at most 512 characters long, and its URL is not already in the list.
                    if (JtlConnector.HasImage(wawi, shop, artikel, artikelBild) &&
                        TextUtils.HasContent(artikelBild.Url) &&
                        artikelBild.Url.Length <= 512 &&
                        !Images.Any(image => image.Url.Equals(artikelBild.Url)))
                    {
                        // The caption is the image description, or an empty string if there is
                        // none, followed by the current time in parentheses.
                        Images.Add(new Image
                        {
                            Caption = string.Format("{0} ({1})", artikelBild.Beschreibung ?? "", DateTime.Now.ToString("yy-mm-dd.MM.yyyy hh:mm:ss")),
                            Url = artikelBild.Url
                        });
                        attachCount++;
                        if (attachCount >= UploadRequest.MAXIMUMIMAGECOUNT)
                            break;
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
            
            // This call merges the article's own attributes and features, then a non-new article
            // gets the strict_B-Ware condition attribute.
            AddAttributes(artikel);
            if (artikel.Condition != Condition.New)
            {
                try
                {
                    if (Attributes == null)
                        Attributes = new List<Attribute>();

                    Attribute b = new Attribute
                    {
                        Code = "strict_B-Ware",
                        Name = "Zustand",
                        Value = artikel.Condition == Condition.Damaged_Product ? "Demoware" :
                                artikel.Condition == Condition.Damaged_Packing ? "Verpackungsschäden" :
                                artikel.Condition == Condition.Refurbished ? "Refurbished" : "B-Ware"
                    };
                    // No duplicate check is made here. The variant constructor relies on its own
                    // check to avoid adding this code a second time.
                    Attributes.Add(b);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }
            }
        }

        /// <summary>
        /// Adds article attributes first and features second, with HTML stripped from both title
        /// and value and each cut to 100. Entries are deduplicated by name, so the first one seen
        /// wins and attributes take precedence over features with the same title. Each entry has
        /// its own try block, so one failing entry does not stop the rest, and the outer catch logs
        /// a failure while enumerating.
        /// </summary>
        private void AddAttributes(Artikel artikel)
        {
            try
            {
                foreach (var artikelAttribut in artikel.ArtikelAttribute)
                {
                    try
                    {
                        if (Attributes == null)
                            Attributes = new List<Attribute>();

                        // Entries whose title or value is empty are skipped without any log
                        // message.
                        if (TextUtils.HasContent(artikelAttribut.Titel) && TextUtils.HasContent(artikelAttribut.Wert))
                        {
                            var attribute = new Attribute
                            {
                                Code = artikelAttribut.ShopId,
                                Name = TextUtils.Cut(HtmlUtils.StripHtml(artikelAttribut.Titel), 100, Points.Append),
                                Value = TextUtils.Cut(HtmlUtils.StripHtml(artikelAttribut.Wert), 100, Points.Append),
                            };
                            if (!Attributes.Any(attributes => attributes.Name.Equals(attribute.Name)))
                                Attributes.Add(attribute);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex);
                    }
                }

                // Features follow the same rules as the attributes above. They use their ShopId as
                // code and are skipped when their name is already present.
                foreach (var artikelMerkmal in artikel.ArtikelMerkmale)
                {
                    try
                    {
                        if (Attributes == null)
                            Attributes = new List<Attribute>();

                        if (TextUtils.HasContent(artikelMerkmal.Titel) && TextUtils.HasContent(artikelMerkmal.Wert))
                        {
                            var attribute = new Attribute
                            {
                                Code = artikelMerkmal.ShopId,
                                Name = TextUtils.Cut(HtmlUtils.StripHtml(artikelMerkmal.Titel), 100, Points.Append),
                                Value = TextUtils.Cut(HtmlUtils.StripHtml(artikelMerkmal.Wert), 100, Points.Append),
                            };
                            if (!Attributes.Any(attributes => attributes.Name.Equals(attribute.Name)))
                                Attributes.Add(attribute);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }
    }
}
