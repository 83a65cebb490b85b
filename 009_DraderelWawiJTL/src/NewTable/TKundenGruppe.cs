using System;
using Draderel.Common.Database;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tKundenGruppe: a customer group with its discount; one is the standard group.
	/// </summary>
	public sealed class TKundenGruppe : WawiTable
	{
		public enum Columns
		{
			ID,
			Name,
			Rabatt,
			Standard
		}

		public TKundenGruppe()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tKundenGruppe"; } }

		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public decimal Rabatt { get { return GetDecimal((int)Columns.Rabatt); } set { this[(int)Columns.Rabatt] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kKundenGruppe");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.Rabatt, "fRabatt");
			RegisterColumn((int)Columns.Standard, "nStandard");
		}

		public byte Standard { get { return GetByte((int)Columns.Standard); } set { this[(int)Columns.Standard] = value; } }

		/// <summary>
		/// The group whose prices the shop sells at: the one its settings name (PreisAusKundengruppe)
		/// when it exists, else the standard group; null when there is neither.
		/// </summary>
		public static TKundenGruppe Get(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, Artikel artikel)
		{
			var gruppe = unicorn.LoadSettings(shop, false).PreisAusKundengruppe;
			TKundenGruppe result = null;
			if (gruppe > 0)
			{
				result = wawi.Select<TKundenGruppe>().Where(Columns.ID, gruppe).ExecuteFirst();
			}
			return result ?? wawi.Select<TKundenGruppe>().Where(Columns.Standard, 1).ExecuteFirst();
		}

		/// <summary>
		/// Sets the item's customer groups: every group the item is not hidden from in any shop
		/// (tArtikelSichtbarkeit).
		/// </summary>
		public static void AddKundenGruppen(DatabaseConnector wawi, Artikel artikel)
		{
			var hidden = new HashSet<long>(wawi.Select<Table.TArtikelSichtbarkeit>().Where(Table.TArtikelSichtbarkeit.Columns.Artikel, artikel.WawiId).Execute().Select(s => (long)s.KundenGruppe));
			artikel.KundenGruppen = wawi.Select<TKundenGruppe>().Execute().Where(g => !hidden.Contains(g.Id)).Select(g => new Kundengruppe { WawiId = g.Id }).ToList();
		}
	}
}
