using System;
using System.Globalization;

namespace Draderel.Common.Utils
{
	/// <summary>
	/// Flags the updater and the core service share through the registry of the current instance.
	/// </summary>
	public static class RegistryFlags
	{
		/// <summary>
		/// Set while an update runs. It counts only until UpdateInProgressValid when that is set,
		/// so a flag an aborted update left behind expires.
		/// </summary>
		public static bool UpdateInProgress
		{
			get
			{
				DateTime? valid = UpdateInProgressValid;
				return bool.TrueString.Equals(Read("UpdateInProgress"), StringComparison.OrdinalIgnoreCase)
					&& (!valid.HasValue || valid.Value > DateTime.Now);
			}
			set { Write("UpdateInProgress", value ? bool.TrueString : bool.FalseString); }
		}

		public static DateTime? UpdateInProgressValid
		{
			get
			{
				DateTime valid;
				return DateTime.TryParse(Read("UpdateInProgressValid"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out valid)
					? valid
					: (DateTime?)null;
			}
			set { Write("UpdateInProgressValid", value.HasValue ? value.Value.ToString("o", CultureInfo.InvariantCulture) : string.Empty); }
		}

		/// <summary>
		/// The application token the updater compares with the one in the settings.
		/// </summary>
		public static string Token
		{
			get
			{
				string token = Read("Token");
				return string.IsNullOrEmpty(token) ? null : token;
			}
			set { Write("Token", value); }
		}

		private static string Read(string name)
		{
			return RegistryAccess.Get(UnicornInstance.InstanceName, false)[name];
		}

		private static void Write(string name, string value)
		{
			RegistryAccess.Get(UnicornInstance.InstanceName, true)[name] = value;
		}
	}
}
