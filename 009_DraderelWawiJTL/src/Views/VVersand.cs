/*
 * Maps the draderel_vVersand change view for shipping info and adds new Versand entries to the
 * change cache.
 */
namespace Draderel.Wawi.JTL.Views
{
    using System;
    using System.Collections.Generic;
    using Draderel.Common.Database;
    using Draderel.Common.Logging;
    using Draderel.Interface;
    using Draderel.Wawi.JTL.Table;

    /**
     * Klasse VVersand
     */
    public class VVersand : VChangeCache
    {
        public override string TableName
        {
            get { return "draderel_vVersand"; }
        }

        /// <summary>
        /// Changes to shipping info, taken from the draderel_vVersand view.
        /// </summary>
        public static Dictionary<VersandInfo, ActionValue> GetAll(DatabaseConnector wawi)
        {
            return GetAll<VVersand, VersandInfo>(wawi);
        }

        /// <summary>
        /// Adds one Versand change-cache entry with status Insert for the given Wawi id, stamped
        /// with the local current time.
        /// </summary>
        public static void Insert(DatabaseConnector wawi, long wawiId)
        {
            var tChangeCache = new TChangeCache()
                               {
                                   Status = ActionValue.Insert,
                                   Type = TChangeCache.TypeValue.Versand,
                                   WawiId = wawiId,
                                   Erstelldatum = DateTime.Now
                               };

            wawi.Insert(tChangeCache);
        }
    }
}
