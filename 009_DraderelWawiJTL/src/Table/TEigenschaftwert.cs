using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of teigenschaftwert in the old Wawi schema: a value of a variation property, with its name.
	/// </summary>
	public sealed class TEigenschaftwert : WawiTable
	{
		public enum Columns
		{
			ID,
			Eigenschaft,
			Name
		}

		public TEigenschaftwert()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "teigenschaftwert"; } }

		public long Eigenschaft { get { return GetInt64((int)Columns.Eigenschaft); } set { this[(int)Columns.Eigenschaft] = value; } }
		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kEigenschaftWert");
			RegisterColumn((int)Columns.Eigenschaft, "kEigenschaft");
			RegisterColumn((int)Columns.Name, "cName");
		}
	}
}
