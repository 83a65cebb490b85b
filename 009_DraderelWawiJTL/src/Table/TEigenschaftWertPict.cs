using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of teigenschaftwertpict in the old Wawi schema: an image of a variation value.
	/// </summary>
	public sealed class TEigenschaftWertPict : WawiTable
	{
		public enum Columns
		{
			ID,
			EigenschaftWert
		}

		public TEigenschaftWertPict()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "teigenschaftwertpict"; } }

		public long EigenschaftWert { get { return GetInt64((int)Columns.EigenschaftWert); } set { this[(int)Columns.EigenschaftWert] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kEigenschaftWertPict");
			RegisterColumn((int)Columns.EigenschaftWert, "kEigenschaftWert");
		}
	}
}
