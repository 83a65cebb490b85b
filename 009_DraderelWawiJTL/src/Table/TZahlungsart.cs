/*
 * Maps tZahlungsart payment method rows and turns one into the Zahlungsart enum by parsing its
 * Name. GetZahlungsart is the only logic: it loads the row by id and falls back to enum value 0 on
 * any failure.
 */
using Draderel.Common.Database;
using Draderel.Common.Logging;
using Draderel.Interface;
using System;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TZahlungsart : WawiTable
	{
		public enum Columns
		{
			ID,
			Name,
			PrtString,
			Lastschrift,
			PrtStringVor,
			PaymentOption,
			Konto,
			AusliefernVorZahlung,
			Prioritaet,
			MahnwesenAktiv
		}

		public TZahlungsart()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tZahlungsart"; } }

		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public string PrtString { get { return (string)this[(int)Columns.PrtString]; } set { this[(int)Columns.PrtString] = value; } }
		public byte Lastschrift { get { return GetByte((int)Columns.Lastschrift); } set { this[(int)Columns.Lastschrift] = value; } }
		public string PrtStringVor { get { return (string)this[(int)Columns.PrtStringVor]; } set { this[(int)Columns.PrtStringVor] = value; } }
		public string PaymentOption { get { return (string)this[(int)Columns.PaymentOption]; } set { this[(int)Columns.PaymentOption] = value; } }
		public string Konto { get { return (string)this[(int)Columns.Konto]; } set { this[(int)Columns.Konto] = value; } }
		public byte AusliefernVorZahlung { get { return GetByte((int)Columns.AusliefernVorZahlung); } set { this[(int)Columns.AusliefernVorZahlung] = value; } }
		/// <summary>
		/// Prioritaet is an int read through GetInt32, while the flag-like n columns are bytes.
		/// </summary>
		public int Prioritaet { get { return GetInt32((int)Columns.Prioritaet); } set { this[(int)Columns.Prioritaet] = value; } }
		public byte MahnwesenAktiv { get { return GetByte((int)Columns.MahnwesenAktiv); } set { this[(int)Columns.MahnwesenAktiv] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kZahlungsart");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.PrtString, "cPrtString");
			RegisterColumn((int)Columns.Lastschrift, "nLastschrift");
			RegisterColumn((int)Columns.PrtStringVor, "cPrtStringVor");
			RegisterColumn((int)Columns.PaymentOption, "cPaymentOption");
			RegisterColumn((int)Columns.Konto, "cKonto");
			RegisterColumn((int)Columns.AusliefernVorZahlung, "nAusliefernVorZahlung");
			RegisterColumn((int)Columns.Prioritaet, "nPrioritaet");
			RegisterColumn((int)Columns.MahnwesenAktiv, "nMahnwesenAktiv");
		}

		/// <summary>
		/// Returns (Zahlungsart)0 in three cases: the query throws (logged), no row has that id
		/// (not logged), or the name does not parse (logged).
		/// </summary>
		public static Zahlungsart GetZahlungsart(DatabaseConnector wawi, int zahlungsartId)
		{
			var zahlungsart = (Zahlungsart)0;

			TZahlungsart tZahlungsart = null;
			try
			{
				tZahlungsart = wawi.Select<TZahlungsart>().Where(TZahlungsart.Columns.ID, zahlungsartId).ExecuteFirst();
			}
			catch (Exception ex)
			{
				Log.Warning(ex);
				return zahlungsart;
			}

			if (tZahlungsart == null)
			{
				return zahlungsart;
			}

			try
			{
				// Parsing ignores letter case, so a Name that differs from a member only in case
				// still matches. Enum.Parse also accepts numeric text, so a Name made of digits
				// yields that number as Zahlungsart even when no member has that value. An empty
				// or null Name throws and ends in the fallback.
				zahlungsart = (Zahlungsart)Enum.Parse(typeof(Zahlungsart), tZahlungsart.Name, true);
			}
			catch (Exception ex)
			{
				Log.Warning(ex);
			}

			return zahlungsart;
		}
	}
}
