/*
 * Static entry point for logging. The static constructor builds one LoggerGroup and publishes it
 * as Provider. It then reads the live-logging flag and log folder from the database settings.
 * After that it registers console, file, JsonTxtProvider and Raygun providers, plus a database
 * provider outside installers, each in its own try so one failure doesn't stop the rest. The
 * static level methods forward to a single Logger bound to that group, which fans each message out
 * to the providers. The constructor also hooks AppDomain unhandled exceptions and treats socket
 * failures as connectivity warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Utils;

namespace Draderel.Common.Logging
{
	public static class Log
	{
		/// <summary>
		/// Levels rise in severity from Transaction (0) to Wtf (7), and providers filter with
		/// &gt;=, so the order matters. The aliases map onto Verbose or Transaction; Nothing and
		/// Silent are -1, below every real level.
		/// </summary>
		public enum LogLevel
		{
			Transaction,
			Verbose,
			Update,
			Info,
			Warning,
			Error,
			Exception,
			Wtf,
			VERBOSE = Verbose, TRACE = Verbose, DEBUG = Verbose, Debug = Verbose, Release = Verbose, BASE = Verbose, TRANSACTION = Transaction, Nothing = -1, Silent = -1
		}
		
		/// <summary>
		/// Composite provider that forwards each message to its registered providers in
		/// registration order.
		/// </summary>
		private class LoggerGroup : LogProvider
		{
			public LoggerGroup() : base() { }

			private readonly List<LogProvider> providerList = new List<LogProvider>();

			public List<LogProvider> Providers
			{
				get
				{
					return providerList;
				}
			}

			/// <summary>
			/// Each provider receives the original message, not the previous provider's result. A
			/// null return stops the loop, and the last result is returned. Exceptions from a
			/// provider are swallowed, so one failing provider doesn't block the others.
			/// </summary>
			protected override LogMessage OnHandle(LogMessage message, bool writeLive = false)
			{
				//Loghandler running:
				LogMessage handledMessage = message;
				foreach (LogProvider provider in providerList)
				{
					if (handledMessage == null)
						break;

					try
					{
						handledMessage = provider.Handle(message, writeLive);
					}catch(Exception){}
				}
				return handledMessage;
			}
		}
		
		public static LogProvider Provider
		{
			get;
			private set;
		}

		/// <summary>
		/// Single Logger with no source, so every provider in the group handles its messages.
		/// </summary>
		private static readonly Logger log;
		private static readonly bool writeLiveChecked;
		/// <summary>
		/// Taken from the settings' LiveLogging. It stays false if the settings can't be loaded,
		/// and it is fixed into log when log is constructed.
		/// </summary>
		private static bool writeLive;

		static Log()
		{
			var installer = false;
			try
			{
				// The entry assembly can be null, for example when the code is hosted from
				// unmanaged code. The empty catch absorbs that, and installer stays false.
				installer = Assembly.GetEntryAssembly().FullName.Contains("Installer");
			}
			catch
			{

			}
			var groupLogger = new LoggerGroup();
			// This must come before any provider is constructed. LogProvider's constructor reads
			// Log.Provider to create its own Logger, and that is how providers' own messages reach
			// this group.
			Provider = groupLogger;
			
			if (!writeLiveChecked)
			{
				try
				{
					DatabaseConnector.DoWith(unicorn =>
						{
							var settings = SettingsConnector.LoadSettings(unicorn);
							if (settings != null)
							{
								writeLive = settings.LiveLogging;
							}
						}, new UnicornLogin());
					writeLiveChecked = true;
				}
				catch(Exception e)
				{
					writeLiveChecked = true;
					Warning(e);
				}
			}
			// Created before any provider is added, so each Error call below reaches only
			// providers already registered. For example, a FileProvider failure is reported on the
			// console alone.
			log = new Logger(groupLogger, null, writeLive);
			
			try
			{
				groupLogger.Providers.Add(new ConsoleProvider());
			}
			catch (Exception e)
			{
				log.Error("Could not add ConsoleProvider: {0}", e);
			}

			try
			{
				// Defaults to the common application data folder. A loaded settings object
				// replaces it with its LogPath, and a database failure keeps the default.
				var logPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				try
				{
					DatabaseConnector.DoWith(unicorn =>
					{
						var settings = SettingsConnector.LoadSettings(unicorn);
						if (settings != null)
							logPath = settings.LogPath;
					}, new UnicornLogin());
				}
				catch
				{

				}
				// The file name embeds the entry executable's name and the start time down to
				// ten-thousandths of a second, so every process start writes a new file under the
				// instance folder.
				var filepath = Path.Combine(logPath, "telmevik software", "unicorn 2", UnicornInstance.GetInstanceNameOrElse(Draderel.Utils.UnicornEnvironment.LocalFolder), $"Filelog-{Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)}-{DateTime.Now:yyyy.MM.dd-HH.mm.ss.ffff}.log");
				groupLogger.Providers.Add(new FileProvider(filepath));
			}
			catch (Exception e)
			{
				log.Error("Could not add FileProvider: {0}", e);
			}
			try
			{
				groupLogger.Providers.Add(new JsonTxtProvider());
			}
			catch (Exception e)
			{
				log.Error("Could not add SqLiteProvider: {0}", e);
			}

			try
			{
				groupLogger.Providers.Add(new RaygunProvider());
			}
			catch (Exception e)
			{
				log.Error("Could not add RaygunProvider: {0}", e);
			}
			if (!installer)
			{
				try
				{
					groupLogger.Providers.Add(new DatabaseProvider());
				}
				catch (Exception e)
				{
					log.Error("Could not add DatabaseProvider: {0}", e);
				}
			}

			// Only exceptions whose exact type is SocketException take this branch; subclasses
			// don't match. These are logged only as warnings and never reach Raygun or the error
			// log.
			AppDomain.CurrentDomain.UnhandledException += (sender, eo) =>
			{
				if (eo.ExceptionObject.GetType() == typeof(SocketException))
				{
					// Up to four 500 ms pings to a public host decide the message. A success on
					// the first, second or third try logs the server as unreachable. Four failures
					// log that there is no internet connection. A success only on the fourth logs
					// nothing. A ping that throws leaves res at its last value.
					var res = IPStatus.Unknown;

					try
					{
						var packet = new Ping();
						var result = packet.Send("google.de", 500);
						if (result != null)
							res = result.Status;
					}
					catch
					{
						//ignore
					}

					if (res == IPStatus.Success)
					{
						var ip = "unknown";
						try
						{
							// The pattern removes every character except digits, '.', ':', '-',
							// '+' and '?'. An address with its port survives, along with any other
							// digits in the message.
							var socketException = eo.ExceptionObject as SocketException;
							if (socketException != null)
								ip = System.Text.RegularExpressions.Regex.Replace(socketException.Message, "[^-?\\d+\\.\\:]", "");
						}
						catch
						{
							//ignore
						}
						log.Warning("UserInterface", $"Server was unreachable: {ip}");
						return;
					}

					try
					{
						var packet = new Ping();
						var result = packet.Send("google.de", 500);
						if (result != null)
							res = result.Status;
					}
					catch
					{
						//ignore
					}

					if (res != IPStatus.Success)
					{
						try
						{
							var packet = new Ping();
							var result = packet.Send("google.de", 500);
							if (result != null)
								res = result.Status;
						}
						catch
						{
							//ignore
						}

						if (res != IPStatus.Success)
						{
							try
							{
								var packet = new Ping();
								var result = packet.Send("google.de", 500);
								if (result != null)
									res = result.Status;
							}
							catch
							{
								//ignore
							}
							if (res != IPStatus.Success)
							{
								log.Warning("UserInterface", "No connection to the Internet is currently available.");
								return;
							}
						}
						else
						{
							var ip = "unknown";
							try
							{
								var socketException = eo.ExceptionObject as SocketException;
								if (socketException != null)
									ip = System.Text.RegularExpressions.Regex.Replace(socketException.Message, "[^-?\\d+\\.\\:]", "");
							}
							catch
							{
								//ignore
							}
							log.Warning("UserInterface", $"Server was unreachable: {ip}");
							return;
						}
					}
					else
					{
						var ip = "unknown";
						try
						{
							var socketException = eo.ExceptionObject as SocketException;
							if (socketException != null)
								ip = System.Text.RegularExpressions.Regex.Replace(socketException.Message, "[^-?\\d+\\.\\:]", "");
						}
						catch
						{
							//ignore
						}
						log.Warning("UserInterface", $"Server was unreachable: {ip}");
						return;
					}
					return;
				}

				//default behaviour when no socket exception happens
				Raygun.Send(eo.ExceptionObject as Exception);
				var exception = eo.ExceptionObject as Exception;
				log.Error("Unhandled Exception in AppDomain");
				// ExceptionObject need not be an Exception; in that case the event args' ToString
				// is logged instead.
				if(exception != null)
					log.Error(exception);
				else
					log.Error(eo.ToString());
			};
		}

		/// <summary>
		/// Logs the name and derived build time of each loaded assembly, except those whose name
		/// contains Microsoft, System, mscorlib or vshost. A failure on one assembly is skipped
		/// silently.
		/// </summary>
		public static void LogAssemblies()
		{
			Info("-----Loaded Assemblies-----");
			foreach (var lAssembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				try
				{
					var name = lAssembly.GetName().Name;
					if (name.Contains("Microsoft"))
						continue;
					if (name.Contains("System"))
						continue;
					if (name.Contains("mscorlib"))
						continue;
					if (name.Contains("vshost"))
						continue;
					LogAssembly(lAssembly);
				}
				catch (Exception)
				{
				}
			}
			Info("-----Loaded Assemblies-----");
		}

		public static void LogAssembly(Assembly assembly)
		{
			var v = assembly.GetName().Version;
			// Revision counts two-second steps since midnight. Build 100 with Revision 21600 gives
			// 100 days plus 43200 s, noon of that day. Other version numbering yields a
			// meaningless time.
			var compileTime = (new DateTime(2000, 1, 1)).Add(new TimeSpan(TimeSpan.TicksPerDay * v.Build + // days since 1 January 2000
							TimeSpan.TicksPerSecond * 2 * v.Revision));
			Info("{0} build on {1:yyyy.MM.dd-HH.mm.ss}", assembly.GetName().Name, compileTime);
		}

		/// <summary>
		/// The folder of the instance's log files, or of one service's below it.
		/// </summary>
		public static DirectoryInfo GetDefaultDirectory(string service = null)
		{
			return new DirectoryInfo(service == null ? JsonTxtProvider.InstanceBase : Path.Combine(JsonTxtProvider.InstanceBase, service));
		}

		public static void Identity(string app)
		{
			// The null check matters only for calls made while the static constructor is still
			// running, before log is assigned.
			log?.Identity(app);
		}

		public static void Method(params object[] args)
		{
		}

		public static void Transaction(string message, params object[] args)
		{
		}

		public static void Verbose(Exception e)
		{
		}

		public static void Verbose(string message, params object[] args)
		{
		}

		/// <summary>
		/// This is the method here that forwards Verbose-level messages to the providers.
		/// </summary>
		public static void ReleaseVerbose(Exception e)
		{
			log?.Verbose(e);
		}

		public static void ReleaseVerbose(string message, params object[] args)
		{
			log?.VerboseArray(message, args);
		}

		public static void Update(string message, params object[] args)
		{
			log?.UpdateArray(message, args);
		}

		public static void Info(string message, params object[] args)
		{
			log?.InfoArray(message, args);
		}

		/// <summary>
		/// ThreadInterruptedException is dropped here and in Error, since it is the normal result
		/// of interrupting a waiting thread. Exception and Wtf still log it.
		/// </summary>
		public static void Warning(Exception e)
		{
			if (e is ThreadInterruptedException)
				return;
			log?.Warning(e);
		}

		public static void Warning(string message, params object[] args)
		{
			log?.WarningArray(message, args);
		}

		public static void Error(Exception e)
		{
			if (e is ThreadInterruptedException)
				return;
			log?.Error(e);
		}

		public static void Error(string message, params object[] args)
		{
			log?.ErrorArray(message, args);
		}

		public static void Exception(Exception e)
		{
			log?.Exception(e);
		}

		public static void Exception(string message, params object[] args)
		{
			log?.ExceptionArray(message, args);
		}

		public static void Wtf(Exception e)
		{
			log?.Wtf(e);
		}

		public static void Wtf(string message, params object[] args)
		{
			log?.WtfArray(message, args);
		}
	}
}
