using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tHintergrundDienst in the old Wawi schema: whether the Wawi's background service (which fills the shop queue) is on.
	/// </summary>
	public sealed class THintergrundDienst : WawiTable
	{
		public enum Columns
		{
			Aktiv
		}

		public THintergrundDienst()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tHintergrundDienst"; } }

		public bool Aktiv { get { return DecodeIntBool((int)Columns.Aktiv); } set { EncodeIntBool((int)Columns.Aktiv, value); } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Aktiv, "nAktiv");
		}

		public override bool HasId { get { return false; } }

		/// <summary>
		/// True when the first row says the service is on; no row means it is off.
		/// </summary>
		public static bool IsEnabled(DatabaseConnector wawi)
		{
			var result = wawi.Select<THintergrundDienst>().ExecuteFirst();
			return result != null && result.Aktiv;
		}
	}
}
