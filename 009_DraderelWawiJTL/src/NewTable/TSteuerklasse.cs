/*
 * Maps rows of the tSteuerklasse table to typed properties. RegisterColumns binds each Columns
 * enum value to its column name, and each accessor reads or writes the base indexer at that enum
 * index.
 */
using Draderel.Common;
using Draderel.Common.Exchange;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.NewTable
{
	public sealed class TSteuerklasse : WawiTable
	{
		public TSteuerklasse() : base(typeof(Columns)) { }

		public override string TableName { get { return "tSteuerklasse"; } }

		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		/// <summary>
		/// KomplettAusgeliefert is backed by the nStandard column, which holds an integer flag
		/// converted to and from bool by DecodeIntBool and EncodeIntBool.
		/// </summary>
		public bool KomplettAusgeliefert { get { return DecodeIntBool((int)Columns.Standard); } set { EncodeIntBool((int)Columns.Standard, value); } }
		public int Typ { get { return GetInt32((int)Columns.Typ); } set { this[(int)Columns.Typ] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kSteuerklasse");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Standard, "nStandard");
			RegisterColumn((int)Columns.Typ, "nTyp");
		}

		public enum Columns
		{
			/// <summary>Primärschlüssel&#xA;Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			ID,
			/// <summary>Datentyp: varchar(64)&#xA;Max. Zeichenlänge: 64&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Name,
			/// <summary>Datentyp: tinyint(1)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: '0'&#xA;Sonstiges: -&#xA;</summary>
			Standard,
			/// <summary>Datentyp: int(1)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: '0'&#xA;Sonstiges: -&#xA;</summary>
			Typ,
		}
	}
}
