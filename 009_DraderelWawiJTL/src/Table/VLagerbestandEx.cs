using System;
using Draderel.Common.Database;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of the old Wawi's view vLagerbestandEx: the stock of an item.
	/// </summary>
	public sealed class VLagerbestandEx : WawiTable
	{
		public enum Columns
		{
			Artikel,
			Lagerbestand
		}

		public VLagerbestandEx()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "vLagerbestandEx"; } }

		public decimal Lagerbestand { get { return GetDecimal((int)Columns.Lagerbestand); } set { this[(int)Columns.Lagerbestand] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Artikel, "kArtikel");
			RegisterColumn((int)Columns.Lagerbestand, "fLagerbestand");
		}

		public override bool HasId { get { return false; } }

		/// <summary>
		/// The item's stock, 0 when the view has no row.
		/// </summary>
		public static decimal GetLagerbestand(DatabaseConnector wawi, Artikel artikel)
		{
			var row = wawi.Select<VLagerbestandEx>().Where(Columns.Artikel, artikel.WawiId).ExecuteFirst();
			return row == null ? 0 : row.Lagerbestand;
		}
	}
}
