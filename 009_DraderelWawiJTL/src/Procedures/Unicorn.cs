using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Wawi.JTL.Table;

namespace Draderel.Wawi.JTL.Procedures
{
	/// <summary>
	/// The program's own work on the Wawi database: the change cache draderel_tChangeCache that
	/// its triggers fill, and linking all categories and items to a new Wawi shop.
	/// </summary>
	public static class Unicorn
	{
		/// <summary>
		/// Deletes the cache entries of the Wawi objects with the ids given as "1, 2, 3".
		/// </summary>
		public static void Delete(DatabaseConnector wawi, string ids)
		{
			if (ParseIds(ids).Length == 0)
			{
				return;
			}
			wawi.Delete<TChangeCache>().WhereOr(TChangeCache.Columns.WawiId, ParseIds(ids)).Execute();
		}

		/// <summary>
		/// Deletes every cache entry of the Wawi object.
		/// </summary>
		public static void Delete(DatabaseConnector wawi, long? wawiId)
		{
			wawi.Delete<TChangeCache>().Where(TChangeCache.Columns.WawiId, wawiId).Execute();
		}

		/// <summary>
		/// Deletes the cache entries with the ids given as "1, 2, 3" that name no Wawi object.
		/// </summary>
		public static void DeleteNonValid(DatabaseConnector wawi, string ids)
		{
			if (ParseIds(ids).Length == 0)
			{
				return;
			}
			wawi.Delete<TChangeCache>().WhereOr(TChangeCache.Columns.Id, ParseIds(ids))
				.Where("AND (", TChangeCache.Columns.WawiId, "IS NULL", null, "")
				.Where("OR", TChangeCache.Columns.WawiId, "<=", 0, ")").Execute();
		}

		/// <summary>
		/// Links every category not yet in the shop to it.
		/// </summary>
		public static void AddKategorieShop(DatabaseConnector wawi, long kShop)
		{
			wawi.NonQuery("INSERT INTO \"tKategorieShop\" (\"kKategorie\", \"kShop\", \"cInet\", \"nAktion\") SELECT \"kKategorie\", @p0, 'Y', 1 FROM \"tKategorie\" "
				+ "WHERE \"kKategorie\" NOT IN (SELECT \"kKategorie\" FROM \"tKategorieShop\" WHERE \"kShop\" = @p0)", new List<object> { kShop });
		}

		/// <summary>
		/// Links every item not yet in the shop to it, marked to be sent.
		/// </summary>
		public static void AddArtikelShop(DatabaseConnector wawi, long kShop)
		{
			wawi.NonQuery("INSERT INTO \"tArtikelShop\" (\"kArtikel\", \"kShop\", \"cInet\", \"nAktion\", \"nInBearbeitung\") SELECT \"kArtikel\", @p0, 'Y', 1, 0 FROM \"tArtikel\" "
				+ "WHERE \"kArtikel\" NOT IN (SELECT \"kArtikel\" FROM \"tArtikelShop\" WHERE \"kShop\" = @p0)", new List<object> { kShop });
		}

		private static long[] ParseIds(string ids)
		{
			return (ids ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => Convert.ToInt64(id.Trim())).ToArray();
		}
	}
}
