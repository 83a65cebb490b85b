using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Interface;
using Draderel.Utils;
using Draderel.Wawi.JTL.NewTable;

namespace Draderel.Marketplace.MeinPaket
{
	/// <summary>
	/// Loading and ordering of an item's images in the forms the older pieces of
	/// MeinPaketConnector call.
	/// </summary>
	public static class MeinPaketBilder
	{
		/// <summary>
		/// Images already on the storage get their URL from the Unicorn (by hash), the others
		/// their data from the Wawi, so that they can be uploaded; key names the set in the log.
		/// </summary>
		public static void LoadPictures(this Artikel artikel, DatabaseConnector unicorn, DatabaseConnector wawi, string key = null)
		{
			Log.Verbose("Load pictures {0}", key);
			foreach (var bild in artikel.ArtikelBilder.Where(bild => !bild.Url.HasContent()))
			{
				bild.Url = bild.Hash.HasContent() ? UStorage.GetUrl(unicorn, bild.Hash) : null;
				TArtikelBildContent.LoadImageData(wawi, null, bild, true, false);
			}
		}

		/// <summary>
		/// Orders the images by their row in the Wawi (Sort), the default image first; with the
		/// sort value "desc" the rows go backwards.
		/// </summary>
		public static void SortByRows(this Artikel artikel, string sortValue)
		{
			var sorted = artikel.ArtikelBilder.OrderByDescending(bild => bild.DefaultImage);
			artikel.ArtikelBilder = ("desc".Equals(sortValue, StringComparison.OrdinalIgnoreCase)
				? sorted.ThenByDescending(bild => bild.Sort) : sorted.ThenBy(bild => bild.Sort)).ToList();
		}

		/// <summary>
		/// The default image first, then by row in the Wawi (Sort); at most count images.
		/// </summary>
		public static List<ArtikelBild> GetSorted(this List<ArtikelBild> bilder, int count)
		{
			return bilder.OrderByDescending(bild => bild.DefaultImage).ThenBy(bild => bild.Sort).Take(count).ToList();
		}

		/// <summary>
		/// The Wawi's images of each linked article, in their order and with their data; empty
		/// when the Wawi could not be read.
		/// </summary>
		public static Option<Dictionary<Artikel, List<ArtikelBild>>> GetPicturesArtikel(this DatabaseConnector wawi, List<Link<Artikel>> links)
		{
			try
			{
				return Option<Dictionary<Artikel, List<ArtikelBild>>>.Create(links.ToDictionary(link => link.Target, link =>
					wawi.Select<TArtikelbildPlattform>().Where(TArtikelbildPlattform.Columns.Artikel, link.Target.WawiId)
						.OrderBy(TArtikelbildPlattform.Columns.Nr).Execute().Select(row =>
						{
							var bild = new ArtikelBild { WawiId = row.Id, ArtikelWawiId = row.Artikel, Sort = row.Nr };
							TArtikelBildContent.LoadImageData(wawi, null, bild, true, false);
							return bild;
						}).ToList()));
			}
			catch (Exception ex)
			{
				Log.Warning(ex);
				return new None<Dictionary<Artikel, List<ArtikelBild>>>();
			}
		}

		/// <summary>
		/// The value of the option; false, with the message in the log, when it is empty.
		/// </summary>
		public static bool TryGetResult<T>(this Option<T> option, string message, out T result)
		{
			result = option.GetOrDefault();
			if (option.IsEmpty)
				Log.Warning(message);
			return !option.IsEmpty;
		}

		public static bool TryGet<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, out TValue value)
		{
			return dictionary.TryGetValue(key, out value);
		}
	}
}
