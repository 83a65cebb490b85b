/*
 * Maps the totals row of an order to typed properties. Its ID is registered to kBestellung, so the
 * row is keyed by the order's own key rather than by a key of its own. The amount columns are read
 * as float through GetSingle.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Totals of an order in the old Wawi schema, keyed by the order's key (kBestellung), with the amounts as floats as the old connector writes them.
	/// </summary>
	public sealed class TBestellungEckDaten : WawiTable
	{
		public enum Columns
		{
			ID,
			Wert,
			Zahlung,
			Gutschrift,
			Gutschein,
			Faktor,
			Waehrung
		}

		public TBestellungEckDaten()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tBestellungEckDaten"; } }

		/// <summary>
		/// Wert, Zahlung, Gutschrift, Gutschein and Faktor all pass through GetSingle, so they
		/// carry only float precision. Waehrung alone is cast from the raw cell to string.
		/// </summary>
		public float Wert { get { return GetSingle((int)Columns.Wert); } set { this[(int)Columns.Wert] = value; } }
		public float Zahlung { get { return GetSingle((int)Columns.Zahlung); } set { this[(int)Columns.Zahlung] = value; } }
		public float Gutschrift { get { return GetSingle((int)Columns.Gutschrift); } set { this[(int)Columns.Gutschrift] = value; } }
		public float Gutschein { get { return GetSingle((int)Columns.Gutschein); } set { this[(int)Columns.Gutschein] = value; } }
		public float Faktor { get { return GetSingle((int)Columns.Faktor); } set { this[(int)Columns.Faktor] = value; } }
		public string Waehrung { get { return (string)this[(int)Columns.Waehrung]; } set { this[(int)Columns.Waehrung] = value; } }

		protected override void RegisterColumns()
		{
			// Index 0 is bound to kBestellung, the same column that TBestellungAttribute uses to
			// point at its order.
			RegisterColumn((int)Columns.ID, "kBestellung");
			RegisterColumn((int)Columns.Wert, "fWert");
			RegisterColumn((int)Columns.Zahlung, "fZahlung");
			RegisterColumn((int)Columns.Gutschrift, "fGutschrift");
			RegisterColumn((int)Columns.Gutschein, "fGutschein");
			RegisterColumn((int)Columns.Faktor, "fFaktor");
			RegisterColumn((int)Columns.Waehrung, "cWaehrung");
		}
	}
}
