/*
 * Links Wawi shops to the customer groups they sell to: SetGroupsToShop adds a row for each group
 * a shop lacks, and DeleteAllKundengruppen removes all of a shop's rows.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tShopKundenGruppe: a customer group a shop sells to.
	/// </summary>
	public sealed class TShopKundenGruppe : WawiTable
	{
		/// <summary>
		/// The enum values are the column indices that the properties and RegisterColumns share.
		/// </summary>
		public enum Columns
		{
			Shop,
			KundenGruppe
		}

		public TShopKundenGruppe()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tShopKundenGruppe"; } }

		public long Shop { get { return GetInt64((int)Columns.Shop); } set { this[(int)Columns.Shop] = value; } }
		public long KundenGruppe { get { return GetInt64((int)Columns.KundenGruppe); } set { this[(int)Columns.KundenGruppe] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Shop, "kShop");
			RegisterColumn((int)Columns.KundenGruppe, "kKundenGruppe");
		}

		/// <summary>
		/// No id column is registered, so a row is told apart only by its shop and group together.
		/// </summary>
		public override bool HasId { get { return false; } }

		/// <summary>
		/// Gives the shop every customer group of the Wawi it does not have yet.
		/// </summary>
		public static void SetGroupsToShop(DatabaseConnector wawi, TShop tShop)
		{
			foreach (var gruppe in wawi.Select<TKundenGruppe>().Execute())
			{
				// Checking each group before inserting makes repeated calls add no duplicates;
				// with three groups where the shop has one, two rows are inserted.
				if (!wawi.ExistsFunction<TShopKundenGruppe>().Where(Columns.Shop, tShop.Id).Where(Columns.KundenGruppe, gruppe.Id).Execute())
				{
					wawi.Insert(new TShopKundenGruppe { Shop = tShop.Id, KundenGruppe = gruppe.Id });
				}
			}
		}

		public static void DeleteAllKundengruppen(DatabaseConnector wawi, TShop tShop)
		{
			wawi.Delete<TShopKundenGruppe>().Where(Columns.Shop, tShop.Id).Execute();
		}
	}
}
