/*
 * Maps one row of tkunde, a Wawi customer, to typed properties over the base row. The Columns enum
 * fixes one slot per field, RegisterColumns binds each slot to its SQL column, and each property
 * reads or writes that slot by its enum value. Keys and counters go through GetInt32, the discount
 * through GetDecimal, two flags through GetByte, the creation time through a nullable DateTime
 * cast, and everything else through a plain string cast. The customer key kKunde is bound to the
 * ID slot, and HasId is not overridden.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tkunde, a customer of the Wawi.
	/// </summary>
	public sealed class TKunde : WawiTable
	{
		/// <summary>
		/// Members are numbered 0 to 40 in declaration order. The properties and RegisterColumns
		/// both use these numbers, so adding or moving a member shifts them for both at once.
		/// </summary>
		public enum Columns
		{
			/// <summary>
			/// ID has no typed property of its own and binds kKunde.
			/// </summary>
			ID,
			KundenNr,
			InetKunde,
			KundenKategorie,
			Firma,
			Zusatz,
			Titel,
			Anrede,
			Vorname,
			Name,
			ZHaenden,
			Tel,
			Mobil,
			Fax,
			/// <summary>
			/// The member EMail binds the column cMail, so the SQL name here cannot be read off the
			/// member name.
			/// </summary>
			EMail,
			Strasse,
			PLZ,
			Ort,
			Bundesland,
			Land,
			ISO,
			EbayName,
			AdressZusatz,
			USTID,
			Sperre,
			Geburtstag,
			Buyer,
			Kreditlimit,
			Debitorennr,
			Zahlungsart,
			Newsletter,
			Rabatt,
			Erstellt,
			Zahlungsziel,
			KundenGruppe,
			Drittland,
			Sprache,
			Aktiv,
			Mahnstopp,
			/// <summary>
			/// The member is spelled Mahnrhytmus while its column is nMahnrhythmus; RegisterColumns
			/// holds the SQL spelling.
			/// </summary>
			Mahnrhytmus,
			Herkunft
		}

		public TKunde()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tkunde"; } }

		public string KundenNr { get { return (string)this[(int)Columns.KundenNr]; } set { this[(int)Columns.KundenNr] = value; } }
		/// <summary>
		/// InetKunde, KundenKategorie, Zahlungsart, KundenGruppe and Sprache are read as int from
		/// the key columns kInetKunde, kKundenKategorie, kZahlungsart, kKundenGruppe and kSprache.
		/// </summary>
		public int InetKunde { get { return GetInt32((int)Columns.InetKunde); } set { this[(int)Columns.InetKunde] = value; } }
		public int KundenKategorie { get { return GetInt32((int)Columns.KundenKategorie); } set { this[(int)Columns.KundenKategorie] = value; } }
		public string Firma { get { return (string)this[(int)Columns.Firma]; } set { this[(int)Columns.Firma] = value; } }
		public string Zusatz { get { return (string)this[(int)Columns.Zusatz]; } set { this[(int)Columns.Zusatz] = value; } }
		public string Titel { get { return (string)this[(int)Columns.Titel]; } set { this[(int)Columns.Titel] = value; } }
		public string Anrede { get { return (string)this[(int)Columns.Anrede]; } set { this[(int)Columns.Anrede] = value; } }
		public string Vorname { get { return (string)this[(int)Columns.Vorname]; } set { this[(int)Columns.Vorname] = value; } }
		/// <summary>
		/// Text getters cast the stored value straight to string, so they return what the base
		/// indexer holds, with no trimming and no default.
		/// </summary>
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public string ZHaenden { get { return (string)this[(int)Columns.ZHaenden]; } set { this[(int)Columns.ZHaenden] = value; } }
		public string Tel { get { return (string)this[(int)Columns.Tel]; } set { this[(int)Columns.Tel] = value; } }
		public string Mobil { get { return (string)this[(int)Columns.Mobil]; } set { this[(int)Columns.Mobil] = value; } }
		public string Fax { get { return (string)this[(int)Columns.Fax]; } set { this[(int)Columns.Fax] = value; } }
		public string EMail { get { return (string)this[(int)Columns.EMail]; } set { this[(int)Columns.EMail] = value; } }
		public string Strasse { get { return (string)this[(int)Columns.Strasse]; } set { this[(int)Columns.Strasse] = value; } }
		public string PLZ { get { return (string)this[(int)Columns.PLZ]; } set { this[(int)Columns.PLZ] = value; } }
		public string Ort { get { return (string)this[(int)Columns.Ort]; } set { this[(int)Columns.Ort] = value; } }
		public string Bundesland { get { return (string)this[(int)Columns.Bundesland]; } set { this[(int)Columns.Bundesland] = value; } }
		public string Land { get { return (string)this[(int)Columns.Land]; } set { this[(int)Columns.Land] = value; } }
		/// <summary>
		/// Land and ISO are separate text columns, and neither is derived from the other here.
		/// </summary>
		public string ISO { get { return (string)this[(int)Columns.ISO]; } set { this[(int)Columns.ISO] = value; } }
		public string EbayName { get { return (string)this[(int)Columns.EbayName]; } set { this[(int)Columns.EbayName] = value; } }
		public string AdressZusatz { get { return (string)this[(int)Columns.AdressZusatz]; } set { this[(int)Columns.AdressZusatz] = value; } }
		public string USTID { get { return (string)this[(int)Columns.USTID]; } set { this[(int)Columns.USTID] = value; } }
		/// <summary>
		/// Sperre, Newsletter and Aktiv are text columns here, not bool, so callers compare their
		/// string content themselves.
		/// </summary>
		public string Sperre { get { return (string)this[(int)Columns.Sperre]; } set { this[(int)Columns.Sperre] = value; } }
		/// <summary>
		/// Geburtstag is handled as a string and passed through as is, with no date parsing in this
		/// class.
		/// </summary>
		public string Geburtstag { get { return (string)this[(int)Columns.Geburtstag]; } set { this[(int)Columns.Geburtstag] = value; } }
		public int Buyer { get { return GetInt32((int)Columns.Buyer); } set { this[(int)Columns.Buyer] = value; } }
		/// <summary>
		/// Kreditlimit, Debitorennr, Zahlungsziel and Mahnrhytmus are whole numbers read through
		/// GetInt32.
		/// </summary>
		public int Kreditlimit { get { return GetInt32((int)Columns.Kreditlimit); } set { this[(int)Columns.Kreditlimit] = value; } }
		public int Debitorennr { get { return GetInt32((int)Columns.Debitorennr); } set { this[(int)Columns.Debitorennr] = value; } }
		public int Zahlungsart { get { return GetInt32((int)Columns.Zahlungsart); } set { this[(int)Columns.Zahlungsart] = value; } }
		public string Newsletter { get { return (string)this[(int)Columns.Newsletter]; } set { this[(int)Columns.Newsletter] = value; } }
		/// <summary>
		/// Rabatt is the only decimal on the customer and goes through GetDecimal.
		/// </summary>
		public decimal Rabatt { get { return GetDecimal((int)Columns.Rabatt); } set { this[(int)Columns.Rabatt] = value; } }
		/// <summary>
		/// Erstellt casts the slot to DateTime?, so a null slot yields null rather than a default
		/// date.
		/// </summary>
		public DateTime? Erstellt { get { return (DateTime?)this[(int)Columns.Erstellt]; } set { this[(int)Columns.Erstellt] = value; } }
		public int Zahlungsziel { get { return GetInt32((int)Columns.Zahlungsziel); } set { this[(int)Columns.Zahlungsziel] = value; } }
		public int KundenGruppe { get { return GetInt32((int)Columns.KundenGruppe); } set { this[(int)Columns.KundenGruppe] = value; } }
		/// <summary>
		/// Drittland and Mahnstopp stay byte values, not bool.
		/// </summary>
		public byte Drittland { get { return GetByte((int)Columns.Drittland); } set { this[(int)Columns.Drittland] = value; } }
		/// <summary>
		/// Sprache is read as int here, while TKategorieSprache and TKonfigitemsprache read their
		/// kSprache columns as long.
		/// </summary>
		public int Sprache { get { return GetInt32((int)Columns.Sprache); } set { this[(int)Columns.Sprache] = value; } }
		public string Aktiv { get { return (string)this[(int)Columns.Aktiv]; } set { this[(int)Columns.Aktiv] = value; } }
		public byte Mahnstopp { get { return GetByte((int)Columns.Mahnstopp); } set { this[(int)Columns.Mahnstopp] = value; } }
		public int Mahnrhytmus { get { return GetInt32((int)Columns.Mahnrhytmus); } set { this[(int)Columns.Mahnrhytmus] = value; } }
		public string Herkunft { get { return (string)this[(int)Columns.Herkunft]; } set { this[(int)Columns.Herkunft] = value; } }

		protected override void RegisterColumns()
		{
			// Each call binds an enum value to its SQL name. The call order does not matter,
			// because the value, not the position, picks the slot.
			RegisterColumn((int)Columns.ID, "kKunde");
			RegisterColumn((int)Columns.KundenNr, "cKundenNr");
			RegisterColumn((int)Columns.InetKunde, "kInetKunde");
			RegisterColumn((int)Columns.KundenKategorie, "kKundenKategorie");
			RegisterColumn((int)Columns.Firma, "cFirma");
			RegisterColumn((int)Columns.Zusatz, "cZusatz");
			RegisterColumn((int)Columns.Titel, "cTitel");
			RegisterColumn((int)Columns.Anrede, "cAnrede");
			RegisterColumn((int)Columns.Vorname, "cVorname");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.ZHaenden, "cZHaenden");
			RegisterColumn((int)Columns.Tel, "cTel");
			RegisterColumn((int)Columns.Mobil, "cMobil");
			RegisterColumn((int)Columns.Fax, "cFax");
			RegisterColumn((int)Columns.EMail, "cMail");
			RegisterColumn((int)Columns.Strasse, "cStrasse");
			RegisterColumn((int)Columns.PLZ, "cPLZ");
			RegisterColumn((int)Columns.Ort, "cOrt");
			RegisterColumn((int)Columns.Bundesland, "cBundesland");
			RegisterColumn((int)Columns.Land, "cLand");
			RegisterColumn((int)Columns.ISO, "cISO");
			RegisterColumn((int)Columns.EbayName, "cEbayName");
			RegisterColumn((int)Columns.AdressZusatz, "cAdressZusatz");
			RegisterColumn((int)Columns.USTID, "cUSTID");
			RegisterColumn((int)Columns.Sperre, "cSperre");
			RegisterColumn((int)Columns.Geburtstag, "dGeburtstag");
			RegisterColumn((int)Columns.Buyer, "nBuyer");
			RegisterColumn((int)Columns.Kreditlimit, "nKreditlimit");
			RegisterColumn((int)Columns.Debitorennr, "nDebitorennr");
			RegisterColumn((int)Columns.Zahlungsart, "kZahlungsart");
			RegisterColumn((int)Columns.Newsletter, "cNewsletter");
			RegisterColumn((int)Columns.Rabatt, "fRabatt");
			RegisterColumn((int)Columns.Erstellt, "dErstellt");
			RegisterColumn((int)Columns.Zahlungsziel, "nZahlungsziel");
			RegisterColumn((int)Columns.KundenGruppe, "kKundenGruppe");
			RegisterColumn((int)Columns.Drittland, "nDrittland");
			RegisterColumn((int)Columns.Sprache, "kSprache");
			RegisterColumn((int)Columns.Aktiv, "cAktiv");
			RegisterColumn((int)Columns.Mahnstopp, "nMahnstopp");
			RegisterColumn((int)Columns.Mahnrhytmus, "nMahnrhythmus");
			RegisterColumn((int)Columns.Herkunft, "cHerkunft");
		}
	}
}
