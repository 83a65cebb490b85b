/*
 * Maps rows of the tZustandWarengruppe table, which link a Zustand key to a Warengruppe key.
 * RegisterColumns binds each Columns enum value to its column name, and the accessors read and
 * write the base indexer at that index.
 */
using Draderel.Common.Exchange;

namespace Draderel.Wawi.JTL.NewTable
{
	public sealed class TZustandWarengruppe : WawiTable
	{
		public TZustandWarengruppe() : base(typeof(Columns)) { }

		public override string TableName { get { return "tZustandWarengruppe"; } }

		public int Zustand { get { return GetInt32((int)Columns.Zustand); } set { this[(int)Columns.Zustand] = value; } }
		public int Warengruppe { get { return GetInt32((int)Columns.Warengruppe); } set { this[(int)Columns.Warengruppe] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kZustandWarengruppe");
			RegisterColumn((int)Columns.Zustand, "kZustand");
			RegisterColumn((int)Columns.Warengruppe, "kWarengruppe");
		}

		public enum Columns
		{
			/// <summary>Primärschlüssel&#xA;Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			ID,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Zustand,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Warengruppe,
		}
	}
}
