/*
 * Maps a tBestellStueckliste row, one part of a bill of materials ordered with an order position,
 * onto typed properties bound by RegisterColumns.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tBestellStueckliste in the old Wawi schema: one part of a bill of materials ordered with an order position.
	/// </summary>
	public sealed class TBestellStueckliste : WawiTable
	{
		public enum Columns
		{
			ID,
			BestellPos,
			Stueckliste,
			Artikel,
			Anzahl
		}

		public TBestellStueckliste()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tBestellStueckliste"; } }

		/// <summary>
		/// BestellPos and Stueckliste are int keys while Artikel is a long, each read through its
		/// own getter.
		/// </summary>
		public int BestellPos { get { return GetInt32((int)Columns.BestellPos); } set { this[(int)Columns.BestellPos] = value; } }
		public int Stueckliste { get { return GetInt32((int)Columns.Stueckliste); } set { this[(int)Columns.Stueckliste] = value; } }
		public long Artikel { get { return GetInt64((int)Columns.Artikel); } set { this[(int)Columns.Artikel] = value; } }
		/// <summary>
		/// Anzahl is a float read via GetSingle, unlike the decimal quantities in TLieferscheinPos
		/// and TBestellpos.
		/// </summary>
		public float Anzahl { get { return GetSingle((int)Columns.Anzahl); } set { this[(int)Columns.Anzahl] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kBestellStueckliste");
			RegisterColumn((int)Columns.BestellPos, "kBestellPos");
			RegisterColumn((int)Columns.Stueckliste, "kStueckliste");
			RegisterColumn((int)Columns.Artikel, "kArtikel");
			RegisterColumn((int)Columns.Anzahl, "fAnzahl");
		}
	}
}
