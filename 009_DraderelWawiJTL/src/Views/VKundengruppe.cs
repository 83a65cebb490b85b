/*
 * Maps the draderel_vKundengruppe change view; the inherited GetAll returns customer group changes
 * keyed by Wawi id and deletes rows without a valid id.
 */
namespace Draderel.Wawi.JTL.Views
{
    using System.Collections.Generic;
    using Draderel.Common.Database;
    using Draderel.Common.Logging;
    using Draderel.Interface;
    using Draderel.Utils;

    /**
     * Klasse VKundengruppe
     */
    public class VKundengruppe : VChangeCache
    {
        public override string TableName
        {
            get { return "draderel_vKundengruppe"; }
        }

        /// <summary>
        /// Changes to customer groups, taken from the draderel_vKundengruppe view.
        /// </summary>
        public static Dictionary<Kundengruppe, ActionValue> GetAll(DatabaseConnector wawi)
        {
            return GetAll<VKundengruppe, Kundengruppe>(wawi);
        }
    }
}
