using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Comunication
{
    /// <summary>
    /// A shop category in an upload, and in answers and downloads: its code (the Kategorie's
    /// ShopId) as attribute, name, short description and parent code.
    /// </summary>
    [XmlType(TypeName = "category")]
    public class Category
    {
        [XmlAttribute(AttributeName = "code")]
        public string Code { get; set; }

        [XmlElement(ElementName = "name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "shortDescription")]
        public string ShortDescription { get; set; }

        [XmlElement(ElementName = "parent")]
        public CategoryDeletion Parent { get; set; }

        public Category()
        {
        }

        /// <summary>
        /// Name and description are cut to 100 characters; a top category has no parent.
        /// </summary>
        public Category(Kategorie kategorie)
        {
            Code = kategorie.ShopId;
            Name = TextUtils.Cut(kategorie.Name, 100);
            ShortDescription = TextUtils.Cut(kategorie.Beschreibung, 100);
            if (kategorie.OberKategorie != null && TextUtils.HasContent(kategorie.OberKategorie.ShopId))
            {
                Parent = new CategoryDeletion { Code = kategorie.OberKategorie.ShopId };
            }
        }

        public Kategorie ToKategorie()
        {
            return new Kategorie { ShopId = Code };
        }
    }

    /// <summary>
    /// A category named by its code only: a deletion, or the parent of a category.
    /// </summary>
    [XmlType(TypeName = "categoryDeletion")]
    public class CategoryDeletion
    {
        [XmlAttribute(AttributeName = "code")]
        public string Code { get; set; }

        public CategoryDeletion()
        {
        }

        public CategoryDeletion(Kategorie kategorie)
        {
            Code = kategorie.ShopId;
        }
    }

    /// <summary>
    /// A product to delete, by its productId.
    /// </summary>
    [XmlType(TypeName = "productDeletion")]
    public class ProductDeletion
    {
        [XmlElement(ElementName = "productId", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
        public string ProductId { get; set; }

        public ProductDeletion()
        {
        }

        public ProductDeletion(Artikel artikel)
        {
            ProductId = artikel.ShopId;
        }
    }

    /// <summary>
    /// The deletions of an upload: products and categories.
    /// </summary>
    public class Deletions
    {
        [XmlElement(ElementName = "productDeletion")]
        public List<ProductDeletion> ProductDeletion { get; set; }

        [XmlElement(ElementName = "categoryDeletion")]
        public List<CategoryDeletion> CategoryDeletions { get; set; }
    }

    /// <summary>
    /// The base price of an offer: the price for one base unit (price / volume).
    /// </summary>
    [XmlType(TypeName = "unitprice")]
    public class UnitPrice
    {
        [XmlElement(ElementName = "unit")]
        public string Unit { get; set; }

        [XmlIgnore]
        public double Price { get; set; }

        [XmlElement(ElementName = "price")]
        public string PriceFormatted
        {
            get => Price.ToString("0.00", CultureInfo.InvariantCulture);
            set => Price = TextUtils.CatchParseErrors(value, v => double.Parse(v, CultureInfo.InvariantCulture), 0d);
        }

        /// <summary>
        /// Null (no element) when the article has no base price or its volume is not above 0.
        /// For example 2.50 for 0.5 l gives 5.00 per l.
        /// </summary>
        public static UnitPrice Create(Grundpreis grundpreis, double price)
        {
            if (grundpreis == null || grundpreis.Volume <= 0)
            {
                return null;
            }
            return new UnitPrice
            {
                Unit = grundpreis.Unit.ToString(),
                Price = Math.Round(price / grundpreis.Volume, 2, MidpointRounding.AwayFromZero)
            };
        }
    }

    /// <summary>
    /// The price and delivery cost of an offer for one country.
    /// </summary>
    [XmlType(TypeName = "internationalPrice")]
    public class InternationalPrice
    {
        [XmlElement(ElementName = "productId", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
        public string ProductId { get; set; }

        [XmlElement(ElementName = "country")]
        public string Country { get; set; }

        [XmlElement(ElementName = "price")]
        public string PriceFormatted { get; set; }

        [XmlElement(ElementName = "deliveryCost")]
        public Price DeliveryCost { get; set; }

        public InternationalPrice()
        {
        }

        public InternationalPrice(ProductOffer offer, string country, double deliveryCost)
        {
            ProductId = offer.ProductId;
            Country = country;
            PriceFormatted = offer.PriceFormatted;
            DeliveryCost = new Price { Value = deliveryCost };
        }
    }

    /// <summary>
    /// The answer to an upload: one confirmation per accepted and one error per refused element.
    /// </summary>
    [XmlRoot(ElementName = "uploadResponse", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/products")]
    public class UploadResponse
    {
        [XmlElement(ElementName = "confirmation")]
        public List<UploadConfirmation> Confirmations { get; set; } = new List<UploadConfirmation>();

        [XmlElement(ElementName = "error")]
        public List<UploadError> Errors { get; set; } = new List<UploadError>();
    }

    /// <summary>
    /// An accepted element; the one that is set says which.
    /// </summary>
    public class UploadConfirmation
    {
        [XmlElement(ElementName = "productOffer")]
        public ProductOffer ProductOffer { get; set; }

        [XmlElement(ElementName = "category")]
        public Category Category { get; set; }

        [XmlElement(ElementName = "productDeletion")]
        public ProductDeletion ProductDeletion { get; set; }

        [XmlElement(ElementName = "categoryDeletion")]
        public CategoryDeletion CategoryDeletion { get; set; }
    }

    /// <summary>
    /// A refused element with the marketplace's error id, code and message.
    /// </summary>
    public class UploadError
    {
        [XmlElement(ElementName = "errorId")]
        public int ErrorId { get; set; }

        [XmlElement(ElementName = "errorCode")]
        public string ErrorCode { get; set; }

        [XmlElement(ElementName = "errorMessage")]
        public string ErrorMessage { get; set; }

        [XmlElement(ElementName = "productDescription")]
        public ProductDescription ProductDescription { get; set; }

        [XmlElement(ElementName = "productOffer")]
        public ProductOffer ProductOffer { get; set; }

        [XmlElement(ElementName = "category")]
        public Category Category { get; set; }

        [XmlElement(ElementName = "productDeletion")]
        public ProductDeletion ProductDeletion { get; set; }

        [XmlElement(ElementName = "categoryDeletion")]
        public CategoryDeletion CategoryDeletion { get; set; }
    }
}
