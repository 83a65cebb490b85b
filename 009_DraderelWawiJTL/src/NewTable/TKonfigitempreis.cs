/*
 * Maps a row of tkonfigitempreis, the price of a configuration item for one customer group
 * together with a tax class key. Preis is read through GetDecimal as the stored decimal. HasId is
 * false, so a row is addressed by its item and customer-group keys.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tkonfigitempreis: the surcharge of a configuration item for a customer group, net, with its tax class.
	/// </summary>
	public sealed class TKonfigitempreis : WawiTable
	{
		public enum Columns
		{
			Konfigitem,
			Kundengruppe,
			/// <summary>
			/// Steuerklasse is read as int, while the item and customer-group keys are read as
			/// long.
			/// </summary>
			Steuerklasse,
			Preis
		}

		public TKonfigitempreis()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tkonfigitempreis"; } }

		public long Konfigitem { get { return GetInt64((int)Columns.Konfigitem); } set { this[(int)Columns.Konfigitem] = value; } }
		public long Kundengruppe { get { return GetInt64((int)Columns.Kundengruppe); } set { this[(int)Columns.Kundengruppe] = value; } }
		public int Steuerklasse { get { return GetInt32((int)Columns.Steuerklasse); } set { this[(int)Columns.Steuerklasse] = value; } }
		public decimal Preis { get { return GetDecimal((int)Columns.Preis); } set { this[(int)Columns.Preis] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Konfigitem, "kKonfigitem");
			RegisterColumn((int)Columns.Kundengruppe, "kKundengruppe");
			RegisterColumn((int)Columns.Steuerklasse, "kSteuerklasse");
			RegisterColumn((int)Columns.Preis, "fPreis");
		}

		public override bool HasId { get { return false; } }
	}
}
