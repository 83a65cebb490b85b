/*
 * Builds the notification request that reports shipments and cancellations to the marketplace,
 * then routes the service's answer back to the tasks that produced it. The Add overloads turn
 * shipping infos or stornos into consignment and cancellation elements and keep the originating
 * tasks in private lists. After sending, Handle walks the response and calls OnSuccess or OnError
 * on each task whose lieferschein WawiId or order ShopId matches the echoed id. For this reason,
 * Handle must be called on the same instance that Add filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

using Draderel.Common.Logging;
using Draderel.Common.Settings.Access;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Comunication
{
  [XmlRoot(ElementName = "notificationRequest", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/orders")]
  public class NotificationRequest : IRequest<NotificationResponse>
  {
    /// <summary>
    /// These lists are private, so XmlSerializer does not write them. Handle searches them to
    /// report results, so a task must be added here before its response is handled.
    /// </summary>
    private List<ResultTask<BestellVersandInfo, VersandInfo, List<ItemError>>> versandInfos = new List<ResultTask<BestellVersandInfo, VersandInfo, List<ItemError>>>();
    private List<ResultTask<Storno>> stornoInfos = new List<ResultTask<Storno>>();

    public NotificationRequest()
    { }

    public NotificationRequest(MeinPaketAccess access)
    {
      Header = new Header(access);
    }

    [XmlElement(ElementName = "header", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
    public Header Header { get; set; }

    [XmlArray(ElementName = "consignments")]
    public List<Consignment> Consignments { get; set; }

    [XmlArray(ElementName = "cancellations")]
    public List<Cancellation> Cancellations { get; set; }

    /// <summary>
    /// Null lists count as empty, so a request with neither consignments nor cancellations returns
    /// false.
    /// </summary>
    public bool HasContent()
    {
      return (Consignments != null && Consignments.Count > 0) || (Cancellations != null && Cancellations.Count > 0);
    }

    /// <summary>
    /// Emits one consignment per lieferschein of each shipping info, with that lieferschein's
    /// articles as entries. The tracking number is attached only when the carrier maps to DHL;
    /// other carriers are sent without a TrackingId.
    /// </summary>
    public void Add(List<ResultTask<BestellVersandInfo, VersandInfo, List<ItemError>>> infos)
    {
      versandInfos.AddRange(infos);

      if (Consignments == null)
      {
        Consignments = new List<Consignment>();
      }

      foreach (var item in infos)
      {
        var info = item.Item as BestellVersandInfo;
        foreach (var lvi in info.LieferscheinVersandInfos)
        {
          var versandInfo = lvi.GetSomeVersandInfo(lvi);

          // ConsignmentId is the lieferschein WawiId as text. Handle later compares this key
          // against the id echoed in the response.
          var _consignment = new Consignment
          {
            OrderId = info.Bestellung.ShopId,
            ConsignmentId = lvi.WawiId.ToString(),
            ConsignmentEntries = new List<ConsignmentEntry>()
          };

          if (versandInfo != null &&
              versandInfo.TrackingNummer.HasContent() &&
              versandInfo.TryMapVersandDienstleister() == VersandDienstleister.DHL)
          {
            _consignment.TrackingId = versandInfo.TrackingNummer;
          }

          foreach (var artikel in lvi.Artikel)
          {
            var entry = new ConsignmentEntry
            {
              ProductId = artikel.ShopId,
              Quantity = artikel.Menge
            };

            _consignment.ConsignmentEntries.Add(entry);
          }

          Consignments.Add(_consignment);
        }
      }
    }

    /// <summary>
    /// Unlike the other overload, this one skips incomplete infos and sends only the first
    /// lieferschein of each complete one. It takes the entries from the order returned by
    /// lazyBestellung, not from the lieferschein articles. Incomplete infos are still added to the
    /// tracked tasks but produce no consignment.
    /// </summary>
    public void Add(List<ResultTask<BestellVersandInfo, VersandInfo, List<ItemError>>> infos, Func<string, Option<Bestellung>> lazyBestellung)
    {
      versandInfos.AddRange(infos);

      if (Consignments == null)
      {
        Consignments = new List<Consignment>();
      }

      foreach (var item in infos)
      {
        var info = item.Item as BestellVersandInfo;
        if (info.Complete) // Only complete versand!
        {
          Log.Verbose("Allyouneed.NotificationRequest: BestellVersandInfo is complete");
          // First throws if the info has no lieferscheine. Only this lieferschein's WawiId and
          // shipping info are used.
          var lieferscheinVersandInfo = info.LieferscheinVersandInfos.First();
          var versandInfo = lieferscheinVersandInfo.GetSomeVersandInfo(lieferscheinVersandInfo);

          // The consignment is built and added only inside Apply, on the order looked up by its
          // ShopId.
          lazyBestellung(info.Bestellung.ShopId).Apply(bestellung =>
          {
            foreach (var artikel in bestellung.Artikel)
            {
              Log.Verbose("Allyouneed.NotificationRequest: OrderId: {0}, ConsignmentId: {1}, Artikel ShopId {2} ({3})", info.Bestellung.ShopId, lieferscheinVersandInfo.WawiId, artikel.ShopId, artikel.WawiId);
            }

            var consignment = new Consignment
            {
              OrderId = info.Bestellung.ShopId,
              ConsignmentId = lieferscheinVersandInfo.WawiId.ToString(),
              ConsignmentEntries = bestellung.Artikel.Map(artikel =>
                new ConsignmentEntry
                {
                  ProductId = artikel.ShopId,
                  Quantity = artikel.Menge
                })
            };

            if (versandInfo != null && versandInfo.TrackingNummer.HasContent())
            {
              if (versandInfo.TryMapVersandDienstleister() == VersandDienstleister.DHL)
              {
                consignment.TrackingId = versandInfo.TrackingNummer;
                Log.Verbose("Allyouneed.NotificationRequest: Logistiker is DHL, TrackingNumber is: {0}", versandInfo.TrackingNummer);
              }
              else
              {
                Log.Verbose("Allyouneed.NotificationRequest: Logistiker is not DHL, hide TrackingNumber");
              }
            }
            else
            {
              Log.Verbose("Allyouneed.NotificationRequest: TrackingNumber is missing");
            }

            Consignments.Add(consignment);
          });
        }
        else
        {
          Log.Verbose("Allyouneed.NotificationRequest: BestellVersandInfo is NOT complete!");
        }
      }
    }

    /// <summary>
    /// Produces one cancellation per storno covering every article of its order. Each entry has the
    /// fixed reason DealerRequest and the storno's Bemerkung as its comment.
    /// </summary>
    public void Add(List<ResultTask<Storno>> infos)
    {
      stornoInfos.AddRange(infos);

      if (Cancellations == null)
      {
        Cancellations = new List<Cancellation>();
      }

      foreach (var item in infos)
      {
        var info = item.Item as Storno;
        // ConsignmentId repeats the order ShopId, and Handle relies on this to find the storno
        // task from the echoed cancellation.
        var cancellation = new Cancellation
        {
          OrderId = info.Bestellung.ShopId,
          ConsignmentId = info.Bestellung.ShopId,
          CancellationEnties = new List<CancellationEntry>()
        };

        foreach (var artikel in info.Bestellung.Artikel)
        {
          // An article with exactly one VakoArtikel is cancelled under that sub-article's ShopId.
          // With none or several, the article's own ShopId is used.
          var productId = artikel.VakoArtikel.Count == 1 ? artikel.VakoArtikel[0].ShopId : artikel.ShopId;
          var cancellationEntry = new CancellationEntry
          {
            ProductId = productId,
            Quantity = artikel.Menge,
            Reason = "DealerRequest",
            Comment = info.Bemerkung
          };

          cancellation.CancellationEnties.Add(cancellationEntry);
        }

        Cancellations.Add(cancellation);
      }
    }

    /// <summary>
    /// Confirmations and errors are matched the same way: a consignment id against each tracked
    /// lieferschein WawiId, and a cancellation's ConsignmentId against each storno's order ShopId.
    /// </summary>
    public void Handle(NotificationResponse response)
    {
      if (response.Confirmations != null)
      {
        foreach (var item in response.Confirmations)
        {
          if (item.Consignment != null)
          {
            var consignment = item.Consignment;

            // Every task holding a lieferschein with that id is notified, not just the first.
            // OnSuccess runs once per shipping info of that lieferschein.
            foreach (var versandInfo in versandInfos)
            {
              var lieferschein = versandInfo.Item.LieferscheinVersandInfos.Find(l => object.Equals(l.WawiId.ToString(), consignment.ConsignmentId));

              if (lieferschein != null)
              {
                lieferschein.VersandInfos.ForEach(versandInfo.OnSuccess);
              }
            }
          }

          if (item.Cancellation != null)
          {
            var cancellation = item.Cancellation;
            // Find returns the first storno for that ShopId, so only one task is confirmed even if
            // several share the order.
            var task = stornoInfos.Find(stornoTask => object.Equals(stornoTask.Item.Bestellung.ShopId, cancellation.ConsignmentId));

            if (task != null)
            {
              task.OnSuccess(null);
            }
          }

        }

      }

      // Errors are read whether or not Confirmations is present.
      if (response.Errors != null)
      {
        foreach (var item in response.Errors)
        {
          // For ErrorCode "E" and ErrorMessage "Bad quantity (Code: 12)", this gives the text "E:
          // Bad quantity (Code: 12)" with ErrorId 12.
          var msg = $"{item.ErrorCode}: {item.ErrorMessage}";
          var errors = new ItemError(item.ErrorId, msg).ToList();
          if (item.Consignment != null)
          {
            var consignment = item.Consignment;

            foreach (var versandInfo in versandInfos)
            {
              var lieferschein = versandInfo.Item.LieferscheinVersandInfos.Find(l => object.Equals(l.WawiId.ToString(), consignment.ConsignmentId));

              if (lieferschein != null)
              {
                // Unlike success, a matching task gets a single OnError call rather than one call
                // per shipping info.
                versandInfo.OnError(errors);
              }
            }
          }

          if (item.Cancellation != null)
          {
            var cancellation = item.Cancellation;
            var task = stornoInfos.Find(stornoTask => object.Equals(stornoTask.Item.Bestellung.ShopId, cancellation.ConsignmentId));

            if (task != null)
            {
              task.OnError(errors);
            }
          }
        }
      }
    }
  }
}
