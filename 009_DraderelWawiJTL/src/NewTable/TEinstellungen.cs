/*
 * Maps one row of the teinstellungen settings table onto typed properties. The Columns enum
 * supplies the integer index of every column. Each property reads and writes the base class's slot
 * at that index, and RegisterColumns binds the same index to its database column name, so the enum
 * members, the properties and the registration must stay in step. Text columns are cast directly,
 * numbers go through GetDecimal and GetInt32, and flags are converted to bool through the base
 * class's decode and encode helpers.
 */
namespace Draderel.Wawi.JTL.NewTable {

	#region Klassendefinition

	public sealed class TEinstellungen : WawiTable {
		#region enum Columns

		/// <summary>
		/// Member order matters: the integer value of each member is the slot index used by the
		/// indexer and by RegisterColumns, so inserting a member shifts every later index. ID is 0
		/// and SNAbfragen is 21.
		/// </summary>
		public enum Columns {
			ID,
			KopfPic,
			Drucker,
			MwSt,
			Zahlungsziel,
			Fax,
			Lagerbestand,
			LootSize,
			LagerKleinerNull,
			FaxParam,
			Rechnung2x,
			RechnungsDrucker,
			USt,
			EtikettDrucker,
			Runden,
			Log,
			LogPfad,
			Lieferschein2x,
			LagerAnzahl,
			Beschreibung,
			AuftragÄndern,
			SNAbfragen
		}

		#endregion

		/// <summary>
		/// Hands the Columns enum type to WawiTable, and the rest of this class addresses columns
		/// only by that enum's integer values.
		/// </summary>
		public TEinstellungen() : base(typeof(Columns)) { }

		#region tableModel

		public override string TableName {
			get { return "teinstellungen"; }
		}

		public string KopfPic {
			// The slot is cast straight to string, so a null slot comes back as null, and a value
			// of any other runtime type throws InvalidCastException.
			get { return (string)this[(int)Columns.KopfPic]; }
			set { this[(int)Columns.KopfPic] = value; }
		}

		public string Drucker {
			get { return (string)this[(int)Columns.Drucker]; }
			set { this[(int)Columns.Drucker] = value; }
		}

		public decimal MwSt {
			get { return GetDecimal((int)Columns.MwSt); }
			set { this[(int)Columns.MwSt] = value; }
		}

		public int Zahlungsziel {
			get { return GetInt32((int)Columns.Zahlungsziel); }
			set { this[(int)Columns.Zahlungsziel] = value; }
		}

		public string Fax {
			get { return (string)this[(int)Columns.Fax]; }
			set { this[(int)Columns.Fax] = value; }
		}

		public bool Lagerbestand {
			// Flags whose columns carry the c prefix in RegisterColumns are decoded with
			// DecodeStringBool.
			get { return DecodeStringBool((int)Columns.Lagerbestand); }
			set { EncodeIntBool((int)Columns.Lagerbestand, value); }
		}

		public bool LootSize {
			get { return DecodeStringBool((int)Columns.LootSize); }
			set { EncodeIntBool((int)Columns.LootSize, value); }
		}

		public bool LagerKleinerNull {
			get { return DecodeStringBool((int)Columns.LagerKleinerNull); }
			set { EncodeIntBool((int)Columns.LagerKleinerNull, value); }
		}

		public string FaxParam {
			get { return (string)this[(int)Columns.FaxParam]; }
			set { this[(int)Columns.FaxParam] = value; }
		}

		public bool Rechnung2x {
			get { return DecodeStringBool((int)Columns.Rechnung2x); }
			set { EncodeIntBool((int)Columns.Rechnung2x, value); }
		}

		public string RechnungsDrucker {
			get { return (string)this[(int)Columns.RechnungsDrucker]; }
			set { this[(int)Columns.RechnungsDrucker] = value; }
		}

		public string USt {
			get { return (string)this[(int)Columns.USt]; }
			set { this[(int)Columns.USt] = value; }
		}

		public string EtikettDrucker {
			get { return (string)this[(int)Columns.EtikettDrucker]; }
			set { this[(int)Columns.EtikettDrucker] = value; }
		}

