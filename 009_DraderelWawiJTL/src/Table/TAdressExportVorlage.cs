using System;
using Draderel.Common.Database;
using System.IO;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tAdressdatenExportVorlage: a template by which the Wawi exports addresses for a carrier; the program's own is named "unicorn 2" and writes to WawiExportPfad.
	/// </summary>
	public sealed class TAdressExportVorlage : WawiTable
	{
		public enum Columns
		{
			ID,
			Name,
			PathTemplate,
			FilenameTemplate,
			ExistingFileAction
		}

		public TAdressExportVorlage()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tAdressdatenExportVorlage"; } }

		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public string PathTemplate { get { return (string)this[(int)Columns.PathTemplate]; } set { this[(int)Columns.PathTemplate] = value; } }
		public string FilenameTemplate { get { return (string)this[(int)Columns.FilenameTemplate]; } set { this[(int)Columns.FilenameTemplate] = value; } }
		public int ExistingFileAction { get { return GetInt32((int)Columns.ExistingFileAction); } set { this[(int)Columns.ExistingFileAction] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kAdressdatenExportVorlage");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.PathTemplate, "cPathTemplate");
			RegisterColumn((int)Columns.FilenameTemplate, "cFilenameTemplate");
			RegisterColumn((int)Columns.ExistingFileAction, "nExistingFileAction");
		}

		/// <summary>
		/// Name of the program's own template.
		/// </summary>
		public const string VorlageName = "unicorn 2";

		/// <summary>
		/// The folder the Wawi writes the program's address export to, below the installation.
		/// </summary>
		public static string WawiExportDirectory { get { return Path.Combine(UnicornEnvironment.EnvironmentPath, "Export", "Wawi"); } }

		public const string WawiExportFilename = "adressen.csv";

		public static string WawiExportPfad { get { return Path.Combine(WawiExportDirectory, WawiExportFilename); } }

		/// <summary>
		/// True when the program's template is missing.
		/// </summary>
		public static bool IsVorlageNeedToAdd(DatabaseConnector wawi)
		{
			return wawi.AggregateFunction<TAdressExportVorlage>().Count(Columns.ID).Where(Columns.Name, VorlageName).ExecuteInt64() == 0;
		}

		/// <summary>
		/// Saves the program's template (an existing export file is replaced) and returns its key.
		/// </summary>
		public static long AddVorlage(DatabaseConnector wawi)
		{
			var vorlage = new TAdressExportVorlage { Name = VorlageName, PathTemplate = WawiExportDirectory, FilenameTemplate = WawiExportFilename, ExistingFileAction = 1 };
			wawi.Insert(vorlage);
			return vorlage.Id;
		}
	}
}
