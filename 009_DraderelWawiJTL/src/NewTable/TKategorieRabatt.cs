using System;
using Draderel.Common.Database;
using System.Collections.Generic;
using System.Linq;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tKategorieRabatt: the discount a customer group gets on the items of a category.
	/// </summary>
	public sealed class TKategorieRabatt : WawiTable
	{
		public enum Columns
		{
			Kategorie,
			KundenGruppe,
			Rabatt
		}

		public TKategorieRabatt()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tKategorieRabatt"; } }

		public long Kategorie { get { return GetInt64((int)Columns.Kategorie); } set { this[(int)Columns.Kategorie] = value; } }
		public long KundenGruppe { get { return GetInt64((int)Columns.KundenGruppe); } set { this[(int)Columns.KundenGruppe] = value; } }
		public decimal Rabatt { get { return GetDecimal((int)Columns.Rabatt); } set { this[(int)Columns.Rabatt] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Kategorie, "kKategorie");
			RegisterColumn((int)Columns.KundenGruppe, "kKundenGruppe");
			RegisterColumn((int)Columns.Rabatt, "fRabatt");
		}

		public override bool HasId { get { return false; } }

		/// <summary>
		/// The largest discount of the group on any of the categories, 0 when there is none.
		/// </summary>
		public static decimal GetRabatt(DatabaseConnector wawi, List<Kategorie> kategorien, TKundenGruppe kundenGruppe)
		{
			if (kategorien == null || kategorien.Count == 0 || kundenGruppe == null)
			{
				return 0;
			}
			var rabatte = wawi.Select<TKategorieRabatt>().Where(Columns.KundenGruppe, kundenGruppe.Id)
				.WhereOr(Columns.Kategorie, kategorien.Select(k => k.WawiId).ToArray()).Execute();
			return rabatte.Count == 0 ? 0 : rabatte.Max(r => r.Rabatt);
		}
	}
}
