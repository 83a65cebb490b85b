/*
 * Maps a tlogistik row onto properties indexed by the Columns enum: a carrier with its name, URL
 * and export template key. RegisterColumns pairs every index with its database column, so a new
 * column needs both a new enum member and a matching registration.
 */
using System;
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tlogistik: a carrier with its tracking URL template.
	/// </summary>
	public sealed class TLogistik : WawiTable
	{
		public enum Columns
		{
			ID,
			Name,
			URL,
			ExportVorlage
		}

		public TLogistik()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tlogistik"; } }

		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public string URL { get { return (string)this[(int)Columns.URL]; } set { this[(int)Columns.URL] = value; } }
		public int ExportVorlage { get { return GetInt32((int)Columns.ExportVorlage); } set { this[(int)Columns.ExportVorlage] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kLogistik");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.URL, "cURL");
			RegisterColumn((int)Columns.ExportVorlage, "kExportVorlage");
		}
	}
}
