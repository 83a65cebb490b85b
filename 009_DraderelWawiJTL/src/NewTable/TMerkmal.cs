using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tMerkmal: a feature items can have values of.
	/// </summary>
	public sealed class TMerkmal : WawiTable
	{
		public enum Columns
		{
			ID,
			Sort
		}

		public TMerkmal()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tMerkmal"; } }

		public int Sort { get { return GetInt32((int)Columns.Sort); } set { this[(int)Columns.Sort] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kMerkmal");
			RegisterColumn((int)Columns.Sort, "nSort");
		}
	}
}
