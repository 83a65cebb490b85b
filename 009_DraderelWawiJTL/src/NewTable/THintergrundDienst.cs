/*
 * Reads the settings row of tHintergrundDienst and decides whether that background service is
 * switched on. Every column property is read-only. Every flag is stored in an integer column and
 * decoded with DecodeIntBool, and Sek is read as an int. IsEnabled chooses its data source by
 * database version. For versions below JtlConnector.MinVersion it hands off to the class of the
 * same name in Draderel.Wawi.JTL.Table; otherwise it reads the first row of this table and returns
 * its Aktiv flag.
 */
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Wawi.JTL.Table;

namespace Draderel.Wawi.JTL.NewTable {

	#region Klassendefinition

	public sealed class THintergrundDienst : WawiTable {
		#region enum Columns

		/// <summary>
		/// There is no ID member, so Sek takes slot 0 and RegisterColumns binds no key column.
		/// </summary>
		public enum Columns {
			Sek,
			KeinShop,
			KundenUpdate,
			Aktiv,
			ReDrucken,
			WebshopAuftrag,
			KeinEbay,
			EbaySmall,
			EbayAuftrag,
			KeinAmazon,
			AmazonAuftrag,
			EbayBestand,
			Waehrung,
			Repricer,
			RetourenErstellen,
			UpdateBilderBeschreibung
		}

		#endregion

		public THintergrundDienst() : base(typeof(Columns)) { }

		#region tableModel

		public override string TableName {
			get { return "tHintergrundDienst"; }
		}

		public override bool HasId {
			get { return false; }
		}

		public int Sek {
			get { return GetInt32((int)Columns.Sek); }
		}

		public bool KeinShop {
			get { return DecodeIntBool((int)Columns.KeinShop); }
		}

		public bool KundenUpdate {
			get { return DecodeIntBool((int)Columns.KundenUpdate); }
		}

		public bool Aktiv {
			get { return DecodeIntBool((int)Columns.Aktiv); }
		}

		public bool ReDrucken {
			get { return DecodeIntBool((int)Columns.ReDrucken); }
		}

		public bool WebshopAuftrag {
			get { return DecodeIntBool((int)Columns.WebshopAuftrag); }
		}

		public bool KeinEbay {
			get { return DecodeIntBool((int)Columns.KeinEbay); }
		}

		public bool EbaySmall {
			get { return DecodeIntBool((int)Columns.EbaySmall); }
		}

		public bool EbayAuftrag {
			get { return DecodeIntBool((int)Columns.EbayAuftrag); }
		}

		public bool KeinAmazon {
			get { return DecodeIntBool((int)Columns.KeinAmazon); }
		}

		public bool AmazonAuftrag {
			get { return DecodeIntBool((int)Columns.AmazonAuftrag); }
		}

		public bool EbayBestand {
			get { return DecodeIntBool((int)Columns.EbayBestand); }
		}

		public bool Waehrung {
			get { return DecodeIntBool((int)Columns.Waehrung); }
		}

		public bool Repricer {
			get { return DecodeIntBool((int)Columns.Repricer); }
		}

		public bool RetourenErstellen {
			get { return DecodeIntBool((int)Columns.RetourenErstellen); }
		}

		public bool UpdateBilderBeschreibung {
			get { return DecodeIntBool((int)Columns.UpdateBilderBeschreibung); }
		}

		#endregion

		protected override void RegisterColumns() {
			RegisterColumn((int)Columns.Sek, "nSek");
			RegisterColumn((int)Columns.KeinShop, "nKeinShop");
			RegisterColumn((int)Columns.KundenUpdate, "nKundenupdate");
			RegisterColumn((int)Columns.Aktiv, "nAktiv");
			RegisterColumn((int)Columns.ReDrucken, "nReDrucken");
			RegisterColumn((int)Columns.WebshopAuftrag, "nWebshopAuftrag");
			RegisterColumn((int)Columns.KeinEbay, "nKeinEbay");
			RegisterColumn((int)Columns.EbaySmall, "nEbaySmall");
			RegisterColumn((int)Columns.EbayAuftrag, "nEbayAuftrag");
			RegisterColumn((int)Columns.KeinAmazon, "nKeinAmazon");
			RegisterColumn((int)Columns.AmazonAuftrag, "nAmazonAuftrag");
			RegisterColumn((int)Columns.EbayBestand, "nEbayBestand");
			RegisterColumn((int)Columns.Waehrung, "nWaehrung");
			RegisterColumn((int)Columns.Repricer, "nRepricer");
			RegisterColumn((int)Columns.RetourenErstellen, "nRetourenErstellen");
			RegisterColumn((int)Columns.UpdateBilderBeschreibung, "nUpdateBilderBeschreibung");
		}

		public static bool IsEnabled(DatabaseConnector wawi, UShop shop) {

			var version = TVersion.GetVersion(wawi, shop);
			// Older databases are answered by Draderel.Wawi.JTL.Table.THintergrundDienst. The full
			// qualification is needed because, inside this class, the bare name THintergrundDienst
			// refers to this class itself.
			if(version < JtlConnector.MinVersion) {
				// auch mit Level10 kann das füllen der queue aktiviert sein
				return Draderel.Wawi.JTL.Table.THintergrundDienst.IsEnabled(wawi);
			}

			// Only the first row is read. An empty table yields null, which the check below turns
			// into false.
			THintergrundDienst result = wawi.Select<THintergrundDienst>().
				ExecuteFirst();

			if(result == null) {
				return false;
			}
			return result.Aktiv;
		}
	}

	#endregion

} // namespace
