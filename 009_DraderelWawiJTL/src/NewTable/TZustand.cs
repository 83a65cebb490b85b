using Draderel.Common.Database;
using Draderel.Common.Exchange;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Typed record for one item condition in tZustand. The linked tables tZustandKategorie,
	/// tZustandSprache and tZustandWarengruppe refer back to it through kZustand.
	/// </summary>
	public sealed class TZustand : WawiTable
	{
		public TZustand() : base(typeof(Columns)) { }

		public override string TableName { get { return "tZustand"; } }

		public string Suffix { get { return (string)this[(int)Columns.Suffix]; } set { this[(int)Columns.Suffix] = value; } }
		/// <summary>
		/// Despite its name, this property reads and writes the nAktiv column as an int-encoded
		/// bool.
		/// </summary>
		public bool VPE { get { return DecodeIntBool((int)Columns.Aktiv); } set { EncodeIntBool((int)Columns.Aktiv, value); } }
		/// <summary>
		/// cColor is varchar(7), which is enough for a seven-character value such as "#RRGGBB".
		/// </summary>
		public string Color { get { return (string)this[(int)Columns.Color]; } set { this[(int)Columns.Color] = value; } }
		public int Typ { get { return GetInt32((int)Columns.Typ); } set { this[(int)Columns.Typ] = value; } }
		public int Einschraenkung { get { return GetInt32((int)Columns.Einschraenkung); } set { this[(int)Columns.Einschraenkung] = value; } }
		/// <summary>
		/// nCode has no database default, so it must be set before insert.
		/// </summary>
		public int Code { get { return GetInt32((int)Columns.Code); } set { this[(int)Columns.Code] = value; } }
		/// <summary>
		/// nEbayCode defaults to -1 in the database, while nAmazonCode has no default.
		/// </summary>
		public int EbayCode { get { return GetInt32((int)Columns.EbayCode); } set { this[(int)Columns.EbayCode] = value; } }
		public int AmazonCode { get { return GetInt32((int)Columns.AmazonCode); } set { this[(int)Columns.AmazonCode] = value; } }

		/// <summary>
		/// Registration order must follow the Columns enum, because the properties index by enum
		/// value.
		/// </summary>
		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kZustand");
			RegisterColumn((int)Columns.Suffix, "cSuffix");
			RegisterColumn((int)Columns.Aktiv, "nAktiv");
			RegisterColumn((int)Columns.Color, "cColor");
			RegisterColumn((int)Columns.Typ, "nTyp");
			RegisterColumn((int)Columns.Einschraenkung, "nEinschraenkung");
			RegisterColumn((int)Columns.Code, "nCode");
			RegisterColumn((int)Columns.EbayCode, "nEbayCode");
			RegisterColumn((int)Columns.AmazonCode, "nAmazonCode");
		}

		public enum Columns
		{
			/// <summary>Primärschlüssel&#xA;Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			ID,
			/// <summary>Datentyp: varchar(6)&#xA;Max. Zeichenlänge: 6&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Suffix,
			/// <summary>Datentyp: tinyint(1)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: '0'&#xA;Sonstiges: -&#xA;</summary>
			Aktiv,
			/// <summary>Datentyp: varchar(7)&#xA;Max. Zeichenlänge: 7&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Color,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: '0'&#xA;Sonstiges: -&#xA;</summary>
			Typ,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: '0'&#xA;Sonstiges: -&#xA;</summary>
			Einschraenkung,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Code,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: '-1'&#xA;Sonstiges: -&#xA;</summary>
			EbayCode,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			AmazonCode,
		}
	}
}
