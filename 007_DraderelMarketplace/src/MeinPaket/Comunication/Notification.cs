/*
 * Defines the XML shapes for the marketplace's order notification exchange: consignment and
 * cancellation reports, each with per-product entries, and the response that returns them under
 * confirmation or error elements. Each response entry echoes the consignment or cancellation it
 * refers to, and the sender uses that echo to match results back to its own tasks. Errors also
 * expose a numeric id taken from the message text.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Comunication
{
  [XmlType(TypeName = "consignment")]
  public class Consignment
  {
    [XmlElement(ElementName = "orderId")]
    public string OrderId { get; set; }

    [XmlElement(ElementName = "consignmentId")]
    public string ConsignmentId { get; set; }

    [XmlElement(ElementName = "trackingId")]
    public string TrackingId { get; set; }

    [XmlElement(ElementName = "consignmentEntry")]
    public List<ConsignmentEntry> ConsignmentEntries { get; set; }
  }

  public class ConsignmentEntry
  {
    /// <summary>
    /// Only the product id is written in the common namespace, unlike its sibling elements.
    /// </summary>
    [XmlElement(ElementName = "productId", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
    public string ProductId { get; set; }

    [XmlElement(ElementName = "quantity")]
    public long Quantity { get; set; }
  }

  [XmlType(TypeName = "cancellation")]
  public class Cancellation
  {
    [XmlElement(ElementName = "orderId")]
    public string OrderId { get; set; }

    [XmlElement(ElementName = "consignmentId")]
    public string ConsignmentId { get; set; }

    [XmlElement(ElementName = "cancellationEntry")]
    public List<CancellationEntry> CancellationEnties { get; set; }
  }

  public class CancellationEntry
  {
    [XmlElement(ElementName = "productId", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
    public string ProductId { get; set; }

    [XmlElement(ElementName = "quantity")]
    public long Quantity { get; set; }

    [XmlElement(ElementName = "reason")]
    public string Reason { get; set; }

    [XmlElement(ElementName = "comment")]
    public string Comment { get; set; }
  }

  [XmlRoot(ElementName = "notificationResponse", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/orders")]
  public class NotificationResponse
  {
    /// <summary>
    /// Each repeated confirmation or error element is read directly into these lists, with no
    /// wrapping element.
    /// </summary>
    [XmlElement(ElementName = "confirmation")]
    public List<NotificationConfirmation> Confirmations { get; set; }

    [XmlElement(ElementName = "error")]
    public List<NotificationError> Errors { get; set; }
  }

  public class NotificationConfirmation
  {
    [XmlElement(ElementName = "consignment")]
    public Consignment Consignment { get; set; }

    [XmlElement(ElementName = "cancellation")]
    public Cancellation Cancellation { get; set; }
  }

  public class NotificationError
  {
    /// <summary>
    /// Takes the text between "(Code: " and the next ")" in ErrorMessage, parses it as an integer
    /// and falls back to -1. For example, "Unknown product (Code: 4711)" yields 4711. A message
    /// without that pattern gives an empty capture that does not parse, so the result is -1.
    /// </summary>
    public int ErrorId => Option<string>.Create(ErrorMessage)
                         .CatchMap(s => new System.Text.RegularExpressions.Regex("\\(Code: (.*?)\\)").Match(ErrorMessage).Groups[1].ToString())
                         .ParseInt32().GetOrDefault(-1);

    [XmlElement(ElementName = "errorCode")]
    public string ErrorCode { get; set; }

    [XmlElement(ElementName = "errorMessage")]
    public string ErrorMessage { get; set; }

    [XmlElement(ElementName = "consignment")]
    public Consignment Consignment { get; set; }

    [XmlElement(ElementName = "cancellation")]
    public Cancellation Cancellation { get; set; }

  }
}
