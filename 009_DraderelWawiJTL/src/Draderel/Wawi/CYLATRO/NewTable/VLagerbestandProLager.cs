/*
 * Reads the stock of one article in one warehouse from the vLagerbestandProLager source. The
 * Columns enum indexes the typed properties, and RegisterColumns binds each index to a database
 * column name. GetLagerbestand filters on the article's WawiId and the warehouse id, then returns
 * the matching row's stock.
 */
using Draderel.Common.Database;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.NewTable
{
	public class VLagerbestandProLager : WawiTable
	{
		private long Artikel
		{
			get { return GetInt64((int)Columns.Artikel); }
			set { this[(int)Columns.Artikel] = value; }
		}

		private decimal Bestand
		{
			get { return GetDecimal((int)Columns.Bestand); }
			set { this[(int)Columns.Bestand] = value; }
		}

		private long Warenlager
		{
			get { return GetInt64((int)Columns.Warenlager); }
			set { this[(int)Columns.Warenlager] = value; }
		}

		public VLagerbestandProLager()
			: base(typeof(Columns))
		{
		}

		public enum Columns
		{
			Artikel,
			Bestand,
			Warenlager
		}

		public override string TableName { get { return "vLagerbestandProLager"; } }

		/// <summary>
		/// Each Columns index is bound to its database column name here, so the properties read and
		/// write the right fields.
		/// </summary>
		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Artikel, "kArtikel");
			RegisterColumn((int)Columns.Bestand, "fBestand");
			RegisterColumn((int)Columns.Warenlager, "kWarenlager");
		}

		public static decimal GetLagerbestand(DatabaseConnector wawi, Artikel artikel, long warenlager)
		{
			// Only the first matching row is used; any further rows for the same pair are ignored.
			var stock = wawi.Select<VLagerbestandProLager>()
				.Where(Columns.Artikel, artikel.WawiId)
				.Where(Columns.Warenlager, warenlager)
				.ExecuteFirst();

			// If no row matches the article and warehouse pair, the stock is reported as 0.
			if (stock == null)
				return 0;

			return stock.Bestand;
		}
	}
}
