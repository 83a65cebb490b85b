using System;
using Draderel.Common.Database;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// The tax zones of countries in the old Wawi schema (one row per country, by its ISO code), for Wawi versions below JtlConnector.MinVersion.
	/// </summary>
	public sealed class TSteuerzoneLand2 : WawiTable
	{
		public enum Columns
		{
			Steuerzone,
			Iso
		}

		public TSteuerzoneLand2()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tSteuerzoneLand"; } }

		public long Steuerzone { get { return GetInt64((int)Columns.Steuerzone); } set { this[(int)Columns.Steuerzone] = value; } }
		public string Iso { get { return (string)this[(int)Columns.Iso]; } set { this[(int)Columns.Iso] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Steuerzone, "kSteuerzone");
			RegisterColumn((int)Columns.Iso, "cISO");
		}

		public override bool HasId { get { return false; } }

		/// <summary>
		/// The tax zone of the country, -1 when none is mapped.
		/// </summary>
		public static long GetSteuerzone(DatabaseConnector wawi, Land land)
		{
			var row = wawi.Select<TSteuerzoneLand2>().Where(Columns.Iso, land.Iso2).ExecuteFirst();
			return row == null ? -1 : row.Steuerzone;
		}
	}
}