		public bool Runden {
			// Unlike the c-prefixed flag columns, nRunden is decoded with DecodeIntBool, which
			// matches its n-prefixed column name in RegisterColumns.
			get { return DecodeIntBool((int)Columns.Runden); }
			set { EncodeIntBool((int)Columns.Runden, value); }
		}

		public int Log {
			get { return GetInt32((int)Columns.Log); }
			set { this[(int)Columns.Log] = value; }
		}

		public string LogPfad {
			get { return (string)this[(int)Columns.LogPfad]; }
			set { this[(int)Columns.LogPfad] = value; }
		}

		public bool Lieferschein2x {
			get { return DecodeStringBool((int)Columns.Lieferschein2x); }
			set { EncodeIntBool((int)Columns.Lieferschein2x, value); }
		}

		/// <summary>
		/// Anzahl der Stellen die bei einer Lageranzeige ausgegeben werden sollen
		/// </summary>
		public int ZahlLagerAnzahlungsziel {
			// Backs the ZahlLagerAnzahlungsziel property with the LagerAnzahl slot, which is
			// registered as nLagerAnzahl. The property name and the enum member differ, so trace
			// this column by the enum member.
			get { return GetInt32((int)Columns.LagerAnzahl); }
			set { this[(int)Columns.LagerAnzahl] = value; }
		}

		public bool Beschreibung {
			get { return DecodeStringBool((int)Columns.Beschreibung); }
			set { EncodeIntBool((int)Columns.Beschreibung, value); }
		}

		public int AuftragÄndern {
			get { return GetInt32((int)Columns.AuftragÄndern); }
			set { this[(int)Columns.AuftragÄndern] = value; }
		}

		/// <summary>
		/// 0 = Seriennummern nie abfragen
		///	1 = vor Versandt
		///	2 = immer
		/// </summary>
		public int SNAbfragen {
			get { return GetInt32((int)Columns.SNAbfragen); }
			set { this[(int)Columns.SNAbfragen] = value; }
		}

		#endregion

		/// <summary>
		/// Binds each enum index to its column name. The ID slot maps to the key column
		/// kEinstellungen, which has no typed property in this class.
		/// </summary>
		protected override void RegisterColumns() {
			RegisterColumn((int)Columns.ID, "kEinstellungen");
			RegisterColumn((int)Columns.KopfPic, "cKopfPic");
			RegisterColumn((int)Columns.Drucker, "cDrucker");
			RegisterColumn((int)Columns.MwSt, "fMwSt");
			RegisterColumn((int)Columns.Zahlungsziel, "nZahlungsziel");
			RegisterColumn((int)Columns.Fax, "cFax");
			RegisterColumn((int)Columns.Lagerbestand, "cLagerbestand");
			RegisterColumn((int)Columns.LootSize, "cLootSize");
			RegisterColumn((int)Columns.LagerKleinerNull, "cLagerKleinerNull");
			RegisterColumn((int)Columns.FaxParam, "cFaxParam");
			RegisterColumn((int)Columns.Rechnung2x, "cRechnung2x");
			RegisterColumn((int)Columns.RechnungsDrucker, "cRechnungsDrucker");
			RegisterColumn((int)Columns.USt, "cUSt");
			RegisterColumn((int)Columns.EtikettDrucker, "cEtikettDrucker");
			RegisterColumn((int)Columns.Runden, "nRunden");
			RegisterColumn((int)Columns.Log, "nLog");
			RegisterColumn((int)Columns.LogPfad, "cLogPfad");
			RegisterColumn((int)Columns.Lieferschein2x, "cLieferschein2x");
			RegisterColumn((int)Columns.LagerAnzahl, "nLagerAnzahl");
			RegisterColumn((int)Columns.Beschreibung, "cBeschreibung");
			// The enum member keeps the umlaut, while the database column is spelled
			// nAuftragAendern.
			RegisterColumn((int)Columns.AuftragÄndern, "nAuftragAendern");
			RegisterColumn((int)Columns.SNAbfragen, "nSNAbfragen");
		}

	}

	#endregion

} // namespace
