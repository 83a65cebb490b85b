/*
 * Maps a delivery-address row of tlieferadresse to typed properties. Each address belongs to a
 * customer through kKunde and has its own key, kLieferAdresse, at index 0. The remaining columns
 * are address and contact text, all cast from the raw cell to string. The Columns enum indexes tie
 * each property to the name that RegisterColumns gives its column.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tlieferadresse, a delivery address of a customer.
	/// </summary>
	public sealed class TLieferadresse : WawiTable
	{
		/// <summary>
		/// Member order fixes the indexes, from ID at 0 to AdressZusatz at 18. The set mirrors the
		/// address part of TKunde but lacks its customer-only columns such as KundenNr, ZHaenden
		/// and USTID.
		/// </summary>
		public enum Columns
		{
			ID,
			Kunde,
			Firma,
			Zusatz,
			Titel,
			Anrede,
			Vorname,
			Name,
			Tel,
			Mobil,
			Fax,
			Mail,
			Strasse,
			PLZ,
			Ort,
			Bundesland,
			Land,
			ISO,
			AdressZusatz
		}

		public TLieferadresse()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tlieferadresse"; } }

		/// <summary>
		/// Kunde is the only numeric property, read through GetInt64 the same way TKundenAttribut
		/// and TKontodaten read their kKunde.
		/// </summary>
		public long Kunde { get { return GetInt64((int)Columns.Kunde); } set { this[(int)Columns.Kunde] = value; } }
		/// <summary>
		/// Each string property casts the raw cell directly. A null cell reads as null, while a
		/// cell of another type raises InvalidCastException.
		/// </summary>
		public string Firma { get { return (string)this[(int)Columns.Firma]; } set { this[(int)Columns.Firma] = value; } }
		public string Zusatz { get { return (string)this[(int)Columns.Zusatz]; } set { this[(int)Columns.Zusatz] = value; } }
		public string Titel { get { return (string)this[(int)Columns.Titel]; } set { this[(int)Columns.Titel] = value; } }
		public string Anrede { get { return (string)this[(int)Columns.Anrede]; } set { this[(int)Columns.Anrede] = value; } }
		public string Vorname { get { return (string)this[(int)Columns.Vorname]; } set { this[(int)Columns.Vorname] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public string Tel { get { return (string)this[(int)Columns.Tel]; } set { this[(int)Columns.Tel] = value; } }
		public string Mobil { get { return (string)this[(int)Columns.Mobil]; } set { this[(int)Columns.Mobil] = value; } }
		public string Fax { get { return (string)this[(int)Columns.Fax]; } set { this[(int)Columns.Fax] = value; } }
		/// <summary>
		/// The property is called Mail here, while TKunde names the same cMail column EMail.
		/// </summary>
		public string Mail { get { return (string)this[(int)Columns.Mail]; } set { this[(int)Columns.Mail] = value; } }
		public string Strasse { get { return (string)this[(int)Columns.Strasse]; } set { this[(int)Columns.Strasse] = value; } }
		public string PLZ { get { return (string)this[(int)Columns.PLZ]; } set { this[(int)Columns.PLZ] = value; } }
		public string Ort { get { return (string)this[(int)Columns.Ort]; } set { this[(int)Columns.Ort] = value; } }
		public string Bundesland { get { return (string)this[(int)Columns.Bundesland]; } set { this[(int)Columns.Bundesland] = value; } }
		public string Land { get { return (string)this[(int)Columns.Land]; } set { this[(int)Columns.Land] = value; } }
		public string ISO { get { return (string)this[(int)Columns.ISO]; } set { this[(int)Columns.ISO] = value; } }
		public string AdressZusatz { get { return (string)this[(int)Columns.AdressZusatz]; } set { this[(int)Columns.AdressZusatz] = value; } }

		protected override void RegisterColumns()
		{
			// Every index from 0 to 18 is registered once, in enum order, with kLieferAdresse as
			// the row key.
			RegisterColumn((int)Columns.ID, "kLieferAdresse");
			RegisterColumn((int)Columns.Kunde, "kKunde");
			RegisterColumn((int)Columns.Firma, "cFirma");
			RegisterColumn((int)Columns.Zusatz, "cZusatz");
			RegisterColumn((int)Columns.Titel, "cTitel");
			RegisterColumn((int)Columns.Anrede, "cAnrede");
			RegisterColumn((int)Columns.Vorname, "cVorname");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Tel, "cTel");
			RegisterColumn((int)Columns.Mobil, "cMobil");
			RegisterColumn((int)Columns.Fax, "cFax");
			RegisterColumn((int)Columns.Mail, "cMail");
			RegisterColumn((int)Columns.Strasse, "cStrasse");
			RegisterColumn((int)Columns.PLZ, "cPLZ");
			RegisterColumn((int)Columns.Ort, "cOrt");
			RegisterColumn((int)Columns.Bundesland, "cBundesland");
			RegisterColumn((int)Columns.Land, "cLand");
			RegisterColumn((int)Columns.ISO, "cISO");
			RegisterColumn((int)Columns.AdressZusatz, "cAdressZusatz");
		}
	}
}
