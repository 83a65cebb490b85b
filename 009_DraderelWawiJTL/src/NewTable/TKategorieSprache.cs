/*
 * Maps a row of tKategorieSprache that holds a category's name, description and meta texts for one
 * language. The category and language keys are long values read through GetInt64, while the five
 * text columns are returned by plain string casts. HasId is false, so a row has no key of its own
 * and is found by its category and language pair.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tKategorieSprache: name and texts of a category in one language.
	/// </summary>
	public sealed class TKategorieSprache : WawiTable
	{
		public enum Columns
		{
			/// <summary>
			/// Kategorie and Sprache together pick the row, and every other member is free text.
			/// </summary>
			Kategorie,
			Sprache,
			Name,
			Beschreibung,
			TitleTag,
			MetaKeywords,
			MetaDescription
		}

		public TKategorieSprache()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tKategorieSprache"; } }

		public long Kategorie { get { return GetInt64((int)Columns.Kategorie); } set { this[(int)Columns.Kategorie] = value; } }
		public long Sprache { get { return GetInt64((int)Columns.Sprache); } set { this[(int)Columns.Sprache] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public string Beschreibung { get { return (string)this[(int)Columns.Beschreibung]; } set { this[(int)Columns.Beschreibung] = value; } }
		public string TitleTag { get { return (string)this[(int)Columns.TitleTag]; } set { this[(int)Columns.TitleTag] = value; } }
		public string MetaKeywords { get { return (string)this[(int)Columns.MetaKeywords]; } set { this[(int)Columns.MetaKeywords] = value; } }
		public string MetaDescription { get { return (string)this[(int)Columns.MetaDescription]; } set { this[(int)Columns.MetaDescription] = value; } }

		protected override void RegisterColumns()
		{
			// Each call binds a column by its enum value, so reordering these calls does not
			// change which slot a column lands in.
			RegisterColumn((int)Columns.Kategorie, "kKategorie");
			RegisterColumn((int)Columns.Sprache, "kSprache");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Beschreibung, "cBeschreibung");
			RegisterColumn((int)Columns.TitleTag, "cTitleTag");
			RegisterColumn((int)Columns.MetaKeywords, "cMetaKeywords");
			RegisterColumn((int)Columns.MetaDescription, "cMetaDescription");
		}

		public override bool HasId { get { return false; } }
	}
}
