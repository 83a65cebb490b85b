/*
 * Maps rows of the tZustandKategorie table, each pairing a Zustand key with a Kategorie key and an
 * IstMarkiert flag. RegisterColumns binds each Columns enum value to its column name, and the
 * accessors read and write the base indexer at that enum index. IstMarkiert is stored in the
 * integer column nIstMarkiert and converted to and from bool by DecodeIntBool and EncodeIntBool.
 */
using Draderel.Common.Exchange;

namespace Draderel.Wawi.JTL.NewTable
{
	public sealed class TZustandKategorie : WawiTable
	{
		public TZustandKategorie() : base(typeof(Columns)) { }

		public override string TableName { get { return "tZustandKategorie"; } }

		public int Zustand { get { return GetInt32((int)Columns.Zustand); } set { this[(int)Columns.Zustand] = value; } }
		public int Kategorie { get { return GetInt32((int)Columns.Kategorie); } set { this[(int)Columns.Kategorie] = value; } }
		public bool IstMarkiert { get { return DecodeIntBool((int)Columns.IstMarkiert); } set { EncodeIntBool((int)Columns.IstMarkiert, value); } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kZustandKategorie");
			RegisterColumn((int)Columns.Zustand, "kZustand");
			RegisterColumn((int)Columns.Kategorie, "kKategorie");
			RegisterColumn((int)Columns.IstMarkiert, "nIstMarkiert");
		}

		public enum Columns
		{
			/// <summary>Primärschlüssel&#xA;Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			ID,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Zustand,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Kategorie,
			/// <summary>Datentyp: tinyint(1)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: '0'&#xA;Sonstiges: -&#xA;</summary>
			IstMarkiert,
		}
	}
}
