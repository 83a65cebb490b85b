/*
 * Maps one row of tliefartikel, which links an item to a supplier, onto typed properties. The
 * Columns enum gives each column a slot number, and RegisterColumns binds each slot to its
 * database column name. Each property reads or writes its slot through the WawiTable base. The
 * constructor hands the enum type to the base before any slot is used.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tliefartikel: a supplier of an item, with its delivery time and stock.
	/// </summary>
	public sealed class TLiefartikel : WawiTable
	{
		public enum Columns
		{
			ID,
			ArtikelKArtikel,
			Lieferant,
			Standard,
			DropShipping,
			Lagerbestand,
			Lieferzeit,
			DurchschnittlicheLieferzeit
		}

		public TLiefartikel()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tliefartikel"; } }

		/// <summary>
		/// Item key, kept in the foreign-key style column tArtikel_kArtikel.
		/// </summary>
		public long ArtikelKArtikel { get { return GetInt64((int)Columns.ArtikelKArtikel); } set { this[(int)Columns.ArtikelKArtikel] = value; } }
		public long Lieferant { get { return GetInt64((int)Columns.Lieferant); } set { this[(int)Columns.Lieferant] = value; } }
		/// <summary>
		/// Standard and DropShipping are byte columns (nStandard, nDropShipping). They are read
		/// through GetByte, not as bool.
		/// </summary>
		public byte Standard { get { return GetByte((int)Columns.Standard); } set { this[(int)Columns.Standard] = value; } }
		public byte DropShipping { get { return GetByte((int)Columns.DropShipping); } set { this[(int)Columns.DropShipping] = value; } }
		/// <summary>
		/// Stock and average delivery time are decimals, while Lieferzeit is a whole int.
		/// </summary>
		public decimal Lagerbestand { get { return GetDecimal((int)Columns.Lagerbestand); } set { this[(int)Columns.Lagerbestand] = value; } }
		public int Lieferzeit { get { return GetInt32((int)Columns.Lieferzeit); } set { this[(int)Columns.Lieferzeit] = value; } }
		public decimal DurchschnittlicheLieferzeit { get { return GetDecimal((int)Columns.DurchschnittlicheLieferzeit); } set { this[(int)Columns.DurchschnittlicheLieferzeit] = value; } }

		protected override void RegisterColumns()
		{
			// The ID slot is bound to kLiefArtikel but has no typed property in this class.
			RegisterColumn((int)Columns.ID, "kLiefArtikel");
			RegisterColumn((int)Columns.ArtikelKArtikel, "tArtikel_kArtikel");
			RegisterColumn((int)Columns.Lieferant, "tLieferant_kLieferant");
			RegisterColumn((int)Columns.Standard, "nStandard");
			RegisterColumn((int)Columns.DropShipping, "nDropShipping");
			RegisterColumn((int)Columns.Lagerbestand, "fLagerbestand");
			RegisterColumn((int)Columns.Lieferzeit, "nLieferzeit");
			RegisterColumn((int)Columns.DurchschnittlicheLieferzeit, "fDurchschnittlicheLieferzeit");
		}
	}
}
