using System;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;

namespace Draderel.Wawi.JTL.Table
{
	/// <summary>
	/// Row of tversion, the version of the Wawi database.
	/// </summary>
	public sealed class TVersion : WawiTable
	{
		public enum Columns
		{
			Version
		}

		public TVersion()
			: base(typeof(Columns))
		{
		}

		public override string TableName { get { return "tversion"; } }

		public override bool HasId { get { return false; } }

		public string Version { get { return (string)this[(int)Columns.Version]; } set { this[(int)Columns.Version] = value; } }

		protected override void RegisterColumns()
		{
			RegisterColumn((int)Columns.Version, "cVersion");
		}

		/// <summary>
		/// The version of the Wawi behind the shop's connection; throws when tversion holds none
		/// that parses.
		/// </summary>
		public static Version GetVersion(DatabaseConnector wawi, UShop shop)
		{
			var tVersion = wawi.Select<TVersion>().ExecuteFirst();
			return new Version(tVersion.Version.Trim());
		}

		/// <summary>
		/// True when the Wawi tells a version this program can work with (at least the oldest
		/// the old connector knows); a missing or unreadable version is logged and gives false.
		/// </summary>
		public static bool CheckWawiVersion(DatabaseConnector unicorn, DatabaseConnector wawi)
		{
			try
			{
				return GetVersion(wawi, null) >= OldestVersion;
			}
			catch (Exception ex)
			{
				Common.Logging.Log.Warning(ex);
				return false;
			}
		}

		/// <summary>
		/// The oldest Wawi version the old connector (JtlConnector2) maps.
		/// </summary>
		public static readonly Version OldestVersion = new Version("0.9.9");
	}
}
