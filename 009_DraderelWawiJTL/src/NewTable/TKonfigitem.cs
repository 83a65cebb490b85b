/*
 * Maps a row of tkonfigitem, an item inside a configuration group with an article key, a sort
 * number and two flags. The flags Name and Preis are bool and pass through DecodeIntBool and
 * EncodeIntBool instead of the plain indexer that the other properties use.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tkonfigitem: an item of a configuration group, with flags whether its own name and price are used.
	/// </summary>
	public sealed class TKonfigitem : WawiTable
	{
		public enum Columns
		{
			/// <summary>
			/// ID is bound to kKonfigitem and is exposed only through the inherited Id, which
			/// TKonfigitemsprache.GetLanguage reads to find the item's texts.
			/// </summary>
			ID,
			Konfiggruppe,
			Artikel,
			Sort,
			Name,
			Preis
		}

		public TKonfigitem()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tkonfigitem"; } }

		public int Konfiggruppe { get { return GetInt32((int)Columns.Konfiggruppe); } set { this[(int)Columns.Konfiggruppe] = value; } }
		public long Artikel { get { return GetInt64((int)Columns.Artikel); } set { this[(int)Columns.Artikel] = value; } }
		public int Sort { get { return GetInt32((int)Columns.Sort); } set { this[(int)Columns.Sort] = value; } }
		public bool Name { get { return DecodeIntBool((int)Columns.Name); } set { EncodeIntBool((int)Columns.Name, value); } }
		public bool Preis { get { return DecodeIntBool((int)Columns.Preis); } set { EncodeIntBool((int)Columns.Preis, value); } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kKonfigitem");
			RegisterColumn((int)Columns.Konfiggruppe, "kKonfiggruppe");
			RegisterColumn((int)Columns.Artikel, "kArtikel");
			RegisterColumn((int)Columns.Sort, "nSort");
			RegisterColumn((int)Columns.Name, "bName");
			RegisterColumn((int)Columns.Preis, "bPreis");
		}
	}
}
