/*
 * Undoes a partly written order in the JTL database by deleting the rows whose ids were recorded
 * in a dictionary keyed by table name. Each deletion runs in its own ExceptionUtils.DoCatched
 * call, and the steps run in a fixed order. Payment data, order positions and order attributes go
 * first, then the order itself, then addresses and bank data, and the customer last. When an order
 * object is passed in, the rollup is also recorded through TLog.
 */
using System;
using System.Collections.Generic;
using Draderel.Common.Database;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Wawi.JTL.Table;

namespace Draderel.Wawi.JTL {
    public partial class JtlConnector : IWawiConnector {
        /// <summary>
        /// Each key is a fixed string naming one recorded row, and its value is that row's id. A
        /// missing key means that row was never written and is skipped. Keys other than those
        /// checked below are ignored.
        /// </summary>
        private void RollUp(DatabaseConnector wawi, Dictionary<string, long> rollupDic, Bestellung bestellung) {
            // A null or empty dictionary returns at once, with no log lines and no TLog entry,
            // even when bestellung is set.
            if (rollupDic == null || rollupDic.Count == 0) return;
            Log.Info("Start rollup process");

            // This id is converted to int. Convert.ToInt32 throws OverflowException for a value
            // outside the Int32 range, for example 3000000000, and that happens inside the
            // DoCatched lambda.
            if (rollupDic.ContainsKey("TBestellungEckDaten")) ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TBestellungEckDaten {Id = Convert.ToInt32(rollupDic["TBestellungEckDaten"])}).Execute());
            if (rollupDic.ContainsKey("TInetzahlungsinfo")) ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TInetzahlungsinfo {Id = rollupDic["TInetzahlungsinfo"]}).Execute());
            if (rollupDic.ContainsKey("TZahlung")) ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TZahlung {Id = rollupDic["TZahlung"]}).Execute());
            // Shipping and coupon positions are removed through the BestellposLoeschen procedure
            // wrapper rather than a direct table delete.
            if (rollupDic.ContainsKey("TBestellposVersand")) ExceptionUtils.DoCatched(() => Procedures.Wawi.BestellposLoeschen(wawi, rollupDic["TBestellposVersand"]));
            if (rollupDic.ContainsKey("TBestellposCoupon")) ExceptionUtils.DoCatched(() => Procedures.Wawi.BestellposLoeschen(wawi, rollupDic["TBestellposCoupon"]));
            // Five different keys all delete rows of TBestellungAttribute, each with its own
            // recorded attribute id.
            if (rollupDic.ContainsKey("TBestellungAttribute")) ExceptionUtils.DoCatched(() => wawi.Delete(new Table.TBestellungAttribute {Id = rollupDic["TBestellungAttribute"]}).Execute());
            if (rollupDic.ContainsKey("TBestellungAttributeOriginalReMail")) ExceptionUtils.DoCatched(() => wawi.Delete(new Table.TBestellungAttribute {Id = rollupDic["TBestellungAttributeOriginalReMail"]}).Execute());
            if (rollupDic.ContainsKey("TBestellungAttributeOriginalLiMail")) ExceptionUtils.DoCatched(() => wawi.Delete(new Table.TBestellungAttribute {Id = rollupDic["TBestellungAttributeOriginalLiMail"]}).Execute());
            if (rollupDic.ContainsKey("TBestellungAttributeOriginalAdresse")) ExceptionUtils.DoCatched(() => wawi.Delete(new Table.TBestellungAttribute {Id = rollupDic["TBestellungAttributeOriginalAdresse"]}).Execute());
            if (rollupDic.ContainsKey("TBestellungAttributAddressChanges")) ExceptionUtils.DoCatched(() => wawi.Delete(new Table.TBestellungAttribute {Id = rollupDic["TBestellungAttributAddressChanges"]}).Execute());
            // The order row is removed only after its positions, payment and attributes, and
            // before the addresses and the customer.
            if (rollupDic.ContainsKey("TBestellung")) ExceptionUtils.DoCatched(() => Procedures.Wawi.BestellungLoeschen(wawi, rollupDic["TBestellung"]));
            if (rollupDic.ContainsKey("TLieferadresse")) ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TLieferadresse {Id = rollupDic["TLieferadresse"]}).Execute());
            if (rollupDic.ContainsKey("TAdresse")) ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TAdresse {Id = rollupDic["TAdresse"]}).Execute());
            if (rollupDic.ContainsKey("TRechnungsadresse")) ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TRechnungsadresse {Id = rollupDic["TRechnungsadresse"]}).Execute());
            if (rollupDic.ContainsKey("TKontodaten")) ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TKontodaten {Id = rollupDic["TKontodaten"]}).Execute());
            // Both customer attribute rows are deleted before the customer row itself.
            if (rollupDic.ContainsKey("TKundenAttributMarktplatz")) ExceptionUtils.DoCatched(() => wawi.Delete(new Table.TKundenAttribut {Id = rollupDic["TKundenAttributMarktplatz"]}).Execute());
            if (rollupDic.ContainsKey("TKundenAttribut")) ExceptionUtils.DoCatched(() => wawi.Delete(new Table.TKundenAttribut {Id = rollupDic["TKundenAttribut"]}).Execute());
            if (rollupDic.ContainsKey("TKunde")) ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TKunde {Id = rollupDic["TKunde"]}).Execute());

            Log.Info("Finished rollup process");
            // TLog.OrderRollup is called only when bestellung is not null, and it is passed null
            // as its third argument.
            if (bestellung != null) TLog.OrderRollup(wawi, bestellung, null);
        }
    }
}
