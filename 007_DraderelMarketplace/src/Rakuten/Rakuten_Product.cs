/*
 * Newtonsoft.Json data classes whose attributes bind Rakuten JSON field names to C# properties,
 * covering order items, coupons, products with images and variants, attributes and categories. The
 * conversion methods turn these objects into the Draderel.Interface models Artikel,
 * ArtikelAttribut, ArtikelBild and Kategorie by copying ids and text fields.
 * RakutenProduct.ToArtikel calls RakutenImage.ToArtikelBild once per image, so the image mapping
 * follows the product mapping.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using Draderel.Interface;

namespace Draderel.Marketplace.Rakuten
{
    /// <summary>
    /// Holds the "item" array of a response; Item stays null if the JSON has no "item" key.
    /// </summary>
    public class RakutenItems
    {
        [JsonProperty(PropertyName = "item")]
        public List<RakutenItem> Item { get; set; }
    }

    public class RakutenItem
    {
        [JsonProperty(PropertyName = "item_id")]
        public string ItemId { get; set; }

        [JsonProperty(PropertyName = "product_id")]
        public string ProductId { get; set; }

        [JsonProperty(PropertyName = "variant_id")]
        public string VariantId { get; set; }

        [JsonProperty(PropertyName = "product_art_no")]
        public string ProductArtNo { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "name_add")]
        public string NameAdd { get; set; }

        [JsonProperty(PropertyName = "qty")]
        public int Qty { get; set; }

        /// <summary>
        /// Unit price is bound to Preis and the line total to PreisSum, both read as given; neither
        /// is computed from Qty here.
        /// </summary>
        [JsonProperty(PropertyName = "price")]
        public double Preis { get; set; }

        [JsonProperty(PropertyName = "price_sum")]
        public double PreisSum { get; set; }

        [JsonProperty(PropertyName = "tax")]
        public int Tax { get; set; }
    }

    public class RakutenCoupon
    {
        [JsonProperty(PropertyName = "coupon_id")]
        public string CouponId { get; set; }

        [JsonProperty(PropertyName = "total")]
        public double Total { get; set; }

        [JsonProperty(PropertyName = "code")]
        public string Code { get; set; }

        [JsonProperty(PropertyName = "comment")]
        public string Comment { get; set; }
    }

    public class RakutenProducts
    {
        /// <summary>
        /// Paging is bound as a list, so the JSON "paging" value must be an array for these classes
        /// to deserialize.
        /// </summary>
        [JsonProperty(PropertyName = "paging")]
        public List<RakutenPaging> Paging { get; set; }

        [JsonProperty(PropertyName = "product")]
        public List<RakutenProduct> Products { get; set; }
    }

    public class RakutenProduct
    {
        [JsonProperty(PropertyName = "product_id")]
        public string ProductId { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "images")]
        public RakutenImages Images { get; set; }

        [JsonProperty(PropertyName = "variants")]
        public RakutenVariants Variants { get; set; }

        /// <summary>
        /// Only ShopId, Name and the image list are copied; Variants are not carried over and all
        /// other Artikel fields keep their defaults.
        /// </summary>
        public Artikel ToArtikel()
        {
            Artikel a = new Artikel();
            a.ShopId = this.ProductId;
            a.Name = this.Name;
            // A missing "images" object or a missing "image" array both give an empty list instead
            // of null. For example, a product whose JSON has no "images" key yields ArtikelBilder
            // with Count 0.
            a.ArtikelBilder = this.Images != null && this.Images.Images != null ?
                this.Images.Images.Select(image => image.ToArtikelBild()).ToList() : new List<ArtikelBild>();
            return a;
        }
    }

    public class RakutenAttributes
    {
        [JsonProperty(PropertyName = "attribute")]
        public List<RakutenAttribut> Attributes { get; set; }
    }

    public class RakutenAttribut
    {
        [JsonProperty(PropertyName = "attribute_id")]
        public string AttributeId { get; set; }

        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }

        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }

        /// <summary>
        /// Copies id, title and value into ShopId, Titel and Wert with no checks, so null JSON
        /// values stay null.
        /// </summary>
        public ArtikelAttribut ToArtikelAttribut()
        {
            ArtikelAttribut a = new ArtikelAttribut();
            a.ShopId = this.AttributeId;
            a.Titel = this.Title;
            a.Wert = this.Value;
            return a;
        }
    }

    /// <summary>
    /// Groups the "variant" array under one shared Label; no conversion method uses it.
    /// </summary>
    public class RakutenVariants
    {
        [JsonProperty(PropertyName = "label")]
        public string Label { get; set; }

        [JsonProperty(PropertyName = "variant")]
        public List<RakutenVariant> Variant { get; set; }
    }

    public class RakutenVariant
    {
        [JsonProperty(PropertyName = "variant_id")]
        public string VariantId { get; set; }

        [JsonProperty(PropertyName = "variant_art_no")]
        public string VariantArtNo { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
    }

    public class RakutenImages
    {
        [JsonProperty(PropertyName = "image")]
        public List<RakutenImage> Images { get; set; }
    }

    public class RakutenImage
    {
        /// <summary>
        /// This property holds the "image_id" value even though it is named ProductId, and
        /// ToArtikelBild writes it to ShopId.
        /// </summary>
        [JsonProperty(PropertyName = "image_id")]
        public string ProductId { get; set; }

        [JsonProperty(PropertyName = "comment")]
        public string Comment { get; set; }

        /// <summary>
        /// The image comment becomes Beschreibung; nothing else on ArtikelBild is set.
        /// </summary>
        public ArtikelBild ToArtikelBild()
        {
            ArtikelBild a = new ArtikelBild();
            a.ShopId = this.ProductId;
            a.Beschreibung = this.Comment;
            return a;
        }
    }

    public class RakutenCategories
    {
        [JsonProperty(PropertyName = "paging")]
        public List<RakutenPaging> Paging { get; set; }

        [JsonProperty(PropertyName = "category")]
        public List<RakutenCategory> Categories { get; set; }
    }

    public class RakutenCategory
    {
        /// <summary>
        /// Only the shop category id is bound, so the JSON's other category fields are ignored.
        /// </summary>
        [JsonProperty(PropertyName = "shop_category_id")]
        public string CategoryId { get; set; }

        /// <summary>
        /// The Kategorie gets only ShopId; every other field keeps its default.
        /// </summary>
        public Kategorie ToKategorie()
        {
            Kategorie k = new Kategorie();
            k.ShopId = this.CategoryId;
            return k;
        }
    }
}
