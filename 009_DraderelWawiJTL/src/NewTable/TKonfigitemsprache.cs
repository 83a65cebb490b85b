/*
 * Maps a row of tkonfigitemsprache, the name and description of a configuration item in one
 * language, and adds GetLanguage to fetch the texts that suit a shop. GetLanguage reads the shop's
 * language over the unicorn connector and the text rows over the wawi connector, so callers pass
 * both.
 */
using System;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Exchange;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tkonfigitemsprache: name and description of a configuration item in one language.
	/// </summary>
	public sealed class TKonfigitemsprache : WawiTable
	{
		public enum Columns
		{
			Konfigitem,
			Sprache,
			Name,
			Beschreibung
		}

		public TKonfigitemsprache()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tkonfigitemsprache"; } }

		public long Konfigitem { get { return GetInt64((int)Columns.Konfigitem); } set { this[(int)Columns.Konfigitem] = value; } }
		public long Sprache { get { return GetInt64((int)Columns.Sprache); } set { this[(int)Columns.Sprache] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public string Beschreibung { get { return (string)this[(int)Columns.Beschreibung]; } set { this[(int)Columns.Beschreibung] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Konfigitem, "kKonfigitem");
			RegisterColumn((int)Columns.Sprache, "kSprache");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Beschreibung, "cBeschreibung");
		}

		public override bool HasId { get { return false; } }

		/// <summary>
		/// The texts of the item in the shop's language, else in the Wawi's standard language;
		/// null when neither has a row.
		/// </summary>
		public static TKonfigitemsprache GetLanguage(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, TKonfigitem tKonfigitem)
		{
			// Stays null through both lookups when neither language resolves or neither language
			// has a row.
			TKonfigitemsprache result = null;
			// The language comes from the shop settings loaded over the unicorn connector. When it
			// is null, the shop lookup is skipped and only the standard language is tried.
			var language = SettingsConnector.LoadSettings(unicorn, shop, false).Language;
			if (language != null)
			{
				// The query matches the item's Id and the language's WawiId. tKonfigitem is read
				// only here and in the fallback, so it must be non-null whenever a language is
				// found.
				result = wawi.Select<TKonfigitemsprache>().Where(Columns.Konfigitem, tKonfigitem.Id).Where(Columns.Sprache, language.WawiId).ExecuteFirst();
			}
			if (result == null)
			{
				// If the shop language is the standard language, this repeats the same query and
				// again yields null.
				language = TSpracheUsed.GetStandard(wawi);
				if (language != null)
				{
					result = wawi.Select<TKonfigitemsprache>().Where(Columns.Konfigitem, tKonfigitem.Id).Where(Columns.Sprache, language.WawiId).ExecuteFirst();
				}
			}
			return result;
		}
	}
}
