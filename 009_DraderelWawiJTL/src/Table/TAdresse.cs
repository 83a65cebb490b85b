using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Exchange;
using Draderel.Common.Utils;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Typed record for one address row in tadresse in the old Wawi schema, as the old connector
	/// writes it: the same columns as NewTable.TAdresse, with the customer key as a long.
	/// </summary>
	public sealed class TAdresse : WawiTable
	{
		public TAdresse() : base(typeof(Columns)) { }

		/// <summary>
		/// The table name is given in lower case, unlike the other tables. Whether the case matters
		/// depends on the database server's name handling.
		/// </summary>
		public override string TableName { get { return "tadresse"; } }

		/// <summary>
		/// Holds the kInetAdresse key of the online address this row belongs to, stored as a plain
		/// int.
		/// </summary>
		public int InetAdresse { get { return GetInt32((int)Columns.InetAdresse); } set { this[(int)Columns.InetAdresse] = value; } }
		/// <summary>
		/// Holds the kKunde key of the customer this address belongs to.
		/// </summary>
		public long Kunde { get { return GetInt64((int)Columns.Kunde); } set { this[(int)Columns.Kunde] = value; } }
		public string Firma { get { return (string)this[(int)Columns.Firma]; } set { this[(int)Columns.Firma] = value; } }
		public string Anrede { get { return (string)this[(int)Columns.Anrede]; } set { this[(int)Columns.Anrede] = value; } }
		public string Titel { get { return (string)this[(int)Columns.Titel]; } set { this[(int)Columns.Titel] = value; } }
		public string Vorname { get { return (string)this[(int)Columns.Vorname]; } set { this[(int)Columns.Vorname] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public string Strasse { get { return (string)this[(int)Columns.Strasse]; } set { this[(int)Columns.Strasse] = value; } }
		/// <summary>
		/// The postcode is kept as a string of up to 20 characters, so leading zeros and letters
		/// are preserved.
		/// </summary>
		public string PLZ { get { return (string)this[(int)Columns.PLZ]; } set { this[(int)Columns.PLZ] = value; } }
		public string Ort { get { return (string)this[(int)Columns.Ort]; } set { this[(int)Columns.Ort] = value; } }
		/// <summary>
		/// cLand holds a country name of up to 100 characters. The separate cISO column holds the
		/// country code of up to 3 characters.
		/// </summary>
		public string Land { get { return (string)this[(int)Columns.Land]; } set { this[(int)Columns.Land] = value; } }
		public string Tel { get { return (string)this[(int)Columns.Tel]; } set { this[(int)Columns.Tel] = value; } }
		public string Zusatz { get { return (string)this[(int)Columns.Zusatz]; } set { this[(int)Columns.Zusatz] = value; } }
		public string AdressZusatz { get { return (string)this[(int)Columns.AdressZusatz]; } set { this[(int)Columns.AdressZusatz] = value; } }
		public string PostID { get { return (string)this[(int)Columns.PostID]; } set { this[(int)Columns.PostID] = value; } }
		public string Mobil { get { return (string)this[(int)Columns.Mobil]; } set { this[(int)Columns.Mobil] = value; } }
		public string Mail { get { return (string)this[(int)Columns.Mail]; } set { this[(int)Columns.Mail] = value; } }
		public string Fax { get { return (string)this[(int)Columns.Fax]; } set { this[(int)Columns.Fax] = value; } }
		/// <summary>
		/// Bundesland allows up to 1000 characters, far more than the other text columns.
		/// </summary>
		public string Bundesland { get { return (string)this[(int)Columns.Bundesland]; } set { this[(int)Columns.Bundesland] = value; } }
		public string ISO { get { return (string)this[(int)Columns.ISO]; } set { this[(int)Columns.ISO] = value; } }
		/// <summary>
		/// nStandard is a tinyint unsigned and is read as a byte, so values from 0 to 255 fit. It
		/// is not read as a bool, so values other than 0 and 1 pass through unchanged.
		/// </summary>
		public byte Standard { get { return GetByte((int)Columns.Standard); } set { this[(int)Columns.Standard] = value; } }

		/// <summary>
		/// Every registration must line up with its Columns enum entry, because each property
		/// indexes by the enum's integer value. Adding a column means updating the enum, the
		/// property and this list together.
		/// </summary>
		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kAdresse");
			RegisterColumn((int)Columns.InetAdresse, "kInetAdresse");
			RegisterColumn((int)Columns.Kunde, "kKunde");
			RegisterColumn((int)Columns.Firma, "cFirma");
			RegisterColumn((int)Columns.Anrede, "cAnrede");
			RegisterColumn((int)Columns.Titel, "cTitel");
			RegisterColumn((int)Columns.Vorname, "cVorname");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Strasse, "cStrasse");
			RegisterColumn((int)Columns.PLZ, "cPLZ");
			RegisterColumn((int)Columns.Ort, "cOrt");
			RegisterColumn((int)Columns.Land, "cLand");
			RegisterColumn((int)Columns.Tel, "cTel");
			RegisterColumn((int)Columns.Zusatz, "cZusatz");
			RegisterColumn((int)Columns.AdressZusatz, "cAdressZusatz");
			RegisterColumn((int)Columns.PostID, "cPostID");
			RegisterColumn((int)Columns.Mobil, "cMobil");
			RegisterColumn((int)Columns.Mail, "cMail");
			RegisterColumn((int)Columns.Fax, "cFax");
			RegisterColumn((int)Columns.Bundesland, "cBundesland");
			RegisterColumn((int)Columns.ISO, "cISO");
			RegisterColumn((int)Columns.Standard, "nStandard");
		}

		/// <summary>
		/// The type notes below come from the database schema. Text longer than the stated maximum
		/// length is not checked in this class.
		/// </summary>
		public enum Columns
		{
			/// <summary>Primärschlüssel&#xA;Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			ID,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			InetAdresse,
			/// <summary>Datentyp: int(10)&#xA;Max. Zeichenlänge: -&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Kunde,
			/// <summary>Datentyp: varchar(100)&#xA;Max. Zeichenlänge: 100&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Firma,
			/// <summary>Datentyp: varchar(20)&#xA;Max. Zeichenlänge: 20&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Anrede,
			/// <summary>Datentyp: varchar(30)&#xA;Max. Zeichenlänge: 30&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Titel,
			/// <summary>Datentyp: varchar(50)&#xA;Max. Zeichenlänge: 50&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Vorname,
			/// <summary>Datentyp: varchar(50)&#xA;Max. Zeichenlänge: 50&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Name,
			/// <summary>Datentyp: varchar(100)&#xA;Max. Zeichenlänge: 100&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Strasse,
			/// <summary>Datentyp: varchar(20)&#xA;Max. Zeichenlänge: 20&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			PLZ,
			/// <summary>Datentyp: varchar(100)&#xA;Max. Zeichenlänge: 100&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Ort,
			/// <summary>Datentyp: varchar(100)&#xA;Max. Zeichenlänge: 100&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Land,
			/// <summary>Datentyp: varchar(30)&#xA;Max. Zeichenlänge: 30&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Tel,
			/// <summary>Datentyp: varchar(50)&#xA;Max. Zeichenlänge: 50&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Zusatz,
			/// <summary>Datentyp: varchar(100)&#xA;Max. Zeichenlänge: 100&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			AdressZusatz,
			/// <summary>Datentyp: varchar(50)&#xA;Max. Zeichenlänge: 50&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			PostID,
			/// <summary>Datentyp: varchar(30)&#xA;Max. Zeichenlänge: 30&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Mobil,
			/// <summary>Datentyp: varchar(100)&#xA;Max. Zeichenlänge: 100&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Mail,
			/// <summary>Datentyp: varchar(30)&#xA;Max. Zeichenlänge: 30&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Fax,
			/// <summary>Datentyp: varchar(1000)&#xA;Max. Zeichenlänge: 1000&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			Bundesland,
			/// <summary>Datentyp: varchar(3)&#xA;Max. Zeichenlänge: 3&#xA;Standardwert: -&#xA;Sonstiges: -&#xA;</summary>
			ISO,
			/// <summary>Datentyp: tinyint(4) unsigned&#xA;Max. Zeichenlänge: 4&#xA;Standardwert: '0'&#xA;Sonstiges: -&#xA;</summary>
			Standard,
		}
	}
}
