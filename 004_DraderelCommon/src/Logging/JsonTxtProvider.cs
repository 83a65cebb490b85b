/*
 * Appends log messages, one JSON line each, to text files below the common application data
 * folder. The message's time stamp picks the month folder and the day file. The live flag, or else
 * the kind of the running process, picks the file suffix. All writes in the process go through one
 * static lock.
 */
using System;
using System.IO;
using System.Reflection;
using Draderel.Utils;
using Newtonsoft.Json;

namespace Draderel.Common.Logging
{
	/// <summary>
	/// Writes each message as a JSON line into one file a day and kind of process
	/// (FileNameBase/yyyy-MM/yyyy-MM-dd-Core.log); live messages go to the day's Live file.
	/// </summary>
	public class JsonTxtProvider : LogProvider
	{
		/// <summary>
		/// Shared by every instance, so lines written from parallel threads are not interleaved
		/// within one file. It does not cover other processes writing to the same file.
		/// </summary>
		private static readonly object locker = new object();

		/// <summary>
		/// Computed on every access, so the instance name is looked up again for each message.
		/// </summary>
		public static string InstanceBase => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
			"telmevik software", "unicorn 2", UnicornInstance.GetInstanceNameOrElse(UnicornEnvironment.LocalFolder));

		public static string FileNameBase => Path.Combine(InstanceBase, "Logs");

		public static string GetMonthPath(DateTime date)
		{
			return date.ToString("yyyy-MM");
		}

		public static string GetDatePath(DateTime date)
		{
			return Path.Combine(GetMonthPath(date), date.ToString("yyyy-MM-dd"));
		}

		/// <summary>
		/// Read again on every call from the entry assembly's name, and the first match wins: a
		/// name containing both Core and Updater gives Core. If there is no entry assembly, the
		/// name is empty and the result is Unknown.
		/// </summary>
		private static string Kind
		{
			get
			{
				var name = Assembly.GetEntryAssembly()?.GetName().Name ?? string.Empty;
				if (name.Contains("Core")) return "Core";
				if (name.Contains("Updater")) return "Updater";
				if (name.Contains("UserInterface")) return "UserInterface";
				return "Unknown";
			}
		}

		public JsonTxtProvider() : base() { }

		protected override LogMessage OnHandle(LogMessage message, bool writeLive = false)
		{
			// The message's own time stamp chooses the day, not the current clock. A message
			// created just before midnight and handled after it still goes into the earlier day's
			// file.
			var file = Path.Combine(FileNameBase, $"{GetDatePath(message.TimeStamp)}-{(writeLive ? "Live" : Kind)}.log");
			lock (locker)
			{
				// Runs before every append, so the first message of a new month creates its
				// folder. It has no effect when the folder already exists.
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.AppendAllText(file, JsonConvert.SerializeObject(message) + Environment.NewLine);
			}
			return message;
		}
	}
}
