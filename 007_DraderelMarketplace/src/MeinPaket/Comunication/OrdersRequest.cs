/*
 * Builds the order query sent to the marketplace and maps returned order data onto the program's
 * article and address types. An OrdersRequest carries a header and one or more filter blocks. Each
 * block asks either for a date range and status or for a single order id, and fields left unset
 * stay null and are omitted from the XML. The helper extensions copy an order entry into an
 * article and convert a marketplace address, rewriting Packstation deliveries into street, house
 * number and note fields.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using System.Xml.Serialization;
using Draderel.Common.Settings.Access;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Comunication
{
  [XmlRoot(ElementName = "queryRequest", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/orders")]
  public class OrdersRequest
  {
    public OrdersRequest()
    { }

    public OrdersRequest(MeinPaketAccess access)
    {
      Header = new Header(access);
    }

    [XmlElement(ElementName = "header", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
    public Header Header { get; set; }

    [XmlElement(ElementName = "orders")]
    public List<Orders> Orders { get; set; }

    /// <summary>
    /// The date-range filter leaves OrderIds null, so no orderIds element is written.
    /// </summary>
    public void Add(bool getEmail, bool additionalInfos, DateTime dateFrom, DateTime dateTo, string orderStatus)
    {
      if (Orders == null)
      {
        Orders = new List<Orders>();
      }

      Orders.Add(new Orders
      {
        GetEmail = getEmail,
        AdditionalInfos = additionalInfos,
        DateFrom = dateFrom,
        DateTo = dateTo,
        OrderStatus = orderStatus
      });
    }

    /// <summary>
    /// The id filter leaves DateFrom and DateTo null, so their formatted properties return null and
    /// those elements are not written.
    /// </summary>
    public void Add(bool getEmail, bool additionalInfos, string orderId)
    {
      if (Orders == null)
      {
        Orders = new List<Orders>();
      }

      Orders.Add(new Orders
      {
        GetEmail = getEmail,
        AdditionalInfos = additionalInfos,
        OrderIds = new List<string>() { orderId }
      });
    }
  }

  public class Orders
  {
    [XmlAttribute(AttributeName = "getEmail")]
    public bool GetEmail { get; set; }

    [XmlAttribute(AttributeName = "additionalInfos")]
    public bool AdditionalInfos { get; set; }

    [XmlArray(ElementName = "orderIds")]
    [XmlArrayItem(ElementName = "orderId")]
    public List<string> OrderIds { get; set; }

    [XmlElement(ElementName = "dateFrom")]
    public string DateFromFormatted
    {
      get
      {
        return DateFrom == null ? null : String.Format("{0:yyyy-MM-ddTHH:mm:ss}", DateFrom);
      }
      set
      {
        DateFrom = TextUtils.ParseDate(value, "yyyy-MM-ddTHH:mm:ss");
      }
    }

    [XmlIgnore]
    public DateTime? DateFrom { get; set; }

    [XmlElement(ElementName = "dateTo")]
    public string DateToFormatted
    {
      get
      {
        return DateTo == null ? null : String.Format("{0:yyyy-MM-ddTHH:mm:ss}", DateTo);
      }
      set
      {
        DateTo = TextUtils.ParseDate(value, "yyyy-MM-ddTHH:mm:ss");
      }
    }

    [XmlIgnore]
    public DateTime? DateTo { get; set; }

    [XmlElement(ElementName = "orderStatus")]
    public string OrderStatus { get; set; }

  }

  public static class OrderHelpers
  {
    public static T CreateArtikel<T>(this OrderEntry orderEntry, string shopId) where T : Artikel, new()
    {
      var a = new T();
      a.ShopId = shopId;
      a.Ean = orderEntry.Ean;
      a.Name = orderEntry.Name;
      a.Menge = orderEntry.Quantity;
      // A missing price becomes zero rather than null.
      a.Preis = orderEntry.BasePrice != null ? (decimal)orderEntry.BasePrice.Value : decimal.Zero;
      a.GesammtPreis = orderEntry.TotalPrice != null ? (decimal)orderEntry.TotalPrice.Value : decimal.Zero;

      return a;
    }

    public static T ToAnschrift<T>(this Address address) where T : Anschrift, new()
    {
      // These start as the plain address fields. They are overwritten only for Packstation
      // deliveries, when both the customer id and the Packstation id have content.
      string straße = address.Street;
      string hausnummer = address.HouseNumber;
      string anmerkung = address.AddressAddition;

      // Packstation
      if (address.CustomerId != null && address.CustomerId.HasContent() &&
          address.PackstationId != null && address.PackstationId.HasContent())
      {
        if (!straße.HasContent())
        {
          straße = "Packstation";
        }

        try
        {
          // Remove all string but numbers => Customer Number
          anmerkung = address.CustomerId.ExtractNumbers();
        }
        catch
        {
          anmerkung = address.CustomerId; // In any case
        }

        // The id is lowercased before the words packstation and postfiliale are removed, so they
        // are stripped in any casing. For example, "Packstation 123" becomes "123" before digits
        // are extracted, and if extraction throws, the stripped text is used as is.
        try
        {
          // Remove all string but numbers => Packstation Number
          hausnummer = address.PackstationId.ToLower().Replace("packstation", "").Replace("postfiliale", "").Trim().ExtractNumbers();
        }
        catch
        {
          // Set anyway
          hausnummer = address.PackstationId.ToLower().Replace("packstation", "").Replace("postfiliale", "").Trim();
        }
      }

      var a = new T();
      a.Anrede = address.Salutation;
      a.Titel = address.Titel;
      a.Firma = address.Company;
      a.Vorname = address.FirstName;
      a.Nachname = address.LastName;
      // A null country is passed to Land.GetLand as an empty string.
      a.Adresse = new Adresse
      {
        Straße = straße,
        Hausnummer = hausnummer,
        Anmerkung = anmerkung,
        PLZ = address.ZipCode,
        Ort = address.City,
        Land = Land.GetLand(address.Country ?? string.Empty)
      };

      return a;
    }
  }
}
