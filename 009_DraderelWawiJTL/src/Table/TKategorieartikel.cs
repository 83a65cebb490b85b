/*
 * Maps the tkategorieartikel link table between articles and categories, and resolves a category's
 * articles into unicorn UArtikel records for a shop. The link rows are read inside
 * DatabaseConnector.DoWithWawi, and each linked article is then looked up through
 * UArtikel.GetFromWawiId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Exchange;
using Draderel.Common.Logging;
using Draderel.Interface;
using Draderel.Wawi.JTL.NewTable;

namespace Draderel.Wawi.JTL.Table
{
	public sealed class TKategorieartikel : WawiTable
	{
		public TKategorieartikel() : base(typeof(Columns))
		{
		}

		public enum Columns
		{
			ID,
			Artikel,
			Kategorie
		}

		public override string TableName => "tkategorieartikel";

		public long Artikel
		{
			get => GetInt64((int) Columns.Artikel);
			set => this[(int) Columns.Artikel] = value;
		}

		public long Kategorie
		{
			get => GetInt64((int) Columns.Kategorie);
			set => this[(int) Columns.Kategorie] = value;
		}

		protected override void RegisterColumns()
		{
			RegisterColumn((int) Columns.ID, "kKategorieArtikel");
			RegisterColumn((int) Columns.Artikel, "kArtikel");
			RegisterColumn((int) Columns.Kategorie, "kKategorie");
		}
		public static List<UArtikel> GetAllFromKatId(DatabaseConnector unicorn, Kategorie kategorie, UShop shop)
		{
			var artiList = new List<UArtikel>();
			var kategorieArtikelList = new List<TKategorieartikel>();

			try
			{
				// If opening the wawi connection or running the query throws, a warning is logged
				// and the list stays empty, so the method returns an empty list.
				DatabaseConnector.DoWithWawi(unicorn, shop, delegate(DatabaseConnector wawi)
				{
					kategorieArtikelList =
						wawi.Select<TKategorieartikel>()
							.Where(Columns.Kategorie, kategorie.WawiId)
							.Execute();
				});
			}
			catch (Exception ex)
			{
				Log.Warning(ex);
			}

			foreach (var tKatArt in kategorieArtikelList)
			{
				try
				{
					var artikel = new Artikel { WawiId = tKatArt.Artikel };
					var uArtikel = UArtikel.GetFromWawiId(unicorn, shop, artikel);

					// Articles that are not found are skipped, and each WawiArtId is added only
					// once, even when several link rows point to it. A failure on one article is
					// logged and the loop goes on.
					if (uArtikel != null && artiList.All(uA => uA.WawiArtId != uArtikel.WawiArtId))
					{
						artiList.Add(uArtikel);
					}
				}
				catch (Exception ex)
				{
					Log.Warning(ex);
				}
			}
			return artiList;
		}
	}
}
