// STAND-IN for the updateSystem.NET client library (not served): only the members that
// 005_DraderelUpdater/src/Program.cs uses, doing a real check, download and apply against an
// update feed on this machine.
//
// Feed: "feed.xml" below the feed location. The location is updateUrl, or the appSettings value
// of the key "updateSystem:" + updateUrl when the program's .config names one (so the update
// servers' addresses in Program.cs reach a folder, file:// or http://127.0.0.1 feed here).
// feed.xml:
//   <feed projectId="...">
//     <package version="2.1.0.32" type="Final|Beta|Alpha" step="0" date="2026-12-01 10:00:00"
//              file="x.zip" size="123" sha256="..." servicePack="false">
//       <description>...</description>
//       <custom name="MinWawiVersion">1.0</custom> ...
//       <changelog>...</changelog>
//     </package>
//   </feed>
// Signature: the publicKey Program.cs gives is a placeholder, so no RSA signature can be checked.
// The check used instead: the SHA-256 of each downloaded package file must equal the feed's
// sha256 attribute; applyUpdate throws invalidSignatureException when it does not.
// Apply: the package zips are unpacked, oldest first, into applicationLocation (in-process; the
// real library starts a separate updateInstaller process).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using updateSystemDotNet.appEventArgs;
using updateSystemDotNet.appExceptions;
using updateSystemDotNet.Core.Types;

namespace updateSystemDotNet
{
	public class updateController
	{
		public string updateUrl { get; set; }
		public string projectId { get; set; }
		public string publicKey { get; set; }
		public releaseFilter releaseFilter { get; } = new releaseFilter();
		public releaseInfo releaseInfo { get; } = new releaseInfo();
		public bool autoCloseHostApplication { get; set; }
		public bool autoCloseUpdateInstaller { get; set; }
		public bool showDialogsInTaskbar { get; set; }
		public bool enableLogging { get; set; }
		public bool disableCancel { get; set; }
		public string applicationLocation { get; set; }

		public updateResult currentUpdateResult { get; private set; }

		public event EventHandler<ProgressChangedEventArgs> downloadUpdatesProgressChanged;
		public event EventHandler<AsyncCompletedEventArgs> downloadUpdatesCompleted;
		public event EventHandler<checkForUpdatesCompletedEventArgs> checkForUpdatesCompleted;
		public event EventHandler<updateFoundEventArgs> updateFound;

		private readonly Dictionary<updatePackage, string> downloaded = new Dictionary<updatePackage, string>();

		/// <summary>
		/// Reads the feed on a background thread, keeps the packages newer than releaseInfo.Version
		/// that the releaseFilter lets through (oldest first), then raises checkForUpdatesCompleted
		/// and, when there are any, updateFound.
		/// </summary>
		public void checkForUpdatesAsync()
		{
			new Thread(() =>
			{
				Exception error = null;
				try
				{
					currentUpdateResult = checkForUpdates();
				}
				catch (Exception ex)
				{
					error = ex;
					currentUpdateResult = new updateResult();
					log("Check failed: " + ex.Message);
				}
				bool found = currentUpdateResult.newUpdatePackages.Count > 0;
				checkForUpdatesCompleted?.Invoke(this, new checkForUpdatesCompletedEventArgs(found, error));
				if (found)
					updateFound?.Invoke(this, new updateFoundEventArgs(currentUpdateResult));
			}) { IsBackground = true, Name = "updateController.check" }.Start();
		}

