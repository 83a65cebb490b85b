using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of the old Wawi's tfirma: the company, with its country as a name only.
	/// </summary>
	public sealed class TFirma : WawiTable
	{
		public enum Columns
		{
			ID,
			PLZ,
			Land
		}

		public TFirma()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tfirma"; } }

		public string PLZ { get { return (string)this[(int)Columns.PLZ]; } set { this[(int)Columns.PLZ] = value; } }
		public string Land { get { return (string)this[(int)Columns.Land]; } set { this[(int)Columns.Land] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kFirma");
			RegisterColumn((int)Columns.PLZ, "cPLZ");
			RegisterColumn((int)Columns.Land, "cLand");
		}
	}
}
