/*
 * Maps one tPreisDetail row onto typed properties: a net price that belongs to the price row
 * kPreis and applies from the quantity in nAnzahlAb.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tPreisDetail: the price of a price row from a quantity on.
	/// </summary>
	public sealed class TPreisDetail : WawiTable
	{
		public enum Columns
		{
			ID,
			Preis,
			AnzahlAb,
			NettoPreis
		}

		public TPreisDetail()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tPreisDetail"; } }

		public long Preis { get { return GetInt64((int)Columns.Preis); } set { this[(int)Columns.Preis] = value; } }
		/// <summary>
		/// The quantity threshold is an int. For example, AnzahlAb 10 with NettoPreis 4.50 is that
		/// price row's net price from 10 pieces on.
		/// </summary>
		public int AnzahlAb { get { return GetInt32((int)Columns.AnzahlAb); } set { this[(int)Columns.AnzahlAb] = value; } }
		/// <summary>
		/// Net price as decimal from fNettoPreis.
		/// </summary>
		public decimal NettoPreis { get { return GetDecimal((int)Columns.NettoPreis); } set { this[(int)Columns.NettoPreis] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kPreisDetail");
			RegisterColumn((int)Columns.Preis, "kPreis");
			RegisterColumn((int)Columns.AnzahlAb, "nAnzahlAb");
			RegisterColumn((int)Columns.NettoPreis, "fNettoPreis");
		}
	}
}
