/*
 * Builds JTL order positions for the children of a configured article, and reads order state back
 * from the JTL database to sync shipping, payment and cancellation. Each reader starts from orders
 * listed in the unicorn database, or from JTL itself, finds the matching tBestellung and wraps the
 * result in one info object per order. GetVersand walks the split-order chain from
 * GetSplitBestellungen and passes it to AddLieferscheinVersandInfos, which fills in delivery
 * notes, articles and parcels and sets Complete. The static price helpers convert between net and
 * gross with a percentage rate, and CreateKindBestellPos uses them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Interface;
using Draderel.Utils;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Wawi.JTL.Procedures;

namespace Draderel.Wawi.JTL
{
    public partial class JtlConnector
    {
        /// <summary>
        /// Creates one child order position for property i of the configured article and inserts it
        /// through BestellposAnlegen. pos is the caller's running sort index; it advances when the
        /// position object is built, so early returns leave it unchanged. sum is the remaining
        /// gross amount shared by sibling calls: each non-last child reduces it, and the child
        /// called with last=true receives all of it. A missing property, config item or child
        /// article logs a warning and returns without touching sum.
        /// </summary>
        private static void CreateKindBestellPos(DatabaseConnector wawi, VakoArtikel vakoArtikel, long bestellId, ref int pos, int i, String unique, bool last, ref decimal sum)
        {
            Log.ReleaseVerbose("Creating kind bestell pos");
            var eigenschaft = vakoArtikel.Eigenschaften[i];
            if (eigenschaft == null)
            {
                Log.Warning("eigenschaft was null!");
                return;
            }

            // The property value's WawiId is a tKonfigitem key, and that item's Artikel column
            // points to the child article.
            var kindKonfigItem = wawi.Select<TKonfigitem>().Where(TKonfigitem.Columns.ID, eigenschaft.Wert.WawiId).ExecuteFirst();
            if (kindKonfigItem != null)
            {
                var kindArtikel = wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, kindKonfigItem.Artikel).ExecuteFirst();
                if (kindArtikel != null)
                {
                    TSteuersatz steuersatz = null;
                    try
                    {
                        // The tax rate comes from the child article's tax class. A lookup failure
                        // only logs, leaving steuersatz null so the 19 percent default below
                        // applies.
                        steuersatz = wawi.Select<TSteuersatz>().Where(TSteuersatz.Columns.Steuerklasse, kindArtikel.Steuerklasse).ExecuteFirst();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Exception on getting tSteuersatz:");
                        Log.Warning(ex);
                    }

                    TBestellpos bestellPos = null;
                    try
                    {
                        bestellPos = new TBestellpos
                        {
                            Artikel_kArtikel = (int)kindArtikel.Id,
                            Bestellung_kBestellung = (int)bestellId,
                            Anzahl = vakoArtikel.Menge,
                            Rabatt = 0,
                            String = vakoArtikel.Name,
                            VKNetto = kindArtikel.VKNetto,
                            ArtNr = kindArtikel.ArtNr,
                            Type = 1,
                            Hinweis = vakoArtikel.Hinweis,
                            HatUpload = 0,
                            Unique = unique,
                            Konfigitem = (int)kindKonfigItem.Id,
                            Dropshipping = 0,
                            EKNetto = kindArtikel.EKNetto,
                            OrderItemId = null,
                            ItemID = null,
                            TransactionID = null,
                            AmazonBestellungPos = 0,
                            Sort = pos++,
                            BestellStueckliste = 0,
                            StringStandard = vakoArtikel.Name
                        };
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Exception on creating kindBestellpos:");
                        Log.Warning(ex);
                    }

                    // bestellPos is null here only if the initializer threw; then nothing is
                    // inserted and sum stays as it was.
                    if (bestellPos == null) return;

                    try
                    {

                        try
                        {
                            // Rate precedence is the configured article's own rate if defined,
                            // else the child's class rate, else 19. The gross price is then
                            // derived from the child's net price, so net 10 at 19 gives VKPreis
                            // 11.90.
                            bestellPos.MwSt = vakoArtikel.MwSt != Steuer.Undefined
                                ? vakoArtikel.MwSt.Satz
                                : steuersatz == null
                                    ? 19M
                                    : steuersatz.Steuersatz;

                            bestellPos.VKPreis = CalcBrutto(kindArtikel.VKNetto, Steuer.GetSteuer(bestellPos.MwSt));
                        }
                        catch (Exception ex)
                        {
                            Log.Warning("Exception on setting tBestellpos.MwSt and/or tBestellpos.VkNetto");
                            Log.Warning(ex);

                            // If the rate cannot be resolved to a Steuer, price and rate both fall
                            // back to 19 percent, so the two stay consistent.
                            bestellPos.VKPreis = CalcBrutto(kindArtikel.VKNetto, Steuer.MwSt19);
                            bestellPos.MwSt = 19M;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Exception on setting VKPreis and/or MwSt:");
                        Log.Warning(ex);
                    }


                    // The last child takes whatever is left of sum, so the children's gross prices
                    // add up exactly to the starting sum rather than to their list prices.
                    // Example: sum 50, with earlier children at 11.90 and 20.00, leaves 18.10. The
                    // last child gets VKPreis 18.10 and VKNetto 18.10 / 1.19 ≈ 15.21, which
                    // replaces its article's net price.
                    if (last)
                    {
                        try
                        {
                            try
                            {
                                bestellPos.VKNetto = CalcNetto(sum, Steuer.GetSteuer(bestellPos.MwSt));
                            }
                            catch (Exception)
                            {
                                bestellPos.VKNetto = CalcNetto(sum, Steuer.MwSt19);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        bestellPos.VKPreis = sum;
                    }
                    else
                    {
                        // Non-last children keep their own gross price and subtract it from the
                        // shared remainder. sum can go below zero if their prices exceed it.
                        sum -= bestellPos.VKPreis;
                    }

                    try
                    {
                        // Insert failures are logged and swallowed; the sum adjustment above has
                        // already been applied either way.
                        Procedures.Wawi.BestellposAnlegen(wawi, bestellPos);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Exception on calling bestellposAnlegen for kindBestellpos:");
                        Log.Warning(ex);
                    }
                }
                else
                {
                    Log.Warning("tKindArtikel was null!");
                }
            }
            else
            {
                Log.Warning("kindKonfigItem was null!");
            }
        }

        /// <summary>
        /// Draws 10-letter codes until one is not yet used as Unique on any tBestellpos. Each
        /// attempt costs one query, and the loop has no attempt limit.
        /// </summary>
        private string CreateUnique(DatabaseConnector wawi)
        {
            var unique = ShuffleUnique(10);
            while (wawi.Select<TBestellpos>().Where(TBestellpos.Columns.Unique, unique).ExecuteFirst() != null)
            {
                unique = ShuffleUnique(10);
            }
            return unique;
        }

        /// <summary>
        /// Next(n + 1) yields 0 to 25, so each of the count characters is an uppercase letter from
        /// A to Z.
        /// </summary>
        private static string ShuffleUnique(int count)
        {
            var rnd = new Random();
            const int n = 25;
            var ran_string = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                ran_string.Append((char)('A' + rnd.Next(n + 1)));
            }
            return ran_string.ToString();
        }

        /// <summary>
        /// Removes a percentage rate from a gross amount: 119 at 19 gives 119 / 1.19 = 100. A zero
        /// rate divides by 1 and returns brutto unchanged.
        /// </summary>
        public static decimal CalcNetto(decimal brutto, decimal steuer)
        {
            var divider = steuer / 100M + 1M;
            return brutto / divider;
        }
        /// <summary>
        /// Same calculation as the decimal overload, but it reads the rate from Satz and returns
        /// brutto directly when the rate is zero.
        /// </summary>
        public static decimal CalcNetto(decimal brutto, Steuer steuer)
        {
            if (steuer.Satz == 0M) return brutto;
            var divider = steuer.Satz / 100M + 1M;
            return brutto / divider;
        }

        /// <summary>
        /// Inverse of CalcNetto: 100 at 19 percent gives 100 * 1.19 = 119, and a zero rate returns
        /// netto unchanged.
        /// </summary>
        public static decimal CalcBrutto(decimal netto, Steuer steuer)
        {
            if (steuer.Satz == 0M) return netto;
            var divider = steuer.Satz / 100M + 1M;
            return netto * divider;
        }

        /// <summary>
        /// Recovers the rate from a price pair. Values equal within 0.0001 mean no tax, and a net
        /// above gross is Undefined. Otherwise 119 over 100 gives (1.19 - 1) * 100 = 19, which
        /// GetSteuer maps to a Steuer.
        /// </summary>
        public static Steuer CalcSteuer(double netto, double brutto)
        {
            if (MathUtils.IsApproximatelyEqual(netto, brutto, 0.0001)) return Steuer.NoMwSt;
            if (netto > brutto) return Steuer.Undefined;

            return Steuer.GetSteuer((decimal)((brutto / netto - 1) * 100));
        }

        private static string MapWaehrung(Waehrung waehrung)
        {
            return WaehrungsUtil.ToIso(waehrung);
        }

        /// <summary>
        /// Returns one BestellungsInfo for each paid-listed unicorn order whose JTL order exists
        /// and has Bezahlt set. Each info carries only the marketplace order id.
        /// </summary>
        public virtual List<BestellungsInfo> GetBezahlt(DatabaseConnector wawi, DatabaseConnector unicorn)
        {
            var bezahlt = new List<BestellungsInfo>();
            var bestellungen = UBestellung.GetBezahlt(unicorn, Shop);
            foreach (var bestellung in bestellungen)
            {
                // old orders
                if (bestellung.OrderDate != null)
                {
                    // Orders dated more than three months back are skipped; orders with no date
                    // are still checked.
                    if (bestellung.OrderDate < DateTime.Now.AddMonths(-3)) continue;
                }

                var unicornBestellung = new Bestellung
                {
                    ShopId = bestellung.MarketplaceOrderId,
                };

                var bestellungsInfo = new BestellungsInfo(unicornBestellung);
                var wawiBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, bestellung.WawiOrderId).ExecuteFirst();
                if (wawiBestellung == null)
                {
                    try
                    {
                        // When the stored id finds no order, TBestellungAlt may supply another id,
                        // and only a positive result is tried. Any exception leaves the order
                        // unmatched, so it is left out of the result without a log entry.
                        var newWawiOrderId = TBestellungAlt.GetNewWawiOrderId(wawi, bestellung.WawiOrderId);
                        if (newWawiOrderId > 0)
                        {
                            wawiBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, newWawiOrderId).ExecuteFirst();
                        }
                    }
                    catch
                    {

                    }
                }
                if (wawiBestellung != null)
                {
                    if (wawiBestellung.Bezahlt != null)
                    {
                        bezahlt.Add(bestellungsInfo);
                    }
                }
            }

            return bezahlt;
        }

        /// <summary>
        /// Delegates entirely to TVersand for this shop.
        /// </summary>
        public virtual List<BestellVersandInfo> GetLogistikerVersand(DatabaseConnector wawi, DatabaseConnector unicorn)
        {
            return TVersand.GetNonTrackingIdBestellVersandInfos(wawi, unicorn, Shop);
        }

        /// <summary>
        /// Collects shipping info for each unicorn order. getOnlyWaitingTracking switches the
        /// source to orders without tracking and also keeps parcels already recorded in unicorn.
        /// getOnlyWithParcel keeps only orders in which at least one delivery note still has a
        /// parcel after that filter.
        /// </summary>
        public virtual List<BestellVersandInfo> GetVersand(DatabaseConnector wawi, DatabaseConnector unicorn, bool getOnlyWithParcel, bool getOnlyWaitingTracking = false)
        {
            var bestellVersandInfos = new List<BestellVersandInfo>();

            var unsendUBestellungen = !getOnlyWaitingTracking ? UBestellung.GetVersand(unicorn, Shop) : UBestellung.GetWithoutTracking(unicorn, Shop);

            Log.ReleaseVerbose("Got {0} not send orders for {1}", unsendUBestellungen.Count, Shop);

            foreach (var unsendUBestellung in unsendUBestellungen)
            {
                // old orders
                if (unsendUBestellung.OrderDate != null)
                {
                    // Same three-month cutoff as GetBezahlt; orders without a date pass.
                    if (unsendUBestellung.OrderDate < DateTime.Now.AddMonths(-3)) continue;
                }

                var unsendBestellung = unsendUBestellung.ToBestellung(unicorn);

                // Filling in the JTL order number is best effort. Any failure, including one in
                // the fallback id lookup, is swallowed, and the order is processed without the
                // number.
                try
                {
                    var bestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, unsendBestellung.WawiId).ExecuteFirst();
                    if (bestellung == null)
                    {
                        try
                        {
                            var newWawiOrderId = TBestellungAlt.GetNewWawiOrderId(wawi, unsendBestellung.WawiId);
                            if (newWawiOrderId > 0)
                            {
                                bestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, newWawiOrderId).ExecuteFirst();
                            }
                        }
                        catch
                        {

                        }
                    }
                    if (bestellung != null && bestellung.BestellNr.HasContent())
                    {
                        unsendBestellung.WawiAuftragsNummer = bestellung.BestellNr;
                    }
                }
                catch
                {

                }

                var bestellVersandInfo = new BestellVersandInfo(unsendBestellung);

                // The chain is walked from the order's stored WawiId. All split orders found share
                // this one BestellVersandInfo.
                var splitBestellungen = GetSplitBestellungen(wawi, unsendBestellung.WawiId);

                // getOnlyWaitingTracking is passed as alsoAlreadySetVersand, so in that mode
                // parcels already known to unicorn are kept.
                AddLieferscheinVersandInfos(wawi, unicorn, splitBestellungen, unsendBestellung, bestellVersandInfo, getOnlyWaitingTracking);

                var added = false;

                if (bestellVersandInfo.LieferscheinVersandInfos != null)
                {
                    Log.ReleaseVerbose("{0} Got {1} delivery notes", unsendBestellung, bestellVersandInfo.LieferscheinVersandInfos.Count);
                    foreach (var lieferscheinVersandInfo in bestellVersandInfo.LieferscheinVersandInfos)
                    {
                        if (getOnlyWithParcel)
                        {
                            if (lieferscheinVersandInfo.VersandInfos == null || lieferscheinVersandInfo.VersandInfos.Count <= 0)
                            {
                                continue;
                            }

                            // The whole order is added once, at the first delivery note that has a
                            // parcel, and later notes are not examined.
                            bestellVersandInfos.Add(bestellVersandInfo);
                            added = true;
                            break;
                        }

                        // Without getOnlyWithParcel, the order is added once if it has any
                        // delivery note. Orders without any delivery note are not added at all.
                        bestellVersandInfos.Add(bestellVersandInfo);
                        break;
                    }
                }
                if (getOnlyWithParcel && !added)
                {
                    Log.ReleaseVerbose("{0} has no parcels", unsendBestellung);
                }
            }

            return bestellVersandInfos;
        }

        /// <summary>
        /// Fills bestellVersandInfo with one entry per delivery note of every order in the chain,
        /// then sets Complete. With alsoAlreadySetVersand, parcels that unicorn already lists for
        /// this order are kept. Otherwise only parcels not yet there are added, so a note can end
        /// up with an empty VersandInfos.
        /// </summary>
        private void AddLieferscheinVersandInfos(DatabaseConnector wawi, DatabaseConnector unicorn, List<TBestellung> tBestellungen, Bestellung bestellung, BestellVersandInfo bestellVersandInfo, bool alsoAlreadySetVersand = false)
        {
            foreach (var tBestellung in tBestellungen)
            {
                var lieferadresse = wawi.Select<TLieferadresse>().Where(TLieferadresse.Columns.ID, tBestellung.LieferAdresse).ExecuteFirst();
                // Orders without a delivery address contribute no delivery notes, because each
                // parcel needs the address postcode. Their positions still count in the
                // completeness check below.
                if (lieferadresse != null)
                {
                    foreach (var lieferschein in wawi.Select<TLieferschein>().Where(TLieferschein.Columns.Bestellung, tBestellung.Id).Execute())
                    {
                        var lieferscheinVersandInfo = lieferschein.ToLieferscheinVersandInfo();

                        // Artikel
                        var lieferscheinPoss = wawi.Select<TLieferscheinPos>().Where(TLieferscheinPos.Columns.Lieferschein, lieferschein.Id).Execute();
                        Log.ReleaseVerbose("{0} {1} Got {2} delivery pos", bestellung, lieferscheinVersandInfo, lieferscheinPoss.Count);
                        foreach (var lieferscheinPos in lieferscheinPoss)
                        {
                            var bestellPos = wawi.Select<TBestellpos>().Where(TBestellpos.Columns.ID, lieferscheinPos.BestellPos).ExecuteFirst();
                            if (bestellPos != null)
                            {
                                var artikel = wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, bestellPos.Artikel_kArtikel).ExecuteFirst();
                                if (artikel != null)
                                {
                                    var unsendArtikel = artikel.CreateMinimumArtikel(wawi, unicorn, Shop, new List<Sprache>(), new List<Features>(), 1);
                                    // The quantity is the amount delivered on this note, cast to
                                    // long, so a fractional Anzahl is truncated: 2.5 becomes 2.
                                    unsendArtikel.Menge = (long)lieferscheinPos.Anzahl;
                                    lieferscheinVersandInfo.Artikel.Add(unsendArtikel);
                                }
                            }
                        }
                        Log.ReleaseVerbose("{0} {1} Got {2} found artikel", bestellung, lieferscheinVersandInfo, lieferscheinVersandInfo.Artikel.Count);

                        // Versand (Barcode)
                        var versende = wawi.Select<TVersand>().Where(TVersand.Columns.Lieferschein, lieferschein.Id).Execute();
                        Log.ReleaseVerbose("{0} {1} Got {2} parcels", bestellung, lieferscheinVersandInfo, versende.Count);
                        foreach (var tVersand in versende)
                        {
                            var versandInfo = tVersand.ToVersandInfo(wawi, lieferadresse.PLZ, tBestellung.Id, Shop);
                            if (alsoAlreadySetVersand || !UVersand.Contains(unicorn, Shop, bestellung, versandInfo))
                            {
                                lieferscheinVersandInfo.VersandInfos.Add(versandInfo);
                                Log.ReleaseVerbose("{0} {1} {2} unsent", bestellung, lieferscheinVersandInfo, versandInfo);
                            }
                            else
                            {
                                Log.ReleaseVerbose("{0} {1} {2} sent", bestellung, lieferscheinVersandInfo, versandInfo);
                            }
                        }
                        // The note is added even when it has no articles or no new parcels.
                        bestellVersandInfo.LieferscheinVersandInfos.Add(lieferscheinVersandInfo);
                    }
                }
            }

            // Complete starts true. Any type 1 position that its own order's delivery notes do not
            // fully cover clears it. Type 2 positions are excluded by the query, and other types
            // are not checked. With an empty chain, Complete stays true.
            bestellVersandInfo.Complete = true;
            foreach (var tBestellung in tBestellungen)
            {
                var tBestellPoss = wawi.Select<TBestellpos>().Where(TBestellpos.Columns.Bestellung_kBestellung, tBestellung.Id).Where(TBestellpos.Columns.Type, "!=", 2).Execute();
                Log.ReleaseVerbose("{0} Bestellposn #{1} [{2}]", bestellung, tBestellPoss.Count, tBestellPoss.Map(pos => pos.Id).Implode(", "));
                foreach (var tBestellPos in tBestellPoss)
                {
                    if (tBestellPos.Type == 1)
                    {
                        // Sums the delivered quantities of this position only across delivery
                        // notes of the same order, so notes of other split orders do not count.
                        // Example: ordered 3, delivered 2 on one note and nothing elsewhere gives
                        // sum 2, and 3 > 2 marks the order incomplete.
                        var sum = wawi.AggregateFunction<TLieferscheinPos>().Sum(TLieferscheinPos.Columns.Anzahl).Where(TLieferscheinPos.Columns.BestellPos, "=", tBestellPos.Id, string.Format(" AND kLieferschein IN (SELECT kLieferschein FROM tLieferschein WHERE kBestellung = {0})", tBestellPos.Bestellung_kBestellung)).ExecuteInt64();
                        var lieferscheinPoss = wawi.Select<TLieferscheinPos>().Where(TLieferscheinPos.Columns.BestellPos, "=", tBestellPos.Id, string.Format(" AND kLieferschein IN (SELECT kLieferschein FROM tLieferschein WHERE kBestellung = {0})", tBestellPos.Bestellung_kBestellung)).Execute();

                        Log.ReleaseVerbose("{0} Bestellpos {1} Lieferscheine #{2}", bestellung, tBestellPos.Artikel_kArtikel, sum);
                        Log.ReleaseVerbose("{0} Bestellpos {1} Lieferscheine [{2}]", bestellung, tBestellPos.Artikel_kArtikel, lieferscheinPoss.Map(pos => pos.BestellPos).Implode(", "));

                        if (tBestellPos.Anzahl > sum)
                        {
                            bestellVersandInfo.Complete = false;
                            // Only the inner loop ends here. The remaining orders are still
                            // queried, but Complete stays false.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows SplitBestellung from the given order, collecting the start order first and each
        /// linked order after it. The walk ends only when a lookup finds no row, and an unknown
        /// parentId yields an empty list.
        /// </summary>
        private static List<TBestellung> GetSplitBestellungen(DatabaseConnector wawi, long parentId)
        {
            var result = new List<TBestellung>();
            for (var tBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, parentId).ExecuteFirst(); tBestellung != null; tBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, tBestellung.SplitBestellung).ExecuteFirst())
            {
                result.Add(tBestellung);
            }
            return result;
        }

        /// <summary>
        /// Builds a Storno for each JTL order that is flagged Storno, is on PlatformDraderel and
        /// was created within the last days days. The order must also be known in unicorn for this
        /// shop and not yet marked Canceled there. All positions are read regardless of Type, and a
        /// Storno is returned even when no article resolves.
        /// </summary>
        public virtual List<Storno> GetStorno(DatabaseConnector wawi, DatabaseConnector unicorn, int days)
        {
            var result = new List<Storno>();
            var orders = wawi.Select<TBestellung>().Where(TBestellung.Columns.Storno, 1).Where(TBestellung.Columns.Platform, JtlConnector.PlatformDraderel).Where(TBestellung.Columns.Erstellt, ">=", DateTime.Now.AddDays(-days)).Execute();
            foreach (var tBestellung in orders)
            {
                var unicornOrder = UBestellung.GetByWawiId(unicorn, Shop, new Bestellung { WawiId = tBestellung.Id });
                if (unicornOrder == null) continue;
                if (unicornOrder.Canceled) continue;

                // The cancellation carries only the marketplace id and, if present, the JTL order
                // number; a failure reading it is ignored.
                var bestellung = new Bestellung { ShopId = unicornOrder.MarketplaceOrderId };

                try
                {
                    if (tBestellung.BestellNr.HasContent())
                    {
                        bestellung.WawiAuftragsNummer = tBestellung.BestellNr;
                    }
                }
                catch
                {

                }

                var bestellpos = wawi.Select<TBestellpos>().Where(TBestellpos.Columns.Bestellung_kBestellung, tBestellung.Id).Execute();
                foreach (var tBestellpos in bestellpos)
                {
                    var tArtikel = wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, tBestellpos.Artikel_kArtikel).ExecuteFirst();
                    if (tArtikel == null) continue;

                    // A full article is built here, not the minimal one used for delivery notes;
                    // positions whose article or build result is missing are skipped.
                    var unsendArtikel = tArtikel.CreateArtikel(wawi, unicorn, Shop, new List<Sprache>(), new List<Features>(), 1);
                    if (unsendArtikel == null) continue;

                    // The unicorn article id is filled in only when unicorn has the article;
                    // otherwise ShopId keeps whatever CreateArtikel set.
                    var uArtikel = UArtikel.GetFromWawiId(unicorn, Shop, unsendArtikel);

                    if (uArtikel != null)
                    {
                        unsendArtikel.ShopId = uArtikel.ShopArtId;
                    }

                    // The quantity is the full ordered amount, truncated to long.
                    unsendArtikel.Menge = (long)tBestellpos.Anzahl;
                    bestellung.Artikel.Add(unsendArtikel);
                }

                result.Add(new Storno(bestellung));
            }

            return result;
        }
    }
}
