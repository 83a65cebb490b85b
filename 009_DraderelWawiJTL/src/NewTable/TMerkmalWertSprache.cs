/*
 * Maps one row of tMerkmalWertSprache, a feature value's text, SEO and meta fields in one
 * language, and finds the row to use for a shop. GetLanguage reads the shop's language from the
 * Unicorn settings and looks up the value in that language first. If that lookup gives nothing, it
 * tries the Wawi's standard language. Each lookup uses the feature value of the given item
 * feature.
 */
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;

namespace Draderel.Wawi.JTL.NewTable
{
	public sealed class TMerkmalWertSprache : WawiTable
	{
		public TMerkmalWertSprache() : base(typeof(Columns))
		{
		}

		public override string TableName => "tMerkmalWertSprache";
		public override bool HasId => false;
		public int MerkmalWert
		{
			get => GetInt32((int)Columns.MerkmalWert);
			set => this[(int)Columns.MerkmalWert] = value;
		}

		public int Sprache
		{
			get => GetInt32((int)Columns.Sprache);
			set => this[(int)Columns.Sprache] = value;
		}

		public string Wert
		{
			get => (string)this[(int)Columns.Wert];
			set => this[(int)Columns.Wert] = value;
		}

		public string Seo
		{
			get => (string)this[(int)Columns.Seo];
			set => this[(int)Columns.Seo] = value;
		}

		public string MetaTitle
		{
			get => (string)this[(int)Columns.MetaTitle];
			set => this[(int)Columns.MetaTitle] = value;
		}

		public string MetaKeywords
		{
			get => (string)this[(int)Columns.MetaKeywords];
			set => this[(int)Columns.MetaKeywords] = value;
		}

		public string MetaDescription
		{
			get => (string)this[(int)Columns.MetaDescription];
			set => this[(int)Columns.MetaDescription] = value;
		}

		public string Beschreibung
		{
			get => (string)this[(int)Columns.Beschreibung];
			set => this[(int)Columns.Beschreibung] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.MerkmalWert, "kMerkmalWert");
			RegisterColumn((int)Columns.Sprache, "kSprache");
			RegisterColumn((int)Columns.Wert, "cWert");
			RegisterColumn((int)Columns.Seo, "cSeo");
			RegisterColumn((int)Columns.MetaTitle, "cMetaTitle");
			RegisterColumn((int)Columns.MetaKeywords, "cMetaKeywords");
			RegisterColumn((int)Columns.MetaDescription, "cMetaDescription");
			RegisterColumn((int)Columns.Beschreibung, "cBeschreibung");
		}

		public enum Columns
		{
			MerkmalWert,
			Sprache,
			Wert,
			Seo,
			MetaTitle,
			MetaKeywords,
			MetaDescription,
			Beschreibung
		}

		public static TMerkmalWertSprache GetLanguage(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop,
			TArtikelMerkmal tArtikelMerkmal)
		{
			TMerkmalWertSprache result = null;
			var sprache = SettingsConnector.LoadSettings(unicorn, shop, false).Language;

			// A shop with no language in its settings skips straight to the standard language.
			if (sprache != null)
			{
				result = wawi.Select<TMerkmalWertSprache>()
					.Where(Columns.MerkmalWert, tArtikelMerkmal.MerkmalWert)
					.Where(Columns.Sprache, sprache.WawiId)
					.ExecuteFirst();
			}

			// The fallback also runs when the shop's language is set but has no row. For example,
			// shop language 2 with no text and standard language 1 with one yields language 1's
			// row.
			if (result == null)
			{
				sprache = TSpracheUsed.GetStandard(wawi);

				if (sprache != null)
				{
					result = wawi.Select<TMerkmalWertSprache>()
						.Where(Columns.MerkmalWert, tArtikelMerkmal.MerkmalWert)
						.Where(Columns.Sprache, sprache.WawiId)
						.ExecuteFirst();
				}
			}

			// Null when neither language has a row, or when no standard language is found either.
			return result;
		}
	}
}
