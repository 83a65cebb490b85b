/*
 * Turns one Icecat product XML reply into a status and, for a found product, a filled
 * IcecatProduct. All parsing happens in the constructor, so Success and Result are fixed once it
 * returns. IcecatProduct, Gallery and Feature are plain holders that only this constructor fills
 * here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Draderel.Common.Logging;

namespace Draderel.Addon.Katalogdaten.icecat
{
    /// <summary>
    /// Reads Icecat's product XML (output=productxml): Success is the Code attribute of the Product
    /// element (1 found, -1 no data); a missing or unreadable reply is NoData. Result is set only
    /// for a found product. Picture sizes stay strings as the reply gives them (bytes).
    /// </summary>
    public class IcecatResponse
    {
        public IcecatResponse(string response)
        {
            // Set first so that every early return below leaves the status at NoData.
            Success = SuccessValue.NoData;
            if (string.IsNullOrEmpty(response))
                return;

            XElement product;
            try
            {
                // Descendants finds a Product element at any depth, and only the first one is
                // read.
                product = XDocument.Parse(response).Descendants("Product").FirstOrDefault();
            }
            catch (Exception ex)
            {
                // A parse error is logged as a warning and not rethrown, so Result stays null.
                Log.Warning(ex.Message);
                return;
            }

            // Code is compared as a string, so a missing attribute, "-1" or any other text all
            // leave NoData.
            if (product == null || (string)product.Attribute("Code") != "1")
                return;

            // May be null when the product has no description element; the description fields
            // below use ?. to handle that.
            XElement description = product.Element("ProductDescription");
            // Casting a missing attribute to string gives null, so absent pictures and names stay
            // null. EAN is the first non-empty EAN attribute among the EANCode children, or null
            // if there is none. The gallery and feature lists are never null, only empty, and a
            // feature lacking either a name or a value is dropped.
            Result = new IcecatProduct
            {
                ProdId = (string)product.Attribute("Prod_id"),
                Name = (string)product.Attribute("Name"),
                Title = (string)product.Attribute("Title"),
                EAN = product.Elements("EANCode").Select(e => (string)e.Attribute("EAN")).FirstOrDefault(e => !string.IsNullOrEmpty(e)),
                HighPic = (string)product.Attribute("HighPic"),
                HighPicSize = (string)product.Attribute("HighPicSize"),
                Pic500x500 = (string)product.Attribute("Pic500x500"),
                Pic500x500Size = (string)product.Attribute("Pic500x500Size"),
                LowPic = (string)product.Attribute("LowPic"),
                LowPicSize = (string)product.Attribute("LowPicSize"),
                ThumbPic = (string)product.Attribute("ThumbPic"),
                ThumbPicSize = (string)product.Attribute("ThumbPicSize"),
                // Missing descriptions read as empty, so appending them changes nothing.
                LongDesc = (string)description?.Attribute("LongDesc") ?? string.Empty,
                ShortDesc = (string)description?.Attribute("ShortDesc") ?? string.Empty,
                ProductGallery = product.Elements("ProductGallery").Elements("ProductPicture").Select(p => new Gallery
                {
                    Pic = (string)p.Attribute("Pic"),
                    Size = (string)p.Attribute("Size"),
                    Pic500x500 = (string)p.Attribute("Pic500x500"),
                    Pic500x500Size = (string)p.Attribute("Pic500x500Size"),
                    LowPic = (string)p.Attribute("LowPic"),
                    LowSize = (string)p.Attribute("LowSize"),
                    ThumbPic = (string)p.Attribute("ThumbPic"),
                    ThumbSize = (string)p.Attribute("ThumbSize")
                }).ToList(),
                // Each feature: its name (Feature/Name/@Value) and the value as presented.
                ProductFeature = product.Elements("ProductFeature").Select(f => new Feature
                {
                    Key = (string)f.Element("Feature")?.Element("Name")?.Attribute("Value"),
                    Value = (string)f.Attribute("Presentation_Value")
                }).Where(f => !string.IsNullOrEmpty(f.Key) && !string.IsNullOrEmpty(f.Value)).ToList()
            };
            // Reached only after Result has been filled, so Success always comes with a product.
            Success = SuccessValue.Success;
        }

        public SuccessValue Success { get; private set; }

        public IcecatProduct Result { get; private set; }
    }

    /// <summary>
    /// Picture sizes are kept as the strings the reply gives, not parsed into numbers.
    /// </summary>
    public class IcecatProduct
    {
        public string ProdId { get; set; }

        public string EAN { get; set; }

        public string Name { get; set; }

        public string Title { get; set; }

        public string LongDesc { get; set; }

        public string ShortDesc { get; set; }

        public string HighPic { get; set; }

        public string HighPicSize { get; set; }

        public string Pic500x500 { get; set; }

        public string Pic500x500Size { get; set; }

        public string LowPic { get; set; }

        public string LowPicSize { get; set; }

        public string ThumbPic { get; set; }

        public string ThumbPicSize { get; set; }

        public List<Gallery> ProductGallery { get; set; }

        public List<Feature> ProductFeature { get; set; }
    }

    /// <summary>
    /// One ProductPicture of the gallery. The size property names (Size, LowSize, ThumbSize) follow
    /// the reply's attribute names.
    /// </summary>
    public class Gallery
    {
        public string Pic { get; set; }

        public string Size { get; set; }

        public string Pic500x500 { get; set; }

        public string Pic500x500Size { get; set; }

        public string LowPic { get; set; }

        public string LowSize { get; set; }

        public string ThumbPic { get; set; }

        public string ThumbSize { get; set; }
    }

    /// <summary>
    /// When built by IcecatResponse, both Key and Value are non-empty.
    /// </summary>
    public class Feature
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
