/*
 * Maps one tLieferscheinPos row, the quantity of one order position on one delivery note, onto
 * typed properties bound by RegisterColumns.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tLieferscheinPos, one position of a delivery note.
	/// </summary>
	public sealed class TLieferscheinPos : WawiTable
	{
		public enum Columns
		{
			ID,
			Lieferschein,
			BestellPos,
			Anzahl
		}

		public TLieferscheinPos()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tLieferscheinPos"; } }

		/// <summary>
		/// Lieferschein and BestellPos are long keys (kLieferschein, kBestellPos) that link the
		/// delivery note to the order position.
		/// </summary>
		public long Lieferschein { get { return GetInt64((int)Columns.Lieferschein); } set { this[(int)Columns.Lieferschein] = value; } }
		public long BestellPos { get { return GetInt64((int)Columns.BestellPos); } set { this[(int)Columns.BestellPos] = value; } }
		/// <summary>
		/// Anzahl is decimal, so fractional quantities are held exactly.
		/// </summary>
		public decimal Anzahl { get { return GetDecimal((int)Columns.Anzahl); } set { this[(int)Columns.Anzahl] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kLieferscheinPos");
			RegisterColumn((int)Columns.Lieferschein, "kLieferschein");
			RegisterColumn((int)Columns.BestellPos, "kBestellPos");
			RegisterColumn((int)Columns.Anzahl, "fAnzahl");
		}
	}
}
