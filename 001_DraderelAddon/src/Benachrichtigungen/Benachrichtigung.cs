/*
 * Sends shipment notifications by SMS or email for one shop's parcels and records each parcel it
 * handles. sendNotifications reads the shop's notification settings and stops when notifications
 * or both channels are off. It then calls GetSendings, which joins JTL Wawi shipping rows with
 * orders, delivery addresses, carriers and customers into Sending objects and skips parcels
 * already recorded in UBenachrichtigung. Each Sending is matched to the first carrier that claims
 * it, checked for delivery today and for sending hours, and sent over at most one channel before
 * being saved. The static shop field carries the current shop from sendNotifications into
 * GetSendings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Exchange;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Utils;
using Draderel.Wawi.JTL;
using TVersand = Draderel.Wawi.JTL.Table.TVersand;
using TBestellung = Draderel.Wawi.JTL.NewTable.TBestellung;
using TBestellungAttribute = Draderel.Wawi.JTL.Table.TBestellungAttribute;
using TKunde = Draderel.Wawi.JTL.Table.TKunde;
using TLieferadresse = Draderel.Wawi.JTL.Table.TLieferadresse;
using TLogistik = Draderel.Wawi.JTL.Table.TLogistik;
using TLieferschein = Draderel.Wawi.JTL.NewTable.TLieferschein;
using TVersion = Draderel.Wawi.JTL.Table.TVersion;

namespace Draderel.Addon.Benachrichtigungen
{
  public static class Benachrichtigung
  {
    /// <summary>
    /// Shop of the current run. sendNotifications assigns it first, and GetSendings and the send
    /// loop read it, so GetSendings must not be called before that assignment.
    /// </summary>
    private static UShop shop;

    /// <summary>
    /// Entry point for one shop. Sendings whose carrier is not delivering today, or EU sendings
    /// outside sending hours, are left unsaved and come back on a later run. Any other matched
    /// sending is saved once and so is not sent again.
    /// </summary>
    public static void sendNotifications(UShop ushop)
    {
      shop = ushop;
      var IsBenachrichtigungActive = false;
      var useSMS = false;
      var useEMail = false;
      // Fallback start of one month back. It only applies if the settings lambda below never runs.
      var benachrichtigungActiveSince=DateTime.Now.AddMonths(-1);
      DatabaseConnector.DoWith(unicorn =>
      {
        var settings = SettingsConnector.LoadSettings(unicorn, shop);
        IsBenachrichtigungActive = settings. BenachrichtigungActive;
        useSMS = settings. BenachrichtigungUseSms;
        useEMail = settings.BenachrichtigungUseEMail;
        benachrichtigungActiveSince = settings.BenachrichtigungActiveSince;
      }, new UnicornLogin());

      // Both checks return before any Wawi query, so a disabled shop costs only the settings load.
      if (!IsBenachrichtigungActive)
        return;

      if (!useSMS && !useEMail)
        return;

      var sendings = GetSendings(benachrichtigungActiveSince);
      // Carriers are tried in list order for each sending, and only the first one whose
      // IsLogistiker accepts the name is used; every path inside the if ends with break.
      var list = LogistikerUtils.GetAllLogistiker(shop);
      foreach (var sending in sendings)
      {
        foreach (var logistik in list)
        {
          if (logistik.IsLogistiker(sending.Logistikparter))
          {
            // Pauses 50 ms before each delivery check. A run with 20 matched sendings therefore
            // sleeps at least one second in total.
            Thread.Sleep(50);
            if (!logistik.IsDeliveredToday(sending))
            {
              // Leaves the carrier loop without saving. The parcel is not recorded and is picked
              // up again on the next run while it stays inside the query window.
              break;
            }

            if (logistik.Between.HasContent() == true)
              sending.Between = logistik.Between;

            // Replaces the Wawi carrier name with the configured carrier's Name, so Send and Save
            // see that name.
            sending.Logistikparter = logistik.Name;

            // EU recipients are only notified between 07:00 and 18:00, both bounds excluded. At
            // 06:59 or 18:00 the loop breaks without saving, and at 12:00 it goes on. Recipients
            // outside the EU have no time limit.
            if (sending.Kunde.Adresse.Land.Eu == true)
            {
              if (DateTime.Now.TimeOfDay <= new TimeSpan(7, 0, 0))
              {
                break;
              }

              if (DateTime.Now.TimeOfDay >= new TimeSpan(18, 0, 0))
              {
                break;
              }
            }

            string sms = null;
            string email = null;

            // SMS wins whenever it is enabled and a usable number is found. Email is tried only
            // when SMS is off or no number qualifies, not when an SMS send fails. checkMobil also
            // rewrites Kunde.Mobil to the normalised number, which is what gets stored in sms.
            if (useSMS == true && checkMobil(sending.Kunde) == true)
            {
              try
              {
                if (Carrier.SMS.Send(sending, shop))
                  sms = sending.Kunde.Mobil;
              }
              catch (Exception e)
              {
                Log.Warning(e);
              }
            }
            else if (useEMail == true)
            {
              // Email needs a non-empty address and is skipped for orders whose marketplace,
              // trimmed and lower-cased, is "amazon".
              if (checkEMail(sending.Kunde) == true && sending.Marketplace.Trim().ToLower().Equals("amazon") == false)
              {
                try
                {
                  if (Carrier.EMail.Send(sending, shop))
                    email = sending.Kunde.Email;
                }
                catch (Exception e)
                {
                  Log.Warning(e);
                }
              }
            }

            // The record is saved even when nothing was sent, the send failed or threw, with a
            // null sms and email; the duplicate check in GetSendings then blocks this parcel for good.
            DatabaseConnector.DoWith(unicorn =>
            {
              // sms and email hold the number or address only when the matching Send returned
              // true; otherwise they stay null.
              UBenachrichtigung.Save(unicorn, shop, sending, email, sms);
            }, new UnicornLogin());

            break;
          }
        }
      }
    }

    /// <summary>
    /// Mobil is preferred. Telefon is tried only when Mobil is null or empty, not when Mobil is
    /// present but fails normalisation. On success the normalised number is written into
    /// kunde.Mobil.
    /// </summary>
    private static bool checkMobil(Kunde kunde)
    {
      if (kunde.Mobil != null && kunde.Mobil.HasContent() == true)
      {
        var s = getMobil(kunde.Mobil, kunde);
        if (s.HasContent() == true)
        {
          kunde.Mobil = s;
          return true;
        }
      }
      else if (kunde.Telefon != null && kunde.Telefon.HasContent() == true)
      {
        var s = getMobil(kunde.Telefon, kunde);

        if (s.HasContent() == true)
        {
          kunde.Mobil = s;
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Normalises a phone number to international form with a leading 00, or returns an empty
    /// string. For example, "+49 (171) 555" becomes "0049171555". A national number such as "0171
    /// 555" loses its first digit and gets the country's Vorwahl prefixed. The result is kept only
    /// if it starts with one of the prefixes from Vorwahlen.GetThem().
    /// </summary>
    private static string getMobil(string input, Kunde kunde)
    {
      var vorwahlen = Vorwahlen.GetThem();

      input = input.Trim();

      if (input.StartsWith("+"))
      {
        // Converts "+" to "00" before non-digits are stripped; otherwise the international marker
        // would be lost.
        input = "00" + input.Substring(1);
      }

      input = new System.Text.RegularExpressions.Regex(@"[^\d]").Replace(input, string.Empty);

      if (input.Length == 0)
      {
        return string.Empty;
      }

      if (input.StartsWith("00") == false)
      {
        // Assumes a single leading trunk digit. Substring(1) drops exactly one character whatever
        // it is, and uses the customer's country, not the delivery country.
        input = kunde.Adresse.Land.Vorwahl + input.Substring(1);
      }

      foreach (var vorwahl in vorwahlen)
      {
        if (input.StartsWith(vorwahl) == true)
        {
          return input;
        }
      }

      return string.Empty;
    }

    /// <summary>
    /// Accepts any non-empty address. No format check is made.
    /// </summary>
    private static bool checkEMail(Kunde kunde)
    {
      if (kunde.Email != null && kunde.Email.HasContent() == true)
      {
        try
        {
          return true;
        }
        catch
        {
          ;
        }
      }

      return false;
    }



    /// <summary>
    /// Builds the candidate list. Each Wawi shipment with a non-empty IdentCode and a complete
    /// chain of delivery note, known order, delivery address, carrier name and customer contact
    /// becomes one Sending, unless a UBenachrichtigung record already exists for it.
    /// </summary>
    private static List<Sending> GetSendings(DateTime benachrichtigungActiveSince)
    {
      List<Sending> sendings = new List<Sending>();
      
      DatabaseConnector.DoWith(unicorn =>
      {
        var settings = SettingsConnector.LoadSettings(unicorn, shop);
        DatabaseConnector.DoWith(wawi =>
        {
          // Both the configured start date and a fixed one-month limit apply, so the effective
          // start is the later of the two. A start two months back still only reaches one month.
          foreach (
            var tVersand in wawi.Select<TVersand>().Where(TVersand.Columns.IdentCode, "!=", string.Empty)
              .Where(TVersand.Columns.Erstellt, ">=", benachrichtigungActiveSince)
              .WhereRaw(" AND ", TVersand.Columns.Erstellt, ">= DateAdd(mm,-1,GETDATE())").Execute())
          {
            if (tVersand.IdentCode != null)
            {
              if (tVersand.IdentCode.HasContent() == true)
              {
                long lBestellungJTL = -1;

                // Older Wawi versions, below JtlConnector.MinVersion, keep delivery notes and
                // orders in the Table classes and newer ones in NewTable. Both branches yield the
                // order key, or -1 when no row is found.
                if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
                {
                  var tLieferschein =
                    wawi.Select<Wawi.JTL.Table.TLieferschein>()
                      .Where(Wawi.JTL.Table.TLieferschein.Columns.ID, tVersand.Lieferschein)
                      .ExecuteFirst();
                  if (tLieferschein != null)
                  {
                    lBestellungJTL = tLieferschein.Bestellung;
                  }
                }
                else
                {
                  var tLieferschein =
                    wawi.Select<Wawi.JTL.NewTable.TLieferschein>()
                      .Where(TLieferschein.Columns.ID, tVersand.Lieferschein)
                      .ExecuteFirst();
                  if (tLieferschein != null)
                  {
                    lBestellungJTL = tLieferschein.Bestellung;
                  }
                }

                // A key of 0 or -1 means no delivery note or order was found, and the shipment is
                // skipped.
                if (lBestellungJTL > 0)
                {
                  var bestellung = UBestellung.GetByWawiId(unicorn, shop,
                    new Interface.Bestellung() { WawiId = lBestellungJTL });
                  if (bestellung != null)
                  {
                    int kLieferadresse = -1;

                    if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
                    {
                      var tBestellung =
                        wawi.Select<Wawi.JTL.Table.TBestellung>()
                          .Where(Wawi.JTL.Table.TBestellung.Columns.ID, lBestellungJTL).ExecuteFirst();
                      if (tBestellung != null)
                      {
                        kLieferadresse = tBestellung.LieferAdresse;
                      }
                    }
                    else
                    {
                      var tBestellung =
                        wawi.Select<TBestellung>()
                          .Where(TBestellung.Columns.ID, lBestellungJTL).ExecuteFirst();
                      if (tBestellung != null)
                      {
                        kLieferadresse = tBestellung.LieferAdresse;
                      }
                    }

                    if (kLieferadresse > 0)
                    {
                      // Orders carrying the attribute NoSMS with value "True" are dropped
                      // entirely. This blocks email as well as SMS, because no Sending is built.
                      if (wawi.Select<TBestellungAttribute>()
                            .Where(TBestellungAttribute.Columns.Bestellung, lBestellungJTL)
                            .Where(TBestellungAttribute.Columns.Name, "NoSMS")
                            .Where(TBestellungAttribute.Columns.Value, "True").ExecuteFirst() == null)
                      {
                        var lieferadresse =
                          wawi.Select<TLieferadresse>()
                            .Where(TLieferadresse.Columns.ID, kLieferadresse)
                            .ExecuteFirst();
                        if (lieferadresse != null)
                        {
                          String sLogistik = string.Empty;
                          TLogistik tLogistik = null;

                          // The carrier is looked up by the shipment's Logistik key. If that
                          // yields no row or an empty name, the carrier name from ToVersandInfo is
                          // used instead, and a shipment with neither is skipped.
                          ExceptionUtils.DoCatched(() =>
                          {
                            tLogistik = wawi.Select<Wawi.JTL.Table.TLogistik>()
                              .Where(Wawi.JTL.Table.TLogistik.Columns.ID, tVersand.Logistik)
                              .ExecuteFirst();
                          }, false);

                          if (tLogistik != null)
                          {
                            sLogistik = tLogistik.Name;
                          }

                          if (sLogistik.HasContent()==false)
                          {
                            VersandInfo versandinfo=tVersand.ToVersandInfo(wawi, lieferadresse.PLZ, lBestellungJTL, shop);
                            if (versandinfo != null)
                            {
                              if (versandinfo.Versanddienstleister.HasContent() == true)
                                sLogistik = versandinfo.Versanddienstleister;
                            }
                          }

                          if (sLogistik.HasContent() == true)
                          {
                            Kunde kunde = GetKunde(unicorn, wawi, bestellung.WawiOrderId);

                            if (kunde != null)
                            {
                              // At least one of mobile, phone or email must be set on the
                              // customer. Delivery-address numbers are only merged after this
                              // check, so a customer without any of these is skipped even if the
                              // delivery address has numbers.
                              if((kunde.Mobil!=null &&kunde.Mobil.HasContent()==true)||
                                  (kunde.Telefon != null && kunde.Telefon.HasContent() == true)||
                                  (kunde.Email != null && kunde.Email.HasContent() == true))
                               {
                                // Duplicate key of marketplace, shop, order, carrier name and
                                // tracking code. The same order can therefore be notified once per
                                // parcel.
                                if (unicorn.Select<UBenachrichtigung>()
                                    .Where(UBenachrichtigung.Columns.Marketplace, bestellung.Marketplace)
                                    .Where(UBenachrichtigung.Columns.ShopId, bestellung.ShopId)
                                    .Where(UBenachrichtigung.Columns.WawiOrderId, bestellung.WawiOrderId)
                                    .Where(UBenachrichtigung.Columns.Logistiker, sLogistik)
                                    .Where(UBenachrichtigung.Columns.IdentCode, tVersand.IdentCode).ExecuteFirst() == null)
                                {
                                  // Missing numbers are filled from the delivery address, like
                                  // field first. Telefon takes Tel and Mobil takes Mobil; only
                                  // then is the other field used. With only a delivery Mobil, both
                                  // Telefon and Mobil get that value.
                                  if (kunde.Telefon.HasContent() == false && lieferadresse.Tel.HasContent() == true)
                                  {
                                    kunde.Telefon = lieferadresse.Tel;
                                  }

                                  if (kunde.Mobil.HasContent() == false && lieferadresse.Mobil.HasContent() == true)
                                  {
                                    kunde.Mobil = lieferadresse.Mobil;
                                  }

                                  if (kunde.Telefon.HasContent() == false && lieferadresse.Mobil.HasContent() == true)
                                    kunde.Telefon = lieferadresse.Mobil;

                                  if (kunde.Mobil.HasContent() == false && lieferadresse.Tel.HasContent() == true)
                                    kunde.Mobil = lieferadresse.Tel;

                                  var geschlecht = Draderel.Common.Database.Sex.Sex.GetSex(unicorn, kunde.Vorname ?? string.Empty);
                                  // The gender found from the first name replaces the customer's
                                  // value only when it is known.
                                  if (geschlecht != Geschlecht.Unknown)
                                  {
                                    kunde.Geschlecht = geschlecht;
                                  }

                                  Sending sending = new Sending()
                                  {
                                    Marketplace = bestellung.Marketplace,
                                    ShopId = bestellung.ShopId,
                                    WawiOrderId = bestellung.WawiOrderId.ToString(),
                                    MarketplaceOrderId = bestellung.MarketplaceOrderId,
                                    OrderDate = bestellung.OrderDate,
                                    Logistikparter = sLogistik,
                                    IdentCode = tVersand.IdentCode,
                                    SendDate = tVersand.Erstellt,
                                    Kunde = kunde,
                                    Lieferanschrift = new Anschrift()
                                    {
                                      Firma = lieferadresse.Firma,
                                      Anrede = lieferadresse.Anrede,
                                      Email = lieferadresse.Mail,
                                      Fax = lieferadresse.Fax,
                                      FirmenZusatz = lieferadresse.Zusatz,
                                      Mobil = lieferadresse.Mobil,
                                      Telefon = lieferadresse.Tel,
                                      Vorname = lieferadresse.Vorname,
                                      Nachname = lieferadresse.Name,
                                      Adresse = new Adresse()
                                      {
                                        Straße = lieferadresse.Strasse,
                                        PLZ = lieferadresse.PLZ,
                                        Ort = lieferadresse.Ort,
                                        Bundesland = lieferadresse.Bundesland,
                                        Land = Land.GetLand(lieferadresse.Land)
                                      },
                                    },
                                  };

                                  sendings.Add(sending);
                                }
                              }

                            }
                          }
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }, settings.JtlAccess);
      }, new UnicornLogin());

      return sendings;
    }

    /// <summary>
    /// Always returns a Kunde, never null. When the order or customer row is missing, it comes back
    /// with none of the fields below assigned. The order is read from the Table variant whatever
    /// the Wawi version.
    /// </summary>
    private static Kunde GetKunde(DatabaseConnector unicorn, DatabaseConnector wawi, long kBestellung)
    {
      var kunde=new Kunde();

      var bestellung=wawi.Select<Wawi.JTL.Table.TBestellung>().Where(Wawi.JTL.Table.TBestellung.Columns.ID, kBestellung).ExecuteFirst();
      if (bestellung != null)
      {
        var tKunde=wawi.Select<TKunde>().Where(TKunde.Columns.ID, bestellung.Kunde_kKunde).ExecuteFirst();
        if (tKunde != null)
        {
          // With no stored Anrede, the salutation is derived from the first name: Männlich gives
          // "Herr", Weiblich gives "Frau", and anything else gives an empty string.
          kunde.Anrede = tKunde.Anrede == null || tKunde.Anrede.HasContent()==false?
            (Draderel.Common.Database.Sex.Sex.GetSex(unicorn, tKunde.Vorname ?? string.Empty) == Geschlecht.Männlich ? "Herr" :
              (Draderel.Common.Database.Sex.Sex.GetSex(unicorn, tKunde.Vorname ?? string.Empty) == Geschlecht.Weiblich ? "Frau" : string.Empty)):
              string.Empty;

          kunde.Vorname = tKunde.Vorname;
          kunde.Nachname = tKunde.Name;
          kunde.Firma = tKunde.Firma;
          kunde.Mobil = tKunde.Mobil;
          kunde.Kundennummer = tKunde.KundenNr;
          kunde.Telefon = tKunde.Tel;
          // Only the country is filled into the customer's address. The EU check and the Vorwahl
          // in getMobil rely on it.
          kunde.Adresse = new Adresse()
          {
            Land = Land.GetLand(tKunde.Land ?? string.Empty)
          };
          kunde.Email = tKunde.EMail;
        }
      }

      return kunde;
    }

  }
}
