/*
 * Reschedules articles for the shops of chosen marketplaces, once per program version.
 * CheckUnicorn walks the known versions in ascending order, and for each version not yet in
 * ApplicationSettings.FinishedVersionSchedules it looks up that version's marketplaces in
 * versionScheduler. It then fetches their shops and calls UArtikel.ReSchedule for each one. Every
 * visited version is then recorded, whether or not it had an entry or any step failed, and the
 * list is written back at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Interface;

namespace Draderel.Common
{
    public class UpdateScheduler
    {
        /// <summary>
        /// Maps a version string, as Version.ToString produces it, to the marketplaces whose shops
        /// are rescheduled when that version is first seen. Keys must be unique because the
        /// collection initializer calls Add.
        /// </summary>
        private static readonly Dictionary<string, List<Marketplaces>> versionScheduler = new Dictionary<string, List<Marketplaces>> {
                                                                                                                                        {
                                                                                                                                            "2.1.0.15", new List<Marketplaces>() {
                                                                                                                                                                                    Marketplaces.Products, 
                                                                                                                                                                                    Marketplaces.Images 
                                                                                                                                                                                }
                                                                                                                                        },
                                                                                                                                     };

        public static void CheckUnicorn(ApplicationSettings applicationSettings, DatabaseConnector unicorn) 
        {
            // When rescheduling is turned off, nothing is recorded either, so turning it on later
            // runs the schedules of every version not yet in the list.
            if (!applicationSettings.ReSheduleOnUpdate)
                return;

            List<string> finishedSchedules = applicationSettings.FinishedVersionSchedules;

            // loop through all the versions we need to scan
            foreach (Version I_Version in VersionUtils.Versions.OrderBy(v=>v)) 
            {
                if (!finishedSchedules.Contains(I_Version.ToString())) 
                {
                    if (versionScheduler.ContainsKey(I_Version.ToString())) 
                    {
                        // execute querys marketplace related
                        foreach (Marketplaces marketplace in versionScheduler[I_Version.ToString()])
                        {
                            try
                            {
                                Log.Info("Schedule marketplace " + marketplace);

                                List<UShop> uShops = new List<UShop>();
                                // uShops starts as an empty list, so if the lookup does not
                                // complete, the loop below has nothing to do and the no-shop
                                // message is logged.
                                ExceptionUtils.DoCatched(() => uShops = UShop.GetShops(unicorn, marketplace), false, Log.LogLevel.Warning);
                                if (uShops.Count == 0)
                                {
                                    Log.Info("No shop found for marketplace " + marketplace);
                                }
                                foreach (UShop shop in uShops)
                                {
                                    // Each shop gets its own try, so one failed reschedule is
                                    // logged and the remaining shops are still handled.
                                    try
                                    {
                                        UArtikel.ReSchedule(unicorn, shop, ActionValue.Start, "Common.UpdateScheduler");
                                        Log.Info("Shop sucessfully scheduled: " + shop);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Warning(ex);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex);
                            }
                        }
                    }

                    // The version is recorded even when no shop was found or rescheduling failed,
                    // so it is not retried by later calls.
                    finishedSchedules.Add(I_Version.ToString());
                }
                
            }
            applicationSettings.FinishedVersionSchedules = finishedSchedules;

        }
    }
}
