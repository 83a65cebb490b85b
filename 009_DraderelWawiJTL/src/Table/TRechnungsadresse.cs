/*
 * Maps rows of the trechnungsadresse table and turns them into the shared Kunde exchange type.
 * Properties read and write row slots by Columns ordinal. RegisterColumns links each ordinal to
 * its database column and binds ID to kRechnungsAdresse. GetKunde loads the row for an order and
 * hands it to Convert, which builds the Kunde with its nested Adresse.
 */
using Draderel.Common.Database;
using Draderel.Common.Exchange;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TRechnungsadresse : WawiTable, ITransformable<Kunde>
	{
		public TRechnungsadresse() : base(typeof(Columns))
		{
		}

		public override string TableName => "trechnungsadresse";

		/// <summary>
		/// Read as a 64-bit integer through GetInt64, while the text columns are cast straight from
		/// the indexer.
		/// </summary>
		public long Kunde
		{
			get => GetInt64((int)Columns.Kunde);
			set => this[(int)Columns.Kunde] = value;
		}

		public string Firma
		{
			get => (string)this[(int)Columns.Firma];
			set => this[(int)Columns.Firma] = value;
		}

		public string Anrede
		{
			get => (string)this[(int)Columns.Anrede];
			set => this[(int)Columns.Anrede] = value;
		}

		public string Titel
		{
			get => (string)this[(int)Columns.Titel];
			set => this[(int)Columns.Titel] = value;
		}

		public string Vorname
		{
			get => (string)this[(int)Columns.Vorname];
			set => this[(int)Columns.Vorname] = value;
		}

		public string Name
		{
			get => (string)this[(int)Columns.Name];
			set => this[(int)Columns.Name] = value;
		}

		public string Strasse
		{
			get => (string)this[(int)Columns.Strasse];
			set => this[(int)Columns.Strasse] = value;
		}

		public string PLZ
		{
			get => (string)this[(int)Columns.PLZ];
			set => this[(int)Columns.PLZ] = value;
		}

		public string Ort
		{
			get => (string)this[(int)Columns.Ort];
			set => this[(int)Columns.Ort] = value;
		}

		public string Land
		{
			get => (string)this[(int)Columns.Land];
			set => this[(int)Columns.Land] = value;
		}

		public string Tel
		{
			get => (string)this[(int)Columns.Tel];
			set => this[(int)Columns.Tel] = value;
		}

		public string Zusatz
		{
			get => (string)this[(int)Columns.Zusatz];
			set => this[(int)Columns.Zusatz] = value;
		}

		public string AdressZusatz
		{
			get => (string)this[(int)Columns.AdressZusatz];
			set => this[(int)Columns.AdressZusatz] = value;
		}

		public string PostID
		{
			get => (string)this[(int)Columns.PostID];
			set => this[(int)Columns.PostID] = value;
		}

		public string Mobil
		{
			get => (string)this[(int)Columns.Mobil];
			set => this[(int)Columns.Mobil] = value;
		}

		public string Mail
		{
			get => (string)this[(int)Columns.Mail];
			set => this[(int)Columns.Mail] = value;
		}

		public string Fax
		{
			get => (string)this[(int)Columns.Fax];
			set => this[(int)Columns.Fax] = value;
		}

		public string Bundesland
		{
			get => (string)this[(int)Columns.Bundesland];
			set => this[(int)Columns.Bundesland] = value;
		}

		public string ISO
		{
			get => (string)this[(int)Columns.ISO];
			set => this[(int)Columns.ISO] = value;
		}

		public string KundenNr
		{
			get => (string)this[(int)Columns.KundenNr];
			set => this[(int)Columns.KundenNr] = value;
		}

		public string ZHaenden
		{
			get => (string)this[(int)Columns.ZHaenden];
			set => this[(int)Columns.ZHaenden] = value;
		}

		/// <summary>
		/// The first argument of each call is the ordinal the matching property uses. The enum,
		/// these registrations and the properties must stay in step when a column is added or
		/// moved.
		/// </summary>
		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kRechnungsAdresse");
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
			RegisterColumn((int)Columns.KundenNr, "cKundenNr");
			RegisterColumn((int)Columns.ZHaenden, "cZHaenden");
		}

		/// <summary>
		/// ID is ordinal 0 and has no typed property in this class; here it serves as the lookup
		/// key in GetKunde.
		/// </summary>
		public enum Columns
		{
			ID,
			Kunde,
			Firma,
			Anrede,
			Titel,
			Vorname,
			Name,
			Strasse,
			PLZ,
			Ort,
			Land,
			Tel,
			Zusatz,
			AdressZusatz,
			PostID,
			Mobil,
			Mail,
			Fax,
			Bundesland,
			ISO,
			KundenNr,
			ZHaenden
		}

		/// <summary>
		/// Looks up the row whose kRechnungsAdresse equals the order's WawiId. When no row matches,
		/// a new empty TRechnungsadresse is converted instead, so a returned value is a Kunde
		/// object and never null.
		/// </summary>
		public static Kunde GetKunde(DatabaseConnector wawi, Bestellung bestellung)
		{
			return (wawi.Select<TRechnungsadresse>().Where(Columns.ID, bestellung.WawiId).ExecuteFirst() ??
			        new TRechnungsadresse()).Convert();
		}
		/// <summary>
		/// Copies the contact fields directly, maps Name to Nachname, AdressZusatz to Anmerkung and
		/// Strasse to Straße, and resolves the country by passing the Land text to
		/// Interface.Land.GetLand. Titel, Zusatz, PostID, Fax, ISO, ZHaenden and Kunde are not
		/// carried into the result, so a change that needs them must add them here.
		/// </summary>
		public Kunde Convert()
		{
			return new Kunde
			{
				Firma = Firma,
				Anrede = Anrede,
				Vorname = Vorname,
				Nachname = Name,
				Telefon = Tel,
				Email = Mail,
				Kundennummer = KundenNr,
				Mobil = Mobil,
				Adresse = new Draderel.Interface.Adresse
				{
					Anmerkung = AdressZusatz,
					Straße = Strasse,
					Ort = Ort,
					PLZ = PLZ,
					Bundesland = Bundesland,
					Land = Interface.Land.GetLand(Land)
				}
			};
		}
	}
}
