using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tMerkmal in the old Wawi schema: a feature with its name.
	/// </summary>
	public sealed class TMerkmal : WawiTable
	{
		public enum Columns
		{
			ID,
			Name
		}

		public TMerkmal()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tMerkmal"; } }

		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kMerkmal");
			RegisterColumn((int)Columns.Name, "cName");
		}
	}
}
