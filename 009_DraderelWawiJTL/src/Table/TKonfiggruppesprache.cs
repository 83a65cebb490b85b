/*
 * Maps tkonfiggruppesprache rows, which hold a Name and a Beschreibung for each pair of
 * Konfiggruppe and Sprache, and picks the row to use for a shop. GetLanguage tries the shop's
 * configured language first and then falls back to the wawi standard language from TSpracheUsed.
 */
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Exchange;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TKonfiggruppesprache : WawiTable
	{
		//Table Name,                 Fields,   Custom,       description
		//tkonfiggruppesprache,      kKonfiggruppe      default,    Konfiggruppen_Name
		//tkonfiggruppesprache,      kSprache           default,
		//tkonfiggruppesprache,      cName              default,
		//tkonfiggruppesprache,      cBeschreibung      default,    Konfiggruppen_Name/Beschreibung

		public TKonfiggruppesprache() : base(typeof(Columns))
		{
		}

		/// <summary>
		/// There is no ID member, so Konfiggruppe takes index 0; HasId is overridden to false to
		/// match.
		/// </summary>
		public enum Columns
		{
			Konfiggruppe,
			Sprache,
			Name,
			Beschreibung
		}

		public override string TableName => "tkonfiggruppesprache";

		public override bool HasId => false;

		public int Konfiggruppe
		{
			get => GetInt32((int)Columns.Konfiggruppe);
			set => this[(int)Columns.Konfiggruppe] = value;
		}

		public int Sprache
		{
			get => GetInt32((int)Columns.Sprache);
			set => this[(int)Columns.Sprache] = value;
		}

		public string Name
		{
			get => (string)this[(int)Columns.Name];
			set => this[(int)Columns.Name] = value;
		}

		public string Beschreibung
		{
			get => (string)this[(int)Columns.Beschreibung];
			set => this[(int)Columns.Beschreibung] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Konfiggruppe, "kKonfiggruppe");
			RegisterColumn((int)Columns.Sprache, "kSprache");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Beschreibung, "cBeschreibung");
		}

		public static TKonfiggruppesprache GetLanguage(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop,
			TArtikelkonfiggruppe tArtikelkonfiggruppe)
		{
			TKonfiggruppesprache result = null;
			var language = SettingsConnector.LoadSettings(unicorn, shop, false).Language;

			if (language != null)
			{
				// Matches the group ID taken from the TArtikelkonfiggruppe row, so the lookup is
				// made per group.
				result = wawi.Select<TKonfiggruppesprache>().Where(Columns.Konfiggruppe, tArtikelkonfiggruppe.Konfiggruppe)
					.Where(Columns.Sprache, language.WawiId).ExecuteFirst();
			}

			// The fallback runs both when the shop has no language setting and when no row exists
			// for that language. If no standard language is set, or it has no row either, null is
			// returned.
			if (result == null)
			{
				language = TSpracheUsed.GetStandard(wawi);
				if (language != null)
				{
					result = wawi.Select<TKonfiggruppesprache>().Where(Columns.Konfiggruppe, tArtikelkonfiggruppe.Konfiggruppe)
						.Where(Columns.Sprache, language.WawiId).ExecuteFirst();
				}
			}
			return result;
		}
	}
}
