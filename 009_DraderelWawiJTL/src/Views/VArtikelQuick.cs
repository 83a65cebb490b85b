/*
 * Reads article changes from the draderel_vArtikelQuick view and gives each article a priority
 * based on its current stock. Articles whose stock is at or below Interface.Artikel.QuickPrioLimit
 * get PriceUpdate, all others get LowPrio.
 */
namespace Draderel.Wawi.JTL.Views
{
    using System.Collections.Generic;
    using Draderel.Common.Database;
    using Draderel.Common.Utils;
    using Draderel.Interface;
    using Draderel.Utils;
    using Draderel.Wawi.JTL.Procedures;
    using Draderel.Wawi.JTL.Table;
    using VLagerbestandEx = Draderel.Wawi.JTL.NewTable.VLagerbestandEx;

    /**
     * Klasse VArtikelQuick
     */
    public class VArtikelQuick : VChangeCache
    {
        public override string TableName
        {
            get { return "draderel_vArtikelQuick"; }
        }

        public static Dictionary<Interface.Artikel, ActionValue> GetAll(DatabaseConnector wawi)
        {
            var normal = GetAll<VArtikelQuick, Interface.Artikel>(wawi);
            // result is a separate dictionary, so assigning to it inside the loop over normal does
            // not change the collection being enumerated, which Dictionary enumeration does not
            // allow.
            var result = GetAll<VArtikelQuick, Interface.Artikel>(wawi);
            foreach(var art in normal)
            {
                var singleArticle = new Interface.Artikel()
                                    {
                                        WawiId = art.Key.WawiId
                                    };

                // Fallback used when the stock lookup fails: 99 is then compared with
                // QuickPrioLimit instead; with a limit of 5, for example, the article would get
                // LowPrio.
                var lagerbestand = 99M;
                ExceptionUtils.DoCatched(() => 
                {
                    lagerbestand = VLagerbestandEx.GetLagerbestand(wawi, singleArticle);
                });
                
                // The entry for the article is set, replacing a value already present; an error is
                // caught and the existing entry is kept.
                ExceptionUtils.DoCatched(() => 
                {
                    result[singleArticle] = lagerbestand <= (decimal)Interface.Artikel.QuickPrioLimit ? ActionValue.PriceUpdate : ActionValue.LowPrio;
                });                
            }
            return result;
        }
    }
}
