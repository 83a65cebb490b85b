using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Draderel.Common.Database;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tExportVorlage: a template by which the Wawi exports shipping data for a carrier
	/// (tlogistik.kExportVorlage); the program's own is named "unicorn 2" and writes to WmsExportPfad.
	/// </summary>
	public sealed class TExportVorlage : WawiTable
	{
		public enum Columns
		{
			ID,
			Name,
			PathTemplate,
			FilenameTemplate
		}

		public TExportVorlage()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tExportVorlage"; } }

		public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
		public string PathTemplate { get { return (string)this[(int)Columns.PathTemplate]; } set { this[(int)Columns.PathTemplate] = value; } }
		public string FilenameTemplate { get { return (string)this[(int)Columns.FilenameTemplate]; } set { this[(int)Columns.FilenameTemplate] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.ID, "kExportVorlage");
			RegisterColumn((int)Columns.Name, "cName");
			RegisterColumn((int)Columns.PathTemplate, "cPathTemplate");
			RegisterColumn((int)Columns.FilenameTemplate, "cFilenameTemplate");
		}

		/// <summary>
		/// The folder the Wawi's WMS writes the program's shipping-data export to, below the installation.
		/// </summary>
		private static string WmsExportDirectory { get { return Path.Combine(UnicornEnvironment.EnvironmentPath, "Export", "Wms"); } }

		public static string WmsExportPfad { get { return Path.Combine(WmsExportDirectory, "versanddaten.csv"); } }

		/// <summary>
		/// Saves the program's template and returns its key.
		/// </summary>
		public static long AddVorlage(DatabaseConnector wawi)
		{
			var vorlage = new TExportVorlage { Name = TAdressExportVorlage.VorlageName, PathTemplate = WmsExportDirectory, FilenameTemplate = Path.GetFileName(WmsExportPfad) };
			wawi.Insert(vorlage);
			return vorlage.Id;
		}

		/// <summary>
		/// Records in this workplace's WMS export settings (WmsExport.xml beside the export) that
		/// the carrier's shipping data are exported to WmsExportPfad; an earlier entry of the carrier
		/// is replaced.
		/// </summary>
		public static void SetWmsExportXmlSetting(long logistik)
		{
			var file = Path.Combine(WmsExportDirectory, "WmsExport.xml");
			var settings = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("WmsExport"));
			settings.Root.Elements("Logistik").Where(e => (long)e.Attribute("kLogistik") == logistik).Remove();
			settings.Root.Add(new XElement("Logistik", new XAttribute("kLogistik", logistik), new XAttribute("cPfad", WmsExportPfad)));
			settings.Save(file);
		}
	}
}
