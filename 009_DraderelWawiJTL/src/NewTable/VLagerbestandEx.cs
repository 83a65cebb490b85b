using System;
using Draderel.Common.Database;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of the Wawi view vLagerbestandEx: the stock of an item, in all warehouses and in its own (local) ones.
	/// </summary>
	public sealed class VLagerbestandEx : WawiTable
	{
		public enum Columns
		{
			Artikel,
			Lagerbestand,
			LokalerBestand
		}

		public VLagerbestandEx()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "vLagerbestandEx"; } }

		public long Artikel { get { return GetInt64((int)Columns.Artikel); } set { this[(int)Columns.Artikel] = value; } }
		public decimal Lagerbestand { get { return GetDecimal((int)Columns.Lagerbestand); } set { this[(int)Columns.Lagerbestand] = value; } }
		public decimal LokalerBestand { get { return GetDecimal((int)Columns.LokalerBestand); } set { this[(int)Columns.LokalerBestand] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Artikel, "kArtikel");
			RegisterColumn((int)Columns.Lagerbestand, "fLagerbestand");
			RegisterColumn((int)Columns.LokalerBestand, "fLokalerBestand");
		}

		public override bool HasId { get { return false; } }

		/// <summary>
		/// The item's whole stock, 0 when the view has no row.
		/// </summary>
		public static decimal GetLagerbestand(DatabaseConnector wawi, Artikel artikel)
		{
			var row = wawi.Select<VLagerbestandEx>().Where(Columns.Artikel, artikel.WawiId).ExecuteFirst();
			return row == null ? 0 : row.Lagerbestand;
		}

		/// <summary>
		/// The item's stock in its own warehouses, 0 when the view has no row.
		/// </summary>
		public static decimal GetLokalerBestand(DatabaseConnector wawi, Artikel artikel)
		{
			var row = wawi.Select<VLagerbestandEx>().Where(Columns.Artikel, artikel.WawiId).ExecuteFirst();
			return row == null ? 0 : row.LokalerBestand;
		}
	}
}
