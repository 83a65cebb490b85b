/*
 * Turns an optional CoreParameterFile of nullable overrides into effective settings. Each
 * CoreParameter getter returns the file value when it is set and a built-in default otherwise;
 * intervals are milliseconds made by the Seconds, Minutes, Hours and Days helpers.
 * Article-per-task numbers go through the nested MarketplaceParameter, which applies the same
 * override-or-default rule with defaults fixed when it is built. The constructor builds Global
 * first, then one MarketplaceParameter per marketplace listed in the file, then a Mediamarkt entry
 * if the file had none. Callers read marketplace values through the indexer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Common
{
	public class CoreParameter
	{
		/// <summary>
		/// Holds one file section plus three defaults. The section is never null after
		/// construction, so each getter only chooses between a file value and a default.
		/// </summary>
		public class MarketplaceParameter
		{
			readonly CoreParameterFile.MarketplaceParameterFile file;
			/// <summary>
			/// Constructors that don't assign a default leave it at 0.0. The two- and
			/// three-argument forms, for example, leave defaultQuickPrioArtikelPerTask at 0.
			/// </summary>
			readonly double defaultQuickPrioArtikelPerTask;
			readonly double defaultQuickArtikelPerTask;
			readonly double defaultLazyArtikelPerTask;

			public MarketplaceParameter(CoreParameterFile.MarketplaceParameterFile file)
			{
				// A null section is replaced by an empty one, so every getter falls through to its
				// default.
				this.file = file ?? new CoreParameterFile.MarketplaceParameterFile();
				this.defaultQuickPrioArtikelPerTask = 140;
				this.defaultQuickArtikelPerTask = 80;
				this.defaultLazyArtikelPerTask = 20;
			}


            /// <summary>
            /// No file section is taken, so the getters return exactly these two values, and
            /// QuickPrioArtikelPerTask returns 0.
            /// </summary>
            public MarketplaceParameter(double quickArtikelPerTask, double lazyArtikelPerTask)
            {
                this.file = new CoreParameterFile.MarketplaceParameterFile();
                this.defaultQuickArtikelPerTask = quickArtikelPerTask;
                this.defaultLazyArtikelPerTask = lazyArtikelPerTask;
            }

            /// <summary>
            /// QuickPrioArtikelPerTask has no default here, so the getter returns 0 when the file
            /// leaves that value null.
            /// </summary>
            public MarketplaceParameter(CoreParameterFile.MarketplaceParameterFile file, double quickArtikelPerTask, double lazyArtikelPerTask)
			{
				this.file = file ?? new CoreParameterFile.MarketplaceParameterFile();
				this.defaultQuickArtikelPerTask = quickArtikelPerTask;
				this.defaultLazyArtikelPerTask = lazyArtikelPerTask;
			}

			/// <summary>
			/// CoreParameter uses this form to lay a marketplace section over defaults copied from
			/// another MarketplaceParameter.
			/// </summary>
			public MarketplaceParameter(CoreParameterFile.MarketplaceParameterFile file, double quickArtikelPerTask, double lazyArtikelPerTask, double quickPrioArtikelPerTask)
			{
				this.file = file ?? new CoreParameterFile.MarketplaceParameterFile();
				this.defaultQuickPrioArtikelPerTask = quickPrioArtikelPerTask;
				this.defaultQuickArtikelPerTask = quickArtikelPerTask;
				this.defaultLazyArtikelPerTask = lazyArtikelPerTask;
			}

            /// <summary>
            /// Each getter reads the retained section on every call, so it reflects that object as
            /// it is at that moment.
            /// </summary>
            public double QuickPrioArtikelPerTask { get { return this.file.QuickPrioArtikelPerTask ?? this.defaultQuickPrioArtikelPerTask; } }
			public double QuickArtikelPerTask { get { return this.file.QuickArtikelPerTask ?? this.defaultQuickArtikelPerTask; } }
			public double LazyArtikelPerTask { get { return this.file.LazyArtikelPerTask ?? this.defaultLazyArtikelPerTask; } }
		}


		private readonly CoreParameterFile file;
		/// <summary>
		/// Built from the file's Global section. It supplies the defaults for listed marketplaces
		/// other than Mediamarkt and is the indexer's second argument to Get.
		/// </summary>
		public readonly MarketplaceParameter Global;
		/// <summary>
		/// The constructor fills this with the marketplaces listed in the file, plus Mediamarkt
		/// when the file omits it.
		/// </summary>
		public readonly Dictionary<Marketplaces, MarketplaceParameter> Marketplace = new Dictionary<Marketplaces, MarketplaceParameter>();

		public CoreParameter(CoreParameterFile parameterFile)
		{
			// A null file becomes an empty one, so every getter returns its built-in default.
			this.file = parameterFile ?? new CoreParameterFile();

			this.Global = new MarketplaceParameter(this.file.Global);

			if (this.file.Marketplace != null)
			{
				foreach (var kvp in this.file.Marketplace)
				{
					var marketplace = kvp.Key;
					// The section may be null; the MarketplaceParameter constructor then
					// substitutes an empty one.
					var marketplaceParameter = this.file.Marketplace.Get(marketplace);
					// Marketplaces other than Mediamarkt take Global's effective values as their
					// defaults.
					var defaultParameter = this.Global;

					switch (marketplace)
					{
						case Marketplaces.Mediamarkt:
							{
								// Mediamarkt's defaults are 400/80/600 (quick/lazy/quick-prio),
								// but they are wrapped over the file's Global section, so a Global
								// value overrides them. For example, Global QuickArtikelPerTask =
								// 100 makes Mediamarkt's default 100, not 400.
								defaultParameter = new MarketplaceParameter(this.file.Global, 400, 80, 600);
							}
							break;
					}
					

					// The defaults are read as numbers here, so later edits to the Global section
					// don't reach this entry; only its own section can still change its values.
					this.Marketplace[marketplace] = new MarketplaceParameter(marketplaceParameter, defaultParameter.QuickArtikelPerTask, defaultParameter.LazyArtikelPerTask, defaultParameter.QuickPrioArtikelPerTask);
				}
			}

            // Default MM Parameter
            foreach (Marketplaces marketplace in Enum.GetValues(typeof(Marketplaces)))
            {
                // Only Mediamarkt gets an entry when the file omits it. Other missing marketplaces
                // stay absent and go through the indexer's Get call with Global.
                if (!this.Marketplace.ContainsKey(marketplace))
                {
                    switch (marketplace)
                    {
                        case Marketplaces.Mediamarkt:
                            {
                                // Quick and lazy come from the file's Global section, or 400 and
                                // 80 when that section leaves them null.
                                var defaultParameter = new MarketplaceParameter(this.file.Global, 400, 80);
                                // The two-argument constructor carries no section and no
                                // quick-prio default, so this entry's QuickPrioArtikelPerTask is
                                // 0. The listed-Mediamarkt path above gives 600 instead.
                                this.Marketplace[marketplace] = new MarketplaceParameter(defaultParameter.QuickArtikelPerTask, defaultParameter.LazyArtikelPerTask);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>Default 15s</summary>
        public int QuickPrioIntervall { get { return this.file.QuickPrioIntervall ?? Seconds(15); } }
		/// <summary>
		/// A file value is used as given in milliseconds, with no unit conversion.
		/// </summary>
		public int QuickIntervall { get { return this.file.QuickIntervall ?? Seconds(45); } }
		public int LazyIntervall { get { return this.file.LazyIntervall ?? Seconds(90); } }

		public int BestellungQuickIntervall { get { return this.file.BestellungQuickIntervall ?? Minutes(3); } }
		public int BestellungSlowIntervall { get { return this.file.BestellungSlowIntervall ?? Minutes(5); } }

		public int CheckSettingsIntervall { get { return this.file.CheckSettingsIntervall ?? Minutes(5); } }
		public int DetectUntrackedIntervall { get { return this.file.DetectUntrackedIntervall ?? Minutes(30); } }
		public int DetectDeletionsIntervall { get { return this.file.DetectDeletionsIntervall ?? Seconds(30); } }
		public int DetectCacheIntervall { get { return this.file.DetectCacheIntervall ?? Seconds(30); } }

		public int DetectStatusIntervall { get { return this.file.DetectStatusIntervall ?? Minutes(15); } }
		public int UploadEanIntervall { get { return this.file.UploadEanIntervall ?? Minutes(30); } }

		public int DetectGhostsIntervall { get { return this.file.DetectGhostsIntervall ?? Minutes(30); } }

		public int LizenzIntervall { get { return this.file.LizenzIntervall ?? Minutes(15); } }
		public int BackupIntervall { get { return this.file.BackupIntervall ?? Minutes(30); } }

		public int ResourcesIntervall { get { return this.file.ResourcesIntervall ?? Seconds(05); } }
		public int LogistikerIntervall { get { return this.file.LogistikerIntervall ?? Seconds(01); } }
		public int CollectorIntervall { get { return this.file.CollectorIntervall ?? Minutes(30); } }
		public int SearchNewArtiklesCheckIntervall { get { return this.file.SearchNewArtiklesCheckIntervall ?? Minutes(30); } }

		public int SMSIntervall { get { return this.file.SMSIntervall ?? Minutes(30); } }
		public int EANPortalUploadIntervall { get { return this.file.EANPortalUploadIntervall ?? Minutes(30); } }

		public int ErrorIntervall { get { return this.file.ErrorIntervall ?? Minutes(30); } }

		/// <summary>
		/// Days(1) = 86,400,000 ms.
		/// </summary>
		public int TruncateLogFilesIntervall { get { return this.file.TruncateLogFilesIntervall ?? Days(1); } }

		public int RescheduleOldArtikelIntervall { get { return this.file.RescheduleOldArtikelIntervall ?? Days(1); } }
		public int SendReportIntervall { get { return this.file.SendReportIntervall ?? Hours(6); } }

		public bool Dump { get { return this.file.Dump ?? false; } }
		public bool NoShutdown { get { return this.file.NoShutdown ?? false; } }
		public bool SlaveCore { get { return this.file.SlaveCore ?? false; } }

		/// <summary>
		/// These defaults read the mutable static fields of CoreServiceProxy (initially 6 and 50)
		/// on each call.
		/// </summary>
		public int MinThreadCount { get { return this.file.MinThreadCount ?? CoreServiceProxy.MinThreadCount; } }
		public int MaxThreadCount { get { return this.file.MaxThreadCount ?? CoreServiceProxy.MaxThreadCount; } }

		public int WatchdogIntervall { get { return this.file.WatchdogIntervall ?? Minutes(5); } }
		public int MonitorIntervall { get { return this.file.MonitorIntervall ?? Minutes(05); } }
		public int CompleteUpdateIntervall { get { return this.file.CompleteUpdateIntervall ?? Days(7); } }

		public int CheckCredentials { get { return this.file.CheckCredentials ?? Minutes(30); } }
		public int CheckVersion { get { return this.file.CheckVersion ?? Minutes(30); } }
		public int CheckWawiUpdates { get { return this.file.CheckWawiUpdates ?? Minutes(15); } }
		public int InactiveScheduleIntervall { get { return this.file.InactiveScheduleIntervall ?? Minutes(30); } }
		public int ShopBackgroundWorkerCheckIntervall { get { return this.file.ShopBackgroundWorkerCheckIntervall ?? Minutes(15); } }

		/// <summary>
		/// ?? binds looser than +, so the default is the whole sum: 3,600,000 + 480,000 + 18,000 =
		/// 4,098,000 ms.
		/// </summary>
		public int ServicesRestartIntervall { get { return this.file.ServicesRestartIntervall ?? Hours(1) + Minutes(8) + Seconds(18); } }

		public int ClearOldEntriesIntervall { get { return this.file.ClearOldEntriesIntervall ?? Minutes(5); } }

		public MarketplaceParameter this[Marketplaces marketplace]
		{
			get
			{
				// Passes Global as the second argument of Get for the marketplace key.
				return this.Marketplace.Get(marketplace, this.Global);
			}
		}

		/// <summary>
		/// Converts to milliseconds in Int32 arithmetic; Seconds(15) = 15,000.
		/// </summary>
		public static int Seconds(int count)
		{
			return count * 1000;
		}

		public static int Minutes(int count)
		{
			return count * Seconds(60);
		}

		public static int Hours(int count)
		{
			return count * Minutes(60);
		}

		/// <summary>
		/// Days(24) = 2,073,600,000 still fits an Int32. Days(25) = 2,160,000,000 exceeds
		/// Int32.MaxValue and overflows.
		/// </summary>
		public static int Days(int count)
		{
			return count * Hours(24);
		}

		/// <summary>
		/// Weeks(3) = 1,814,400,000 fits; Weeks(4) and above overflow Int32.
		/// </summary>
		public static int Weeks(int count)
		{
			return count * Days(7);
		}
	}

	/// <summary>
	/// Every setting is nullable, and null means CoreParameter applies its default. Interval values
	/// are read as milliseconds.
	/// </summary>
	public class CoreParameterFile
	{
		/// <summary>
		/// A null article-per-task value falls back to the defaults of the MarketplaceParameter
		/// that wraps this section.
		/// </summary>
		public class MarketplaceParameterFile
		{
			public double? QuickPrioArtikelPerTask { get; set; }
			public double? QuickArtikelPerTask { get; set; }
			public double? LazyArtikelPerTask { get; set; }
		}

		public int? QuickPrioIntervall { get; set; }
		public int? QuickIntervall { get; set; }
		public int? LazyIntervall { get; set; }

		public int? BestellungQuickIntervall { get; set; }
		public int? BestellungSlowIntervall { get; set; }

		public int? CheckSettingsIntervall { get; set; }
		public int? DetectUntrackedIntervall { get; set; }
		public int? DetectDeletionsIntervall { get; set; }
		public int? DetectCacheIntervall { get; set; }

		public int? DetectStatusIntervall { get; set; }
		public int? UploadEanIntervall { get; set; }

		public int? DetectGhostsIntervall { get; set; }

		public int? LizenzIntervall { get; set; }
		public int? BackupIntervall { get; set; }

		public int? ResourcesIntervall { get; set; }
		public int? LogistikerIntervall { get; set; }
		public int? CollectorIntervall { get; set; }
		public int? SearchNewArtiklesCheckIntervall { get; set; }

		public int? SMSIntervall { get; set; }
		public int? EANPortalUploadIntervall { get; set; }

		public int? ErrorIntervall { get; set; }

		public int? TruncateLogFilesIntervall { get; set; }

		public int? RescheduleOldArtikelIntervall { get; set; }
		public int? SendReportIntervall { get; set; }

		public bool? Dump { get; set; }
		public bool? NoShutdown { get; set; }
		public bool? SlaveCore { get; set; }

		public int? MinThreadCount { get; set; }
		public int? MaxThreadCount { get; set; }

		public int? WatchdogIntervall { get; set; }
		public int? MonitorIntervall { get; set; }
		public int? CompleteUpdateIntervall { get; set; }

		public int? CheckCredentials { get; set; }
		public int? CheckVersion { get; set; }
		public int? CheckWawiUpdates { get; set; }
		public int? InactiveScheduleIntervall { get; set; }
		public int? ShopBackgroundWorkerCheckIntervall { get; set; }

		public int? ServicesRestartIntervall { get; set; }

		public int? ClearOldEntriesIntervall { get; set; }

		/// <summary>
		/// May be null; CoreParameter then uses an empty section, which yields the 140/80/20
		/// defaults.
		/// </summary>
		public MarketplaceParameterFile Global { get; set; }
		/// <summary>
		/// May be null. Each key present here gets its own MarketplaceParameter in CoreParameter.
		/// </summary>
		public Dictionary<Marketplaces, MarketplaceParameterFile> Marketplace { get; set; }
	}
}
