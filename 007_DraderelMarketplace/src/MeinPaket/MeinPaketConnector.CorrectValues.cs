/*
 * Maps product variation properties onto the marketplace's allowed attributes, and sends delete,
 * category, order, shipping and cancellation requests. Most operations build an upload, download,
 * order or notification request and run it synchronously through ExecuteSync against syncApiUrl.
 * ExecuteSyncTask then lets the request handle its own response. Deletion either sends a delete
 * upload or, when HideInsteadDelete is set, re-sends the items with zero stock and a high price.
 * Finish polls the queued asynchronous requests until each reports finished, then hands the result
 * to its stored handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Common.Settings.Shops;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace.MeinPaket.Comunication;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket
{
  public partial class MeinPaketConnector : BatchMarketplaceConnector
  {
    /// <summary>
    /// Rewrites each Eigenschaft name to an allowed attribute and each value to a valid value. It
    /// returns false at the first property that cannot be mapped, so properties handled before that
    /// point stay changed on the item.
    /// </summary>
    private bool CorrectValues(VakoArtikel vako)
    {
      var comparer = new MyStringComparer() { IgnoreCase = true };
      var used = new List<string>();
      var todo = new Dictionary<string, string>();

      // Builds a lookup keyed by the trimmed, lower-cased mapping key. When two keys normalise
      // alike, e.g. "Farbe " and "farbe", the first one met is kept.
      foreach (var pair in shopSettings.VakoNameMapping)
      {
        if (pair.Key.HasContent(true))
        {
          var key = pair.Key.Trim().ToLower();
          if (!todo.ContainsKey(key))
            todo.Add(key, pair.Value);
        }
      }

      foreach (var eigenschaft in vako.Eigenschaften)
      {
        // A property without a name rejects the whole item.
        if (!eigenschaft.Name.HasContent())
        {
          return false;
        }
        var nameKey = eigenschaft.Name.Trim().ToLower();
        var replacement = string.Empty;

        if (todo.ContainsKey(nameKey))
          replacement = todo[nameKey];

        // If the normalised lookup gave nothing, the mapping is tried with the raw, then trimmed,
        // then lower-cased name as exact keys.
        if (!replacement.HasContent())
          replacement = shopSettings.VakoNameMapping.Get(eigenschaft.Name, string.Empty);

        if (!replacement.HasContent())
          replacement = shopSettings.VakoNameMapping.Get(eigenschaft.Name.Trim(), string.Empty);

        if (!replacement.HasContent())
          replacement = shopSettings.VakoNameMapping.Get(eigenschaft.Name.Trim().ToLower(), string.Empty);

        if (replacement.HasContent())
          eigenschaft.Name = replacement;

        // Fuzzy-matches the possibly renamed property against the allowed attribute keys. It
        // yields null when no key scores above the threshold.
        var attributeName = CorrectProperty(comparer, eigenschaft.Name);

        if (attributeName == null)
        {
          return false;
        }

        // Two properties that resolve to the same attribute reject the item, so each attribute
        // appears at most once.
        if (used.Contains(attributeName))
        {
          return false;
        }
        used.Add(attributeName);
        eigenschaft.Name = attributeName;

        // Values go through the same mapping. An unmapped value falls back to itself through both
        // the default argument and the null guard.
        eigenschaft.Wert.Wert = shopSettings.VakoNameMapping.Get(eigenschaft.Wert.Wert, eigenschaft.Wert.Wert) ?? eigenschaft.Wert.Wert;
        var attributeValue = CorrectValue(comparer, attributeName, eigenschaft.Wert.Wert);

        if (attributeValue == null)
        {
          return false;
        }
        eigenschaft.Wert.Wert = attributeValue;
      }

      return true;
    }

    private string CorrectProperty(MyStringComparer comparer, string name)
    {
      // Scores every allowed attribute key against the name with the comparer, which is set to
      // ignore case.
      var scores = AllowedAttributes.Keys.Select(property => new Tuple<string, float>(property, comparer.IsEqual(name, property))).ToList();
      return GetMatch(scores);
    }

    private string CorrectValue(MyStringComparer comparer, string property, string wert)
    {
      // Number attributes must parse as int. For example, "42" is returned unchanged. Otherwise
      // ExtractNumbers is applied, and its result replaces the value only if that result parses.
      // Values of any other type pass through untouched.
      if (AllowedAttributes[property] == ValueType.Number)
      {
        int val;

        if (int.TryParse(wert, out val))
        {
          return wert;
        }

        var dig = wert.ExtractNumbers();
        if (dig.HasContent())
        {
          if (int.TryParse(dig, out val))
          {
            return dig;
          }
        }
      }
      else
      {
        return wert;
      }
      // Null is the rejection signal that CorrectValues turns into a false result.
      return null;
    }

    private string GetMatch(List<Tuple<string, float>> scores)
    {
      // Sorts by score in descending order so that the best candidate comes first. List.Sort is
      // unstable, so equal scores come out in no fixed order.
      scores.Sort((a, b) => b.Item2.CompareTo(a.Item2));

      // The threshold is strict: a best score of exactly 0.33 still returns null.
      if (scores.Count > 0 && scores.First().Item2 > 0.33)
      {
        var match = scores.First();
        if (match.Item2 > 0.33)
        {
          return match.Item1;
        }
      }
      return null;
    }

    /// <summary>
    /// Deletes the VakoArtikel, or hides it by setting quant to 0 and price to something high.
    /// </summary>
    public void DeleteVako(Artikel artikel, List<ResultTask<VakoArtikel>> vakoArtikelList, bool retry)
    {
      // Items without a usable ShopId (empty, "-1" or "(-1)") get their success callback invoked
      // with null right away. They are left out of the delete list.
      var deleteList = new List<ResultTask<VakoArtikel>>();
      foreach (var vakoArtikelTask in vakoArtikelList)
      {
        if (vakoArtikelTask.Item.ShopId.HasContent() && !vakoArtikelTask.Item.ShopId.Trim().Equals("-1") && !vakoArtikelTask.Item.ShopId.Trim().Equals("(-1)"))
        {
          deleteList.Add(vakoArtikelTask);

          ExceptionUtils.DoCatched(() => { Log.ReleaseVerbose("Artikel {0} (kArtikel: {1}) zur Löschliste hinzugefügt", vakoArtikelTask.Item.Name, vakoArtikelTask.Item.WawiId); }, false, Log.LogLevel.VERBOSE);
        }
        else
        {
          ExceptionUtils.DoCatched(() => { Log.ReleaseVerbose("Artikel {0} (kArtikel: {1}) hatte keine ShopId oder ShopId war -1 oder (-1)", vakoArtikelTask.Item.Name, vakoArtikelTask.Item.WawiId); }, false, Log.LogLevel.VERBOSE);

          vakoArtikelTask.OnSuccess.Invoke(null);
        }
      }

      // The retry flag is passed on to UploadRequest for the real delete.
      if (!meinPaketShopSettings.HideInsteadDelete)
      {
        var upload = new UploadRequest(access, UploadType.Del, marketplaceSettings, this, retry);
        upload.Delete(artikel, deleteList);
        ExecuteSyncTask(upload);
      }
      else
      {
        // Hiding changes stock and price on the item itself, then wraps it in a new task that
        // keeps the original success and error callbacks. The item is then sent as an ordinary
        // quick update.
        var deleteTasks = new List<ResultTask<VakoArtikel>>();
        foreach (var vakoArtikelTask in deleteList)
        {
          vakoArtikelTask.Item.LagerbestandWawi = 0;
          vakoArtikelTask.Item.FinalPreis = 9999.99m;

          deleteTasks.Add(new ResultTask<VakoArtikel>(vakoArtikelTask.Item, vakoArtikelTask.OnSuccess, vakoArtikelTask.OnError));
        }
        SetVakoArtikelQuick(artikel, deleteTasks);
      }
    }

    /// <summary>
    /// Same filtering and hide-or-delete logic as the overload above, except that the delete upload
    /// is always created with retry set to true.
    /// </summary>
    public override void DeleteVako(Artikel artikel, List<ResultTask<VakoArtikel>> vakoArtikelList)
    {
      var deleteList = new List<ResultTask<VakoArtikel>>();
      foreach (var vakoArtikelTask in vakoArtikelList)
      {
        if (vakoArtikelTask.Item.ShopId.HasContent() && !vakoArtikelTask.Item.ShopId.Trim().Equals("-1") && !vakoArtikelTask.Item.ShopId.Trim().Equals("(-1)"))
        {
          deleteList.Add(vakoArtikelTask);

          ExceptionUtils.DoCatched(() => { Log.ReleaseVerbose("Artikel {0} (kArtikel: {1}) zur Löschliste hinzugefügt", vakoArtikelTask.Item.Name, vakoArtikelTask.Item.WawiId); }, false, Log.LogLevel.VERBOSE);
        }
        else
        {
          ExceptionUtils.DoCatched(() => { Log.ReleaseVerbose("Artikel {0} (kArtikel: {1}) hatte keine ShopId oder ShopId war -1 oder (-1)", vakoArtikelTask.Item.Name, vakoArtikelTask.Item.WawiId); }, false, Log.LogLevel.VERBOSE);

          vakoArtikelTask.OnSuccess.Invoke(null);
        }
      }

      if (!meinPaketShopSettings.HideInsteadDelete)
      {
        var upload = new UploadRequest(access, UploadType.Del, marketplaceSettings, this, true);
        upload.Delete(artikel, deleteList);
        ExecuteSyncTask(upload);
      }
      else
      {
        var deleteTasks = new List<ResultTask<VakoArtikel>>();
        foreach (var vakoArtikelTask in deleteList)
        {
          vakoArtikelTask.Item.LagerbestandWawi = 0;
          vakoArtikelTask.Item.FinalPreis = 9999.99m;

          deleteTasks.Add(new ResultTask<VakoArtikel>(vakoArtikelTask.Item, vakoArtikelTask.OnSuccess, vakoArtikelTask.OnError));
        }
        SetVakoArtikelQuick(artikel, deleteTasks);
      }
    }

    public override void AddKategorie(List<ResultTask<Kategorie>> kategorien)
    {
      // Adding and setting categories take the same upload path.
      SetKategorie(kategorien);
    }

    #region Functions (public)

    /// <summary>
    /// Set Kategorien.
    /// </summary>
    /// <param name="kategorieList">Kategorien to Set.</param>
    public override void SetKategorie(List<ResultTask<Kategorie>> kategorieList)
    {
      var upload = new UploadRequest(access, UploadType.Set, marketplaceSettings, this, true);
      upload.Add(kategorieList);
      ExecuteSyncTask(upload);
    }

    public override void GetKategorie(Action<Kategorie> onKategorie, bool reverse)
    {
      // Downloads the "shop" data and passes every category it contains to the callback, one at a
      // time.
      var request = new DownloadRequest(access, "shop");
      var r = ExecuteSync<DownloadResponse>(request);

      r.GetKategorien().ForEach(onKategorie);
    }

    /// <summary>
    /// Delete Kategorien.
    /// </summary>
    /// <param name="kategorieList">Kategorien to delete.</param>
    public override void DeleteKategorie(List<ResultTask<Kategorie>> kategorieList)
    {
      var upload = new UploadRequest(access, UploadType.Del, marketplaceSettings, this, true);
      upload.Delete(kategorieList);
      ExecuteSyncTask(upload);
    }

    /// <summary>
    /// Blocks until asyncTasks is empty, checking each pending request again on every pass.
    /// </summary>
    public override void Finish()
    {
      while (asyncTasks.Count > 0)
      {
        // Iterates over a copy, because finished entries are removed from asyncTasks inside the
        // loop.
        foreach (var asyncTask in asyncTasks.ToList())
        {
          var state = this.CheckState(asyncTask.Key);

          if (state != null)
          {
            // A finished request is handled, removed, and followed by Flush before the next entry
            // is checked.
            asyncTask.Value.Handle(state);
            asyncTasks.Remove(asyncTask.Key);
            this.Flush();
          }
        }
      }
    }

    #endregion

    #region Functions (private)

    /// <summary>
    /// Queries the status in two steps. The first call, made with true, reads the request status.
    /// Only when that status is "finished" (trimmed, case-insensitive) does a second call, made
    /// with false, fetch the result as an UploadResponse. Null means the request is still pending.
    /// </summary>
    private UploadResponse CheckState(string requestId)
    {
      var statusRequest = new AsyncStatusRequest(shopSettings.Access.To<MeinPaketAccess>());
      statusRequest.Add(requestId, true);

      var requestStatus = ExecuteSync<AsyncStatusResponse>(statusRequest);

      var status = requestStatus.GetRequestStatus();
      if (status.HasContent() && status.ToLower().Trim().Equals("finished"))
      {
        statusRequest = new AsyncStatusRequest(shopSettings.Access.To<MeinPaketAccess>());
        statusRequest.Add(requestId, false);
        return ExecuteSync<UploadResponse>(statusRequest);
      }

      return null;
    }

    #endregion

    #region Bestellungen

    public override List<Bestellung> Bestellungen
    {
      get
      {
        // The window runs from BestellungZeitraum days before today to the same number after. With
        // 7, it spans fourteen days around today.
        var auto = shopSettings.BestellungArt == ShopSettings.BestellungArtEnum.Auto;
        var days = (int)shopSettings.BestellungZeitraum;

        var bestellungenOpenRequest = new OrdersRequest(access);
        // Open orders are fetched first and marked InBearbeitung. They are flagged as paid only
        // when ZahlungUebernehmen is set.
        bestellungenOpenRequest.Add(true, true, DateTime.Today.AddDays(-days), DateTime.Today.AddDays(days), "Open");
        var bestellungen = ExecuteSync<OrdersResponse>(bestellungenOpenRequest).GetBestellungen(unicorn, Shop, wawi, SupportedLanguages.ToList(), SupportedFeatures.ToList(), shopSettings);

        foreach (var bestellung in bestellungen)
        {
          bestellung.BestellStatus = Status.InBearbeitung;
          if (shopSettings.ZahlungUebernehmen)
          {
            bestellung.Bezahlt = true;
          }
        }

        // In Auto mode, all orders in the same window are fetched as well. Those whose ShopId is
        // not already among the open ones are added as Offen and unpaid.
        if (auto)
        {
          var bestellungenAllRequest = new OrdersRequest(access);
          bestellungenAllRequest.Add(true, true, DateTime.Today.AddDays(-days), DateTime.Today.AddDays(days), "All");
          foreach (var bestellung in ExecuteSync<OrdersResponse>(bestellungenAllRequest).GetBestellungen(unicorn, Shop, wawi, SupportedLanguages.ToList(), SupportedFeatures.ToList(), shopSettings))
          {
            if (bestellungen.All(p => p.ShopId != bestellung.ShopId))
            {
              bestellung.BestellStatus = Status.Offen;
              bestellung.Bezahlt = false;
              bestellungen.Add(bestellung);
            }
          }
        }

        // Orders that carry a Storno are left out; GetStorno reports those separately.
        return bestellungen.Where(bestellung => bestellung.Storno == null).ToList();
      }
    }

    public override void SetVersendet(List<ResultTask<BestellVersandInfo, VersandInfo, List<ItemError>>> infos)
    {
      var notification = new NotificationRequest(access);
      // Looks up a single order by its id for the notification request. It passes true as the
      // extra argument to GetBestellungen and wraps the first order found in an Option.
      Func<string, Option<Bestellung>> tryGetOrder = (orderId) =>
      {
        var bestellungenRequest = new OrdersRequest(access);
        bestellungenRequest.Add(true, true, orderId);
        Log.Verbose("Try get order details for order {0}", orderId);
        var bestellungen = ExecuteSync<OrdersResponse>(bestellungenRequest).GetBestellungen(unicorn, Shop, wawi, SupportedLanguages.ToList(), SupportedFeatures.ToList(), shopSettings, true);
        Log.Verbose("Fount {0} orders for orderId {1}", bestellungen.Count, orderId);

        return Option<Bestellung>.First(bestellungen);
      };
      notification.Add(infos, tryGetOrder);

      ExecuteSyncTask(notification);
    }

    public override List<Storno> GetStorno(int days)
    {
      var bestellungenRequest = new OrdersRequest(access);
      // Uses the same window of days before and after today as the order list, but keeps only the
      // cancellations.
      bestellungenRequest.Add(true, true, DateTime.Today.AddDays(-days), DateTime.Today.AddDays(days), "All");
      var bestellungen = ExecuteSync<OrdersResponse>(bestellungenRequest).GetBestellungen(
        unicorn, Shop, wawi, SupportedLanguages.ToList(), SupportedFeatures.ToList(), shopSettings);

      return bestellungen.Where(bestellung => bestellung.Storno != null).Select(bestellung => bestellung.Storno).ToList();
    }

    public override void SetStorno(List<ResultTask<Storno>> infos)
    {
      // The notification request builds the cancellation messages from the tasks, and
      // ExecuteSyncTask lets it handle the response.
      var notification = new NotificationRequest(access);
      notification.Add(infos);

      ExecuteSyncTask(notification);
    }

    #endregion

    #region ExecuteRequestAndHandleResult

    /// <summary>
    /// A request for which HasContent() is false is never sent. With storeResultInDb set to false,
    /// the response is fetched but not passed to Handle.
    /// </summary>
    private void ExecuteSyncTask<T>(IRequest<T> request, bool storeResultInDb = true) where T : class, new()
    {
      if (request.HasContent())
      {
        var response = ExecuteSync<T>(request);
        if (storeResultInDb)
        {
          request.Handle(response);
        }
      }
    }

    #endregion

    #region ExecuteRequest

    /// <summary>
    /// Synchronous calls go to syncApiUrl. The throwUnauthorized flag is passed through to Execute.
    /// </summary>
    private T ExecuteSync<T>(object request, bool throwUnauthorized = false) where T : class, new()
    {
      return Execute<T>(request, syncApiUrl, throwUnauthorized);
    }

    private T ExecuteAsync<T>(object request) where T : class, new()
    {
      // Sends to asyncApiUrl. No throwUnauthorized value is passed, so the default of Execute
      // applies.
      return Execute<T>(request, asyncApiUrl);
    }

    #endregion
  }
}
