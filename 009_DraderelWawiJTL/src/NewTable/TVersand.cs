/*
 * Maps rows of the tVersand shipment table to typed properties and turns shipments into
 * VersandInfo objects with a carrier name and a filled-in tracking URL.
 * GetNonTrackingIdBestellVersandInfos selects shipments that have no tracking code yet. For each
 * one it builds or reuses a delivery-note entry with its articles and an order entry, keeping both
 * in dictionaries local to that call. It then converts the shipment through ToVersandInfo, which
 * resolves the carrier along a chain of fallbacks and fills URL placeholders through CreateUrl.
 * Save writes tracking number, weight and ship date back onto an existing row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Exchange;
using Draderel.Common.Exchange.Logistiker;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Utils;
using Draderel.Wawi.JTL;
using Draderel.Wawi.JTL.Table;

namespace Draderel.Wawi.JTL.NewTable
{
    public sealed class TVersand : WawiTable
    {
        /// <summary>
        /// Hands the Columns enum type to the base class; RegisterColumns supplies the matching
        /// database column names.
        /// </summary>
        public TVersand() : base(typeof(Columns))
        {
        }

        public override string TableName
        {
            get { return "tVersand"; }
        }

        public int Lieferschein
        {
            get { return GetInt32(Columns.Lieferschein); }
            set { this[Columns.Lieferschein] = value; }
        }

        public int Benutzer
        {
            get { return GetInt32(Columns.Benutzer); }
            set { this[Columns.Benutzer] = value; }
        }

        public int Logistik
        {
            get { return GetInt32(Columns.Logistik); }
            set { this[Columns.Logistik] = value; }
        }

        public string IdentCode
        {
            // A null value becomes an empty string, and carriage returns and line feeds are
            // removed anywhere in the code, so "AB\r\n12" reads as "AB12". The setter stores the
            // value unchanged.
            get { return ((string)this[Columns.IdentCode] ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty); }
            set { this[Columns.IdentCode] = value; }
        }

        public DateTime? Erstellt
        {
            get { return (DateTime?)this[Columns.Erstellt]; }
            set { this[Columns.Erstellt] = value; }
        }

        public string Hinweis
        {
            get { return (string)this[Columns.Hinweis]; }
            set { this[Columns.Hinweis] = value; }
        }

        public decimal Gewicht
        {
            get { return GetDecimal(Columns.Gewicht); }
            set { this[Columns.Gewicht] = value; }
        }

        public int VersandArt
        {
            get { return GetInt32(Columns.VersandArt); }
            set { this[Columns.VersandArt] = value; }
        }

        public string Logistiker
        {
            get { return (string)this[Columns.Logistiker]; }
            set { this[Columns.Logistiker] = value; }
        }

        public string FulfillmentCenter
        {
            get { return (string)this[Columns.FulfillmentCenter]; }
            set { this[Columns.FulfillmentCenter] = value; }
        }

        public DateTime? Ankunftszeit
        {
            get { return (DateTime?)this[Columns.Ankunftszeit]; }
            set { this[Columns.Ankunftszeit] = value; }
        }

        public int VerpackZeitSek
        {
            get { return GetInt32(Columns.VerpackZeitSek); }
            set { this[Columns.VerpackZeitSek] = value; }
        }

        public DateTime? Versendet
        {
            get { return (DateTime?)this[Columns.Versendet]; }
            set { this[Columns.Versendet] = value; }
        }

        public int Status
        {
            get { return GetInt32(Columns.Status); }
            set { this[Columns.Status] = value; }
        }

        public int VersandLabel
        {
            get { return GetInt32(Columns.VersandLabel); }
            set { this[Columns.VersandLabel] = value; }
        }

        public string ShipmentId
        {
            // Cleaned the same way as IdentCode: null reads as empty, and CR and LF characters are
            // stripped on read only.
            get { return ((string)this[Columns.ShipmentId] ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty); }
            set { this[Columns.ShipmentId] = value; }
        }

        /// <summary>
        /// Each of the 17 Columns members, ID included, is paired here with its column name in
        /// tVersand.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn(Columns.ID, "kVersand");
            RegisterColumn(Columns.Lieferschein, "kLieferschein");
            RegisterColumn(Columns.Benutzer, "kBenutzer");
            RegisterColumn(Columns.Logistik, "kLogistik");
            RegisterColumn(Columns.IdentCode, "cIdentCode");
            RegisterColumn(Columns.Erstellt, "dErstellt");
            RegisterColumn(Columns.Hinweis, "cHinweis");
            RegisterColumn(Columns.Gewicht, "fGewicht");
            RegisterColumn(Columns.VersandArt, "kVersandArt");
            RegisterColumn(Columns.Logistiker, "cLogistiker");
            RegisterColumn(Columns.FulfillmentCenter, "cFulfillmentCenter");
            RegisterColumn(Columns.Ankunftszeit, "dAnkunftszeit");
            RegisterColumn(Columns.VerpackZeitSek, "nVerpackZeitSek");
            RegisterColumn(Columns.Versendet, "dVersendet");
            RegisterColumn(Columns.Status, "nStatus");
            RegisterColumn(Columns.VersandLabel, "kVersandLabel");
            RegisterColumn(Columns.ShipmentId, "cShipmentId");
        }

        public enum Columns
        {
            ID,
            Lieferschein,
            Benutzer,
            Logistik,
            IdentCode,
            Erstellt,
            Hinweis,
            Gewicht,
            VersandArt,
            Logistiker,
            FulfillmentCenter,
            Ankunftszeit,
            VerpackZeitSek,
            Versendet,
            Status,
            VersandLabel,
            ShipmentId
        }

        #region STATIC

        /// <summary>
        /// Updates only an existing row found by info.WawiId and never inserts. When no row
        /// matches, the call does nothing. Only the tracking code, weight and ship date are copied;
        /// every other column keeps its stored value.
        /// </summary>
        public static void Save(DatabaseConnector wawi, VersandInfo info)
        {
            TVersand tVersand = wawi.Select<TVersand>().Where(Columns.ID, info.WawiId).ExecuteFirst();
            if(tVersand != null)
            {
                tVersand.IdentCode = info.TrackingNummer;
                tVersand.Gewicht = info.Gewicht;
                tVersand.Versendet = info.Versanddatum;

                wawi.Save(tVersand);
            }
        }

        public static List<BestellVersandInfo> GetNonTrackingIdBestellVersandInfos(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop)
        {
            // The string fragments produce the condition "AND (cIdentCode IS NULL OR cIdentCode =
            // '')". This selects shipments without a tracking code, whether the column is null or
            // empty. The parentheses keep the OR from escaping any other conditions of the query.
            var tVersands = wawi.Select<TVersand>().Where("AND (", Columns.IdentCode, "IS NULL", string.Empty).Where("OR", Columns.IdentCode, "=", string.Empty, ")").Execute();
            // Both dictionaries live only for this call. They let several shipments of the same
            // delivery note or order share one entry instead of loading it again.
            var lieferscheinVersandInfos = new Dictionary<long, LieferscheinVersandInfo>();
            var bestellVersandInfos = new Dictionary<long, BestellVersandInfo>();
            foreach(var tVersand in tVersands)
            {
                var lieferscheinVersandInfo = GetLieferscheinVersandInfo(wawi, unicorn, shop, tVersand, lieferscheinVersandInfos);
                // A shipment whose delivery note no longer exists is skipped entirely.
                if(lieferscheinVersandInfo != null)
                {
                    var bestellVersandInfo = GetBestellVersandInfo(wawi, bestellVersandInfos, tVersand);
                    // When the order behind the delivery note cannot be found, the shipment is
                    // dropped. Its delivery-note entry, with its articles, may already be in the
                    // cache by then.
                    if(bestellVersandInfo != null)
                    {
                        // Placeholder postcode used for the #PLZ# part of the tracking URL
                        // whenever no order, address or Adresse object is available.
                        var plz = "99999";
                        var bestellung = bestellVersandInfo.Bestellung;
                        var id = 0L;
                        if(bestellung != null)
                        {
                            // The delivery address is preferred; the customer's own address is
                            // used only when the order has none.
                            var anschrift = bestellung.Lieferanschrift ?? bestellung.Kunde;
                            if(anschrift != null)
                            {
                                var adresse = anschrift.Adresse;
                                if(adresse != null)
                                    plz = adresse.PLZ;
                            }

                            id = bestellung.WawiId;
                        }

                        // id stays 0 when the order is null. ToVersandInfo then finds no order to
                        // take a missing shipping method from.
                        var versandInfo = tVersand.ToVersandInfo(wawi, plz, id, shop);
                        // Shipments already recorded in the unicorn database for this shop and
                        // order are not reported again.
                        if (!UVersand.Contains(unicorn, shop, bestellung, versandInfo))
                        {
                            lieferscheinVersandInfo.VersandInfos.Add(versandInfo);
                            // The delivery-note entry comes from the shared cache, so the same
                            // object turns up once per shipment. This check keeps it from being
                            // attached to the order more than once.
                            if (!bestellVersandInfo.LieferscheinVersandInfos.Contains(lieferscheinVersandInfo))
                                bestellVersandInfo.LieferscheinVersandInfos.Add(lieferscheinVersandInfo);
                        }
                    }
                }
            }

            return bestellVersandInfos.Values.ToList();
        }

        /// <summary>
        /// Returns the cached delivery note info, or loads and caches it. Its articles are added
        /// only when the info is first loaded. If the delivery note is missing, null is returned.
        /// </summary>
        private static LieferscheinVersandInfo GetLieferscheinVersandInfo(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, TVersand tVersand, Dictionary<long, LieferscheinVersandInfo> lieferscheinVersandInfos)
        {
            // A cache hit returns at once, so the article list below is built only the first time
            // a delivery note is seen.
            var lieferscheinVersandInfo = lieferscheinVersandInfos.Get(tVersand.Lieferschein, null);
            if(lieferscheinVersandInfo != null)
                return lieferscheinVersandInfo;

            var lieferschein = wawi.Select<TLieferschein>().Where(TLieferschein.Columns.ID, tVersand.Lieferschein).ExecuteFirst();
            if(lieferschein == null)
                return null;

            lieferscheinVersandInfo = lieferschein.ToLieferscheinVersandInfo();
            // The entry is cached before its articles are added. Any later lookup for this
            // delivery note gets the same object, which is filled in the loop below.
            lieferscheinVersandInfos[lieferscheinVersandInfo.WawiId] = lieferscheinVersandInfo;

            // Each position is resolved through its order position to the article, costing two
            // further queries per position. Positions whose order position or article is missing
            // are left out.
            var positions = wawi.Select<TLieferscheinPos>().Where(TLieferscheinPos.Columns.Lieferschein, tVersand.Lieferschein).Execute();
            foreach(var position in positions)
            {
                var bestellPosition = wawi.Select<TBestellpos>().Where(TBestellpos.Columns.ID, position.BestellPos).ExecuteFirst();
                if(bestellPosition != null)
                {
                    var tArtikel = wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, bestellPosition.Artikel_kArtikel).ExecuteFirst();
                    if(tArtikel != null)
                    {
                        // Empty language and feature lists are passed, so only the minimal article
                        // data is built. The quantity is then overwritten with the delivery-note
                        // position's count.
                        var artikel = tArtikel.CreateMinimumArtikel(wawi, unicorn, shop, new List<Sprache>(), new List<Features>(), 1);
                        artikel.Menge = (long)position.Anzahl;
                        lieferscheinVersandInfo.Artikel.Add(artikel);
                    }
                }
            }

            return lieferscheinVersandInfo;
        }

        /// <summary>
        /// The cache is read and written by the order id of the shipment's delivery note, so every
        /// shipment of one order shares the same entry.
        /// </summary>
        private static BestellVersandInfo GetBestellVersandInfo(DatabaseConnector wawi, Dictionary<long, BestellVersandInfo> bestellVersandInfos, TVersand tVersand)
        {
            BestellVersandInfo bestellVersandInfo = null;
            // The delivery note is read again here rather than taken from the other cache, because
            // only its order id is needed as the key.
            var lieferschein = wawi.Select<TLieferschein>().Where(TLieferschein.Columns.ID, tVersand.Lieferschein).ExecuteFirst();
            if(lieferschein != null)
            {
                var bestellungId = lieferschein.Bestellung;
                bestellVersandInfo = bestellVersandInfos.Get(bestellungId, null);
                if(bestellVersandInfo == null)
                {
                    var tBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, lieferschein.Bestellung).ExecuteFirst();
                    if (tBestellung != null)
                    {
                        // The order is converted only on a cache miss. If tBestellung is missing,
                        // null is returned and nothing is cached, so the next shipment of that
                        // order queries again.
                        bestellVersandInfo=new BestellVersandInfo(tBestellung.ToBestellung(wawi));
                        bestellVersandInfos[bestellungId]=bestellVersandInfo;
                    }
                }
            }

            return bestellVersandInfo;
        }

        /// <summary>
        /// Copies only the fields stored on this row. Carrier, tracking URL and shipping-method
        /// flags stay unset until the overload below fills them.
        /// </summary>
        public VersandInfo ToVersandInfo()
        {
            var info = new VersandInfo();
            info.WawiId = Id;
            info.TrackingNummer = IdentCode;
            info.Gewicht = Gewicht;
            info.Versanddatum = Versendet;
            info.Hinweis = Hinweis;
            return info;
        }

        /// <summary>
        /// Resolves the carrier in order of precedence. It tries the linked tLogistik row first,
        /// then the free-text Logistiker column, and then the shipping method's Amazon code, eBay
        /// code, numeric carrier id, URL template and name. If all of these fail it falls back to
        /// "Andere". Any exception is logged and the partly filled info is still returned.
        /// </summary>
        public VersandInfo ToVersandInfo(DatabaseConnector wawi, string plz, long bestellId, UShop shop)
        {
            var info = ToVersandInfo();
            try
            {
                TLogistik tLogistik=null;
                // A Logistik id of 0 or less means no linked carrier row. A failed lookup is
                // swallowed, so resolution falls through to the free-text Logistiker column.
                if(Logistik > 0)
                {
                    try
                    {
                        tLogistik = wawi.Select<TLogistik>().Where(TLogistik.Columns.ID, Logistik).ExecuteFirst();
                    }
                    catch {}
                }

                if(tLogistik != null)
                {
                    info.Versanddienstleister=tLogistik.Name;

                    // When the carrier row has no URL, the shop's known carrier with the same name
                    // supplies one. The value is written only onto this in-memory row and is not
                    // saved here.
                    if(!TextUtils.HasContent(tLogistik.URL))
                    {
                        var logistiker = LogistikerUtils.GetLogistiker(shop, tLogistik.Name);
                        if(logistiker != null)
                            tLogistik.URL=logistiker.TrackingUrl;
                    }

                    info.TrackingUrl=CreateUrl(tLogistik.URL, IdentCode, plz, Erstellt);
                }
                else if(TextUtils.HasContent(Logistiker))
                {
                    var logistiker = LogistikerUtils.GetLogistiker(shop, Logistiker);
                    if(logistiker != null)
                    {
                        info.Versanddienstleister = logistiker.Name;
                        info.TrackingUrl = CreateUrl(logistiker.TrackingUrl, IdentCode, plz, Erstellt);
                    }
                }

                // A shipment without a shipping method takes it from the order identified by
                // bestellId. The value is assigned to this row's VersandArt but not saved here. A
                // failure only logs a warning, and the lookup below then runs with 0.
                if(VersandArt == 0)
                {
                    try
                    {
                        if(JtlConnector.MinVersion > TVersion.GetVersion(wawi, shop))
                        {
                            var tBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, bestellId).ExecuteFirst();
                            if(tBestellung != null)
                                VersandArt = System.Convert.ToInt32(tBestellung.VersandArt_kVersandArt);
                        }
                        else
                        {
                            var tBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, bestellId).ExecuteFirst();
                            if (tBestellung != null)
                                VersandArt = System.Convert.ToInt32(tBestellung.VersandArt_kVersandArt);
                        }
                    }
                    catch(Exception ex)
                    {
                        Log.Warning(ex);
                    }
                }

                var vaTable = wawi.Select<TVersandart>().Where(TVersandart.Columns.ID, VersandArt).ExecuteFirst();
                // Used only in the warning message when no carrier can be mapped.
                var versandArt = "unknown";
                if(vaTable != null)
                {
                    versandArt = vaTable.Name;

                    info.Express = vaTable.Express;
                    info.VerwiegePflicht = vaTable.VerwiegePflicht;
                    // The required-input flag is converted to an int, and any value above 0 counts
                    // as true.
                    info.TrackingIDPflicht = Convert.ToInt32(vaTable.TrackingIDEingabePflicht) > 0;

                    if(!TextUtils.HasContent(info.Versanddienstleister) && TVersion.GetVersion(wawi, shop) >= JtlConnector.MinVersion)
                    {
                        var tVersandart = wawi.Select<TVersandart>().Where(TVersandart.Columns.ID, VersandArt).ExecuteFirst();
                        if(tVersandart != null && !TextUtils.HasContent(info.Versanddienstleister))
                        {
                            // Every fallback step below sets both carrier name and tracking URL
                            // together. Each runs only while the carrier name is still empty, so
                            // the first match wins.
                            var logistiker = LogistikerUtils.GetLogistiker(shop, tVersandart.AmazonCarrierCode);
                            if(logistiker != null)
                            {
                                info.Versanddienstleister=logistiker.Name;
                                info.TrackingUrl=CreateUrl(logistiker.TrackingUrl, IdentCode, plz, Erstellt);
                            }

                            if(!TextUtils.HasContent(info.Versanddienstleister))
                            {
                                logistiker = LogistikerUtils.GetLogistiker(shop, tVersandart.EbayCarrierCode);
                                if(logistiker != null)
                                {
                                    info.Versanddienstleister = logistiker.Name;
                                    info.TrackingUrl = CreateUrl(logistiker.TrackingUrl, IdentCode, plz, Erstellt);
                                }

                                if(!TextUtils.HasContent(info.Versanddienstleister))
                                {
                                    if(tVersandart.Versanddienstleister != null)
                                    {
                                        // internal
                                        ILogistiker miscLogistiker = null;
                                        // Maps the shipping method's numeric carrier id to a
                                        // built-in carrier: 0 and 1 to DHL, 2 to DPD, 3 to Hermes
                                        // and 4 to DeutschePost. Any other value leaves the
                                        // carrier unresolved for the next step.
                                        switch(tVersandart.Versanddienstleister.Value)
                                        {
                                            case 0:
                                            case 1:
                                                miscLogistiker = new DHL();
                                                break;

                                            case 2:
                                                miscLogistiker = new DPD();
                                                break;

                                            case 3:
                                                miscLogistiker = new Hermes();
                                                break;

                                            case 4:
                                                miscLogistiker = new DeutschePost();
                                                break;

                                            default:
                                                break;
                                        }

                                        if(miscLogistiker != null)
                                        {
                                            info.Versanddienstleister=miscLogistiker.Name;
                                            info.TrackingUrl=CreateUrl(miscLogistiker.TrackingUrl, IdentCode, plz, Erstellt);
                                        }
                                    }
                                }

                                if(!TextUtils.HasContent(info.Versanddienstleister))
                                {
                                    // search for URL
                                    var versandHandler = LogistikerUtils.GetLogistiker(shop, tVersandart.TrackingUrlTemplate);
                                    if(versandHandler!=null)
                                    {
                                        info.Versanddienstleister = versandHandler.Name;
                                        info.TrackingUrl = CreateUrl(versandHandler.TrackingUrl, IdentCode, plz, Erstellt);
                                    }
                                }
                            }
                        }
                    }

                    if(!TextUtils.HasContent(info.Versanddienstleister))
                    {
                        // Last attempt before the default: the shipping method's name is looked up
                        // as a carrier name.
                        var logistiker = LogistikerUtils.GetLogistiker(shop, vaTable.Name);
                        if(logistiker != null)
                        {
                            info.Versanddienstleister=logistiker.Name;
                            info.TrackingUrl=CreateUrl(logistiker.TrackingUrl, IdentCode, plz, Erstellt);
                        }
                    }
                }

                if(!TextUtils.HasContent(info.Versanddienstleister))
                {
                    Log.Warning(string.Format("Couldnt map logistiker for versandart {0} ({1}) - please rename versandart with logistikername", versandArt, VersandArt));
                    // Uses the name of the Andere enum member as the carrier. TrackingUrl stays as
                    // it was, which is normally unset when this point is reached.
                    info.Versanddienstleister = VersandDienstleister.Andere.ToString();
                }
            }
            catch(Exception ex)
            {
                Log.Warning(ex);
            }

            return info;
        }

        /// <summary>
        /// Returns an empty string when there is no template. It returns the template untouched,
        /// placeholders included, when there is no tracking code.
        /// </summary>
        private static string CreateUrl(string url, string identcode, string plz, DateTime? erstellt)
        {
            try
            {
                if(!TextUtils.HasContent(url))
                    return string.Empty;

                if(!TextUtils.HasContent(identcode))
                    return url;

                // Only space, &, = and ? are percent-encoded, so "A B&1" becomes "A%20B%261".
                // Other characters, including % itself, pass through as they are.
                identcode = identcode.Replace(" ", "%20");
                identcode = identcode.Replace("&", "%26");
                identcode = identcode.Replace("=", "%3D");
                identcode = identcode.Replace("?", "%3F");

                url = url.Replace("#IdentCode#", identcode);
                // A null postcode removes the #PLZ# placeholder instead of leaving it in the URL.
                url = url.Replace("#PLZ#", plz ?? string.Empty);
                // Without a creation date, the #Tag#, #Monat# and #Jahr# placeholders stay in the
                // URL unchanged. With one, they become the two-digit day, the two-digit month and
                // the four-digit year.
                if(erstellt != null)
                {
                    url = url.Replace("#Tag#", string.Format("{0:dd}", erstellt));
                    url = url.Replace("#Monat#", string.Format("{0:MM}", erstellt));
                    url = url.Replace("#Jahr#", string.Format("{0:yyyy}", erstellt));
                }
            }
            catch(ArgumentNullException) { }
            catch(ArgumentException) { }
            catch(NullReferenceException) { }

            return url;
        }

        #endregion
    }
}
