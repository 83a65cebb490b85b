/*
 * Maps the draderel_vArtikel change view and turns its rows into article changes through the
 * shared VChangeCache reading, which also removes rows lacking a valid Wawi id.
 */
namespace Draderel.Wawi.JTL.Views
{
    using System.Collections.Generic;
    using Draderel.Common.Database;
    using Draderel.Interface;
    using Draderel.Utils;

    /**
     * Klasse VArtikel
     */
    public class VArtikel : VChangeCache
    {
        public override string TableName
        {
            get { return "draderel_vArtikel"; }
        }
        
        /// <summary>
        /// Changes to articles, taken from the draderel_vArtikel view.
        /// </summary>
        public static Dictionary<Interface.Artikel, ActionValue> GetAll(DatabaseConnector wawi)
        {
            return GetAll<VArtikel, Interface.Artikel>(wawi);
        }
    }
}
