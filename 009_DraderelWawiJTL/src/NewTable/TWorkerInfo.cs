using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
	/// <summary>
	/// Row of tWorkerInfo, where the Wawi's background worker says how long it is still busy.
	/// </summary>
	public sealed class TWorkerInfo : WawiTable
	{
		public enum Columns
		{
			ID,
			Wartezeit
		}

		public TWorkerInfo()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tWorkerInfo"; } }

		public int Wartezeit { get { return GetInt32((int)Columns.Wartezeit); } set { this[(int)Columns.Wartezeit] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kWorkerInfo");
			RegisterColumn((int)Columns.Wartezeit, "nWartezeit");
		}

		/// <summary>
		/// Seconds the worker asks others to wait, 0 when it tells none.
		/// </summary>
		public static int GetWaitTime(DatabaseConnector wawi)
		{
			var info = wawi.Select<TWorkerInfo>().OrderByDesc(Columns.ID).ExecuteFirst();
			return info == null ? 0 : info.Wartezeit;
		}
	}
}
