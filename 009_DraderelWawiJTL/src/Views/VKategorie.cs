/*
 * Maps the draderel_vKategorie change view; the inherited GetAll turns its rows into category
 * changes keyed by Wawi id and deletes rows without a valid id.
 */
namespace Draderel.Wawi.JTL.Views
{
    using System.Collections.Generic;
    using Draderel.Common.Database;
    using Draderel.Common.Logging;
    using Draderel.Interface;
    using Draderel.Utils;
    

    /**
     * Klasse VKategorie
     */
    public class VKategorie : VChangeCache
    {
        public override string TableName
        {
            get { return "draderel_vKategorie"; }
        }

        /// <summary>
        /// Changes to categories, taken from the draderel_vKategorie view.
        /// </summary>
        public static Dictionary<Interface.Kategorie, ActionValue> GetAll(DatabaseConnector wawi)
        {
            return GetAll<VKategorie, Interface.Kategorie>(wawi);
        }
    }
}
