/*
 * Maps rows of the tZustandSprache table, holding a name per Zustand and language key; each
 * accessor reads or writes the base indexer at its Columns index.
 */
using Draderel.Common.Exchange;

namespace Draderel.Wawi.JTL.NewTable
{
	public sealed class TZustandSprache : WawiTable
	{
		public TZustandSprache() : base(typeof(Columns)) { }

		public override string TableName { get { return "tZustandSprache"; } }

		public int Sprache { get { return GetInt32((int)Columns.Sprache); } set { this[(int)Columns.Sprache] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }

		protected override void RegisterColumns()
		{
			// ID is bound to kZustand rather than to a key column of its own, so a row's Id is the
			// Zustand key it names.
			RegisterColumn((int)Columns.ID, "kZustand");
			RegisterColumn((int)Columns.Sprache, "kSprache");
			RegisterColumn((int)Columns.Name, "cName");
		}

		public enum Columns
		{
			/// <summary>Primärschlüssel&#xA;Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			ID,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Sprache,
			/// <summary>Datentyp: varchar(50)&#xA;Max. Zeichenlänge: 50&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Name,
		}
	}
}
