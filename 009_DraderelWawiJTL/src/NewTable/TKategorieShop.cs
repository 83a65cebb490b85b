using System;
using Draderel.Common.Database;
using System.Collections.Generic;
using Draderel.Common.Logging;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tKategorieShop: a category given to a shop, with its sync state as in tArtikelShop (cInet 'Y' while a change waits to be sent).
	/// </summary>
	public sealed class TKategorieShop : WawiTable
	{
		public enum Columns
		{
			Kategorie,
			Shop,
			Inet,
			Aktion
		}

		public TKategorieShop()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tKategorieShop"; } }

		public long Kategorie { get { return GetInt64((int)Columns.Kategorie); } set { this[(int)Columns.Kategorie] = value; } }
		public long Shop { get { return GetInt64((int)Columns.Shop); } set { this[(int)Columns.Shop] = value; } }
		public string Inet { get { return (string)this[(int)Columns.Inet]; } set { this[(int)Columns.Inet] = value; } }
		public int Aktion { get { return GetInt32((int)Columns.Aktion); } set { this[(int)Columns.Aktion] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Kategorie, "kKategorie");
			RegisterColumn((int)Columns.Shop, "kShop");
			RegisterColumn((int)Columns.Inet, "cInet");
			RegisterColumn((int)Columns.Aktion, "nAktion");
		}

		public override bool HasId { get { return false; } }

		/// <summary>
		/// The categories of the shop with a change waiting, each to be synced in full.
		/// </summary>
		public static Dictionary<Kategorie, ActionValue> GetFull(DatabaseConnector wawi, WawiShop wawiShop)
		{
			var result = new Dictionary<Kategorie, ActionValue>();
			if (wawiShop.WawiId < 0)
			{
				return result;
			}
			foreach (var row in wawi.Select<TKategorieShop>().Where(Columns.Shop, wawiShop.WawiId).Where(Columns.Inet, "Y").Execute())
			{
				result[new Kategorie { WawiId = row.Kategorie }] = ActionValue.Full;
			}
			return result;
		}

		/// <summary>
		/// Marks the categories of the shop as sent. A null or empty list does nothing.
		/// </summary>
		public static void SetFinish(DatabaseConnector wawi, List<long> idList, WawiShop wawiShop)
		{
			if (idList == null || idList.Count == 0)
			{
				return;
			}
			wawi.Update<TKategorieShop>().Set(Columns.Inet, "N").Set(Columns.Aktion, 0)
				.Where(Columns.Shop, wawiShop.WawiId).WhereOr(Columns.Kategorie, idList.ToArray()).Execute();
		}

		public static void DeleteAllKategorie(DatabaseConnector wawi, TShop tShop)
		{
			wawi.Delete<TKategorieShop>().Where(Columns.Shop, tShop.Id).Execute();
		}
	}
}
