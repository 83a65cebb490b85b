/*
 * Maps a tZahlung row, one payment booked against an order, onto typed properties. The Columns
 * enum fixes the slots, and RegisterColumns binds each slot to its column name. The properties
 * read and write the slots through the WawiTable base, each with the type its column needs.
 */
using System;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row object for tZahlung, one payment booked against an order, with the transaction id the payment provider gave.
	/// </summary>
	public sealed class TZahlung : WawiTable
	{
		public enum Columns
		{
			ID,
			Name,
			Datum,
			Betrag,
			Bestellung,
			Benutzer,
			Anzahlung,
			Hinweis,
			Zahlungsart,
			KeinExport,
			SKRManuell,
			ExternalTransactionId
		}

		public TZahlung()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tZahlung"; } }

		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		/// <summary>
		/// Datum is nullable. The cast gives null when the slot holds null, so an unset date is not
		/// turned into a default date.
		/// </summary>
		public DateTime? Datum { get { return (DateTime?)this[(int)Columns.Datum]; } set { this[(int)Columns.Datum] = value; } }
		/// <summary>
		/// The amount is a decimal from fBetrag.
		/// </summary>
		public decimal Betrag { get { return GetDecimal((int)Columns.Betrag); } set { this[(int)Columns.Betrag] = value; } }
		/// <summary>
		/// Bestellung, Benutzer and Zahlungsart are int keys (kBestellung, kBenutzer,
		/// kZahlungsart), each read through GetInt32.
		/// </summary>
		public int Bestellung { get { return GetInt32((int)Columns.Bestellung); } set { this[(int)Columns.Bestellung] = value; } }
		public int Benutzer { get { return GetInt32((int)Columns.Benutzer); } set { this[(int)Columns.Benutzer] = value; } }
		/// <summary>
		/// Anzahlung, KeinExport and the like are stored as byte flags; treat any value other than
		/// 0 as set.
		/// </summary>
		public byte Anzahlung { get { return GetByte((int)Columns.Anzahlung); } set { this[(int)Columns.Anzahlung] = value; } }
		public string Hinweis { get { return (string)this[(int)Columns.Hinweis]; } set { this[(int)Columns.Hinweis] = value; } }
		public int Zahlungsart { get { return GetInt32((int)Columns.Zahlungsart); } set { this[(int)Columns.Zahlungsart] = value; } }
		public byte KeinExport { get { return GetByte((int)Columns.KeinExport); } set { this[(int)Columns.KeinExport] = value; } }
		/// <summary>
		/// SKRManuell is free text in cSKRManuell. ExternalTransactionId holds the provider's
		/// transaction id as text in cExternalTransactionId.
		/// </summary>
		public string SKRManuell { get { return (string)this[(int)Columns.SKRManuell]; } set { this[(int)Columns.SKRManuell] = value; } }
		public string ExternalTransactionId { get { return (string)this[(int)Columns.ExternalTransactionId]; } set { this[(int)Columns.ExternalTransactionId] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kZahlung");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Datum, "dDatum");
			RegisterColumn((int)Columns.Betrag, "fBetrag");
			RegisterColumn((int)Columns.Bestellung, "kBestellung");
			RegisterColumn((int)Columns.Benutzer, "kBenutzer");
			RegisterColumn((int)Columns.Anzahlung, "nAnzahlung");
			RegisterColumn((int)Columns.Hinweis, "cHinweis");
			RegisterColumn((int)Columns.Zahlungsart, "kZahlungsart");
			RegisterColumn((int)Columns.KeinExport, "nKeinExport");
			RegisterColumn((int)Columns.SKRManuell, "cSKRManuell");
			RegisterColumn((int)Columns.ExternalTransactionId, "cExternalTransactionId");
		}
	}
}
