using System;
using Draderel.Common.Database;
using System.Collections.Generic;
using System.Linq;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tArtikelBeschreibung: name and texts of an item in one language, for the Wawi itself (platform 1, shop 0) or for one shop.
	/// </summary>
	public sealed class TArtikelBeschreibung : WawiTable
	{
		public enum Columns
		{
			Artikel,
			Sprache,
			Plattform,
			Shop,
			Name,
			Beschreibung,
			KurzBeschreibung
		}

		public TArtikelBeschreibung()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tArtikelBeschreibung"; } }

		public long Artikel { get { return GetInt64((int)Columns.Artikel); } set { this[(int)Columns.Artikel] = value; } }
		public long Sprache { get { return GetInt64((int)Columns.Sprache); } set { this[(int)Columns.Sprache] = value; } }
		public int Plattform { get { return GetInt32((int)Columns.Plattform); } set { this[(int)Columns.Plattform] = value; } }
		public long Shop { get { return GetInt64((int)Columns.Shop); } set { this[(int)Columns.Shop] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public string Beschreibung { get { return (string)this[(int)Columns.Beschreibung]; } set { this[(int)Columns.Beschreibung] = value; } }
		public string KurzBeschreibung { get { return (string)this[(int)Columns.KurzBeschreibung]; } set { this[(int)Columns.KurzBeschreibung] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Artikel, "kArtikel");
			RegisterColumn((int)Columns.Sprache, "kSprache");
			RegisterColumn((int)Columns.Plattform, "kPlattform");
			RegisterColumn((int)Columns.Shop, "kShop");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Beschreibung, "cBeschreibung");
			RegisterColumn((int)Columns.KurzBeschreibung, "cKurzBeschreibung");
		}

		/// <summary>
		/// Platform of the Wawi's own texts.
		/// </summary>
		public const int PlattformWawi = 1;

		public override bool HasId { get { return false; } }

		public override Enum[] Key { get { return new Enum[] { Columns.Artikel, Columns.Sprache, Columns.Plattform, Columns.Shop }; } }

		/// <summary>
		/// The item's texts in the standard language: those of the shop when shop is above 0 and
		/// it has a row, else the Wawi's; empty texts of the shop row are taken from the Wawi's.
		/// Null when the item has no texts at all.
		/// </summary>
		public static TArtikelBeschreibung GetComplete(DatabaseConnector wawi, Artikel artikel, int shop)
		{
			var standard = TSpracheUsed.GetStandard(wawi);
			var rows = wawi.Select<TArtikelBeschreibung>().Where(Columns.Artikel, artikel.WawiId).Execute();
			var inLanguage = rows.Where(r => standard == null || r.Sprache == standard.WawiId).ToList();
			if (inLanguage.Count > 0)
			{
				rows = inLanguage;
			}
			var own = rows.FirstOrDefault(r => r.Plattform == PlattformWawi && r.Shop == 0) ?? rows.FirstOrDefault();
			var forShop = shop > 0 ? rows.FirstOrDefault(r => r.Shop == shop) : null;
			if (forShop == null)
			{
				return own;
			}
			if (own != null)
			{
				forShop.Name = string.IsNullOrEmpty(forShop.Name) ? own.Name : forShop.Name;
				forShop.Beschreibung = string.IsNullOrEmpty(forShop.Beschreibung) ? own.Beschreibung : forShop.Beschreibung;
				forShop.KurzBeschreibung = string.IsNullOrEmpty(forShop.KurzBeschreibung) ? own.KurzBeschreibung : forShop.KurzBeschreibung;
			}
			return forShop;
		}

		/// <summary>
		/// Sets the item's names and texts per supported language (the shop's texts over the
		/// Wawi's, as GetComplete), and its name and texts to those of the standard language. A
		/// variation child keeps the name it was given.
		/// </summary>
		public static void UpdateBeschreibung(DatabaseConnector wawi, Artikel artikel, List<Sprache> supportedLanguages, int shop, bool isVako)
		{
			var rows = wawi.Select<TArtikelBeschreibung>().Where(Columns.Artikel, artikel.WawiId).Execute();
			foreach (var sprache in supportedLanguages ?? new List<Sprache>())
			{
				var inLanguage = rows.Where(r => r.Sprache == sprache.WawiId).ToList();
				var own = inLanguage.FirstOrDefault(r => r.Plattform == PlattformWawi && r.Shop == 0);
				var forShop = shop > 0 ? inLanguage.FirstOrDefault(r => r.Shop == shop) : null;
				var name = Pick(forShop == null ? null : forShop.Name, own == null ? null : own.Name);
				var beschreibung = Pick(forShop == null ? null : forShop.Beschreibung, own == null ? null : own.Beschreibung);
				var kurz = Pick(forShop == null ? null : forShop.KurzBeschreibung, own == null ? null : own.KurzBeschreibung);
				if (name != null) artikel.Bezeichnungen[sprache] = name;
				if (beschreibung != null) artikel.Beschreibungen[sprache] = beschreibung;
				if (kurz != null) artikel.KurzBeschreibungen[sprache] = kurz;
			}
			var complete = GetComplete(wawi, artikel, shop);
			if (complete == null)
			{
				return;
			}
			if (!isVako && !string.IsNullOrEmpty(complete.Name))
			{
				artikel.Name = complete.Name;
			}
			artikel.Beschreibung = complete.Beschreibung ?? artikel.Beschreibung;
			artikel.KurzBeschreibung = complete.KurzBeschreibung ?? artikel.KurzBeschreibung;
		}

		private static string Pick(string first, string second)
		{
			return string.IsNullOrEmpty(first) ? second : first;
		}
	}
}
