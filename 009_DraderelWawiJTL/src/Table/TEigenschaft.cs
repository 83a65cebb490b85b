using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of teigenschaft in the old Wawi schema: a variation property of an item, with its name.
	/// </summary>
	public sealed class TEigenschaft : WawiTable
	{
		public enum Columns
		{
			ID,
			Artikel,
			Name
		}

		public TEigenschaft()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "teigenschaft"; } }

		public long Artikel { get { return GetInt64((int)Columns.Artikel); } set { this[(int)Columns.Artikel] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kEigenschaft");
			RegisterColumn((int)Columns.Artikel, "kArtikel");
			RegisterColumn((int)Columns.Name, "cName");
		}
	}
}