		/// <summary>
		/// Fetches the files of the found packages, raising downloadUpdatesProgressChanged by bytes
		/// and downloadUpdatesCompleted at the end (with the error, if any).
		/// </summary>
		public void downloadUpdates()
		{
			Exception error = null;
			try
			{
				if (currentUpdateResult == null || currentUpdateResult.newUpdatePackages.Count == 0)
					throw new InvalidOperationException("No update packages to download");
				string folder = Path.Combine(Path.GetTempPath(), "updateSystem.Net", projectId ?? "project");
				Directory.CreateDirectory(folder);
				long total = Math.Max(1, currentUpdateResult.newUpdatePackages.Sum(p => p.packageSize));
				long done = 0;
				foreach (updatePackage package in currentUpdateResult.newUpdatePackages)
				{
					string target = Path.Combine(folder, package.fileName);
					using (var client = new WebClient())
					using (Stream input = client.OpenRead(new Uri(feedBase(), package.fileName)))
					using (Stream output = File.Create(target))
					{
						var buffer = new byte[81920];
						int read;
						while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
						{
							output.Write(buffer, 0, read);
							done += read;
							downloadUpdatesProgressChanged?.Invoke(this,
								new ProgressChangedEventArgs((int)Math.Min(100, done * 100 / total), null));
						}
					}
					downloaded[package] = target;
					log("Downloaded " + package.releaseInfo.Version + " to " + target);
				}
				downloadUpdatesProgressChanged?.Invoke(this, new ProgressChangedEventArgs(100, null));
			}
			catch (Exception ex)
			{
				error = ex;
				log("Download failed: " + ex.Message);
			}
			downloadUpdatesCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, false, null));
		}

		/// <summary>
		/// Checks every downloaded package against the feed's hash, then unpacks them oldest first
		/// into applicationLocation.
		/// </summary>
		public void applyUpdate()
		{
			if (currentUpdateResult == null || currentUpdateResult.newUpdatePackages.Count == 0)
				throw new InvalidOperationException("No update found to apply");
			if (!Directory.Exists(applicationLocation))
				throw new DirectoryNotFoundException(applicationLocation);
			foreach (updatePackage package in currentUpdateResult.newUpdatePackages)
			{
				string file;
				if (!downloaded.TryGetValue(package, out file) || !File.Exists(file))
					throw new FileNotFoundException("Update package not downloaded", package.fileName);
				string hash;
				using (var sha = SHA256.Create())
				using (Stream stream = File.OpenRead(file))
					hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
				if (!hash.Equals(package.sha256 ?? string.Empty, StringComparison.OrdinalIgnoreCase))
					throw new invalidSignatureException(string.Format("Package {0} does not match its signature", package.releaseInfo.Version));
			}
			foreach (updatePackage package in currentUpdateResult.newUpdatePackages)
			{
				new FastZip().ExtractZip(downloaded[package], applicationLocation, null);
				log("Applied " + package.releaseInfo.Version + " to " + applicationLocation);
			}
		}

		private updateResult checkForUpdates()
		{
			XDocument feed;
			using (var client = new WebClient())
				feed = XDocument.Parse(client.DownloadString(new Uri(feedBase(), "feed.xml")));
			string feedProject = (string)feed.Root.Attribute("projectId");
			if (feedProject != null && projectId != null && feedProject != projectId)
				throw new InvalidOperationException(string.Format("The feed belongs to project {0}", feedProject));

			Version installed = new Version(releaseInfo.Version ?? "0.0.0.0");
			var result = new updateResult();
			foreach (XElement element in feed.Root.Elements("package"))
			{
				var package = new updatePackage
				{
					releaseInfo =
					{
						Version = (string)element.Attribute("version"),
						Type = (releaseTypes)Enum.Parse(typeof(releaseTypes), (string)element.Attribute("type") ?? "Final", true),
						Step = (int?)element.Attribute("step") ?? 0
					},
					ReleaseDate = (string)element.Attribute("date"),
					packageSize = (long?)element.Attribute("size") ?? 0,
					isServicePack = (bool?)element.Attribute("servicePack") ?? false,
					Description = (string)element.Element("description") ?? string.Empty,
					fileName = (string)element.Attribute("file"),
					sha256 = (string)element.Attribute("sha256")
				};
				foreach (XElement custom in element.Elements("custom"))
					package.customFields[(string)custom.Attribute("name")] = custom.Value;

				bool wanted = package.releaseInfo.Type == releaseTypes.Final ? releaseFilter.checkForFinal
					: package.releaseInfo.Type == releaseTypes.Beta ? releaseFilter.checkForBeta
					: releaseFilter.checkForAlpha;
				if (wanted && new Version(package.releaseInfo.Version) > installed)
				{
					result.newUpdatePackages.Add(package);
					result.Changelogs[package] = new changelogItem { germanChanges = (string)element.Element("changelog") ?? string.Empty };
				}
			}
			result.newUpdatePackages.Sort((a, b) => new Version(a.releaseInfo.Version).CompareTo(new Version(b.releaseInfo.Version)));
			log(string.Format("Checked {0}: {1} new package(s)", updateUrl, result.newUpdatePackages.Count));
			return result;
		}

		private Uri feedBase()
		{
			string location = ConfigurationManager.AppSettings["updateSystem:" + updateUrl];
			if (string.IsNullOrEmpty(location))
				location = updateUrl;
			if (Directory.Exists(location))
				location = Path.GetFullPath(location) + Path.DirectorySeparatorChar;
			else if (!location.EndsWith("/"))
				location += "/";
			return new Uri(location);
		}

		private void log(string message)
		{
			if (!enableLogging)
				return;
			try
			{
				string folder = Path.Combine(Environment.GetEnvironmentVariable("TEMP") ?? Path.GetTempPath(), "updateSystem.Net.Logs");
				Directory.CreateDirectory(folder);
				File.AppendAllText(Path.Combine(folder, "updateController.log"),
					DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
			}
			catch
			{
			}
		}
	}

	public class releaseFilter
	{
		public bool checkForFinal { get; set; } = true;
		public bool checkForBeta { get; set; }
		public bool checkForAlpha { get; set; }
	}
}

namespace updateSystemDotNet.Core.Types
{
	public enum releaseTypes
	{
		Final,
		Beta,
		Alpha
	}

	public class releaseInfo
	{
		public string Version { get; set; }
		public releaseTypes Type { get; set; }
		public int Step { get; set; }
	}

	public class updatePackage
	{
		public releaseInfo releaseInfo { get; } = new releaseInfo();
		public Dictionary<string, string> customFields { get; } = new Dictionary<string, string>();
		public string ReleaseDate { get; set; }
		public long packageSize { get; set; }
		public bool isServicePack { get; set; }
		public string Description { get; set; }
		internal string fileName { get; set; }
		internal string sha256 { get; set; }
	}

	public class changelogItem
	{
		public string germanChanges { get; set; }
	}

	public class updateResult
	{
		public List<updatePackage> newUpdatePackages { get; } = new List<updatePackage>();
		public Dictionary<updatePackage, changelogItem> Changelogs { get; } = new Dictionary<updatePackage, changelogItem>();
	}
}

namespace updateSystemDotNet.appEventArgs
{
	public class checkForUpdatesCompletedEventArgs : EventArgs
	{
		public checkForUpdatesCompletedEventArgs(bool result, Exception error)
		{
			Result = result;
			Error = error;
		}

		public bool Result { get; }
		public Exception Error { get; }
	}

	public class updateFoundEventArgs : EventArgs
	{
		public updateFoundEventArgs(updateSystemDotNet.Core.Types.updateResult result)
		{
			Result = result;
		}

		public updateSystemDotNet.Core.Types.updateResult Result { get; }
	}
}

namespace updateSystemDotNet.appExceptions
{
	public class invalidSignatureException : Exception
	{
		public invalidSignatureException(string message) : base(message)
		{
		}
	}
}
