using System;
using Draderel.Common.Database;
using System.Linq;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tArtikelbildPlattform: an image of an item on a platform (1 the Wawi) or a shop, with its place in the item's image list.
	/// </summary>
	public sealed class TArtikelbildPlattform : WawiTable
	{
		public enum Columns
		{
			Id,
			Artikel,
			Bild,
			Nr,
			Plattform,
			Shop
		}

		public TArtikelbildPlattform()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tArtikelbildPlattform"; } }

		public long Artikel { get { return GetInt64((int)Columns.Artikel); } set { this[(int)Columns.Artikel] = value; } }
		public long Bild { get { return GetInt64((int)Columns.Bild); } set { this[(int)Columns.Bild] = value; } }
		public int Nr { get { return GetInt32((int)Columns.Nr); } set { this[(int)Columns.Nr] = value; } }
		public int Plattform { get { return GetInt32((int)Columns.Plattform); } set { this[(int)Columns.Plattform] = value; } }
		public long Shop { get { return GetInt64((int)Columns.Shop); } set { this[(int)Columns.Shop] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Id, "kArtikelbildPlattform");
			RegisterColumn((int)Columns.Artikel, "kArtikel");
			RegisterColumn((int)Columns.Bild, "kBild");
			RegisterColumn((int)Columns.Nr, "nNr");
			RegisterColumn((int)Columns.Plattform, "kPlattform");
			RegisterColumn((int)Columns.Shop, "kShop");
		}

		/// <summary>
		/// Adds the item's images to it: those of the shop when shopId is above 0 and it has any,
		/// else the Wawi's, in their order; the first is the default image. Images already on the
		/// item, or whose image row is missing, are skipped.
		/// </summary>
		public static void AddImages(DatabaseConnector unicorn, DatabaseConnector wawi, UShop shop, Artikel artikel, int shopId)
		{
			var rows = wawi.Select<TArtikelbildPlattform>().Where(Columns.Artikel, artikel.WawiId).OrderBy(Columns.Nr).Execute();
			var forShop = rows.Where(r => shopId > 0 && r.Shop == shopId).ToList();
			rows = forShop.Count > 0 ? forShop : rows.Where(r => r.Plattform == 1 && r.Shop == 0).ToList();
			if (artikel.ArtikelBilder == null)
			{
				artikel.ArtikelBilder = new System.Collections.Generic.List<ArtikelBild>();
			}
			var now = DateTime.Now;
			foreach (var row in rows)
			{
				if (artikel.ArtikelBilder.Any(b => b.WawiId == row.Id))
				{
					continue;
				}
				var bild = wawi.Select<TBild>().Where(TBild.Columns.Id, row.Bild).ExecuteFirst();
				if (bild == null)
				{
					continue;
				}
				var image = new ArtikelBild
				{
					WawiId = row.Id,
					ArtikelWawiId = artikel.WawiId,
					Sort = row.Nr,
					DefaultImage = row == rows[0],
					AutoVisible = true,
					TimeStamp = now,
					LastCheck = row.TimeStamp,
					LastChange = bild.Aenderung,
					Size = bild.Dateigroesse,
					Hash = bild.Hash,
					Source = ArtikelBildSource.WawiProduktbild
				};
				// A storage URL that cannot be found is only logged; the image is added without it.
				try
				{
					image.Url = UStorage.GetUrl(unicorn, bild.Hash);
				}
				catch (Exception ex)
				{
					Common.Logging.Log.Warning(ex);
				}
				artikel.ArtikelBilder.Add(image);
			}
		}
	}
}
