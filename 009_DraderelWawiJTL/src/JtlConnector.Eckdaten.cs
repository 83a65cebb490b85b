using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Wawi.JTL.NewTable;

namespace Draderel.Wawi.JTL
{
	public partial class JtlConnector
	{
		/// <summary>
		/// Brings the paid amount of the order's totals row (tBestellungEckDaten) up to the sum of
		/// its payments. Nothing happens when the order or its totals row is not found.
		/// </summary>
		private void AktualisiereBestellungEckdaten(Bestellung bestellung, DatabaseConnector wawi, UShop shop, DatabaseConnector unicorn, ShopSettings settings)
		{
			var tBestellung = TBestellung.GetByShopId(wawi, unicorn, shop, bestellung);
			if (tBestellung == null)
			{
				return;
			}
			var eckdaten = wawi.Select<TBestellungEckDaten>().Where(TBestellungEckDaten.Columns.ID, tBestellung.Id).ExecuteFirst();
			if (eckdaten == null)
			{
				return;
			}
			eckdaten.Zahlung = wawi.Select<TZahlung>().Where(TZahlung.Columns.Bestellung, tBestellung.Id).Execute().Sum(z => z.Betrag);
			wawi.Update(eckdaten).Execute();
		}
	}
}
