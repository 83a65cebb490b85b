/*
 * Provides a batch-style marketplace connector whose overrides take a whole list of ResultTask
 * items per operation. Every query member returns a fresh empty list. Each write method has an
 * empty body and leaves its list untouched. VersandKlassen offers five fixed class codes. The
 * constructor passes the shop, the class name as connector name and Features.Vakos to
 * BatchMarketplaceConnector, and the class keeps no state of its own.
 */
using System.Collections.Generic;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Interface.Exceptions;

namespace Draderel.Marketplace
{

    /// <summary>
    /// Starting point for a batch connector. Every operation receives a list of ResultTask items,
    /// and the class advertises Features.Vakos through the base constructor.
    /// </summary>
    public class BatchMarketplaceConnectorTemplate : BatchMarketplaceConnector {
        /// <summary>
        /// MarketplaceConnectors.Create matches type names of the form marketplace plus
        /// "Connector". This name ends in "Template", so that lookup never selects this class.
        /// </summary>
        public BatchMarketplaceConnectorTemplate(UShop shop ) : base( shop,"BatchMarketplaceConnectorTemplate", Interface.Features.Vakos ) {}

        /// <summary>
        /// Returns a new, empty list on each call, so no ArtikelBase fields are reported and a
        /// caller can add to the result without affecting later calls.
        /// </summary>
        public override List<ArtikelBase.Fields> AssertBase() {
            return new List<ArtikelBase.Fields>();
        }
        public override List<Artikel.ArtikelFields>  AssertArtikel() {
            return new List<Artikel.ArtikelFields>();            
        }
        public override List<Interface.Kategorie.Fields> AssertKategorien() {
            return new List<Interface.Kategorie.Fields>();
        }

        /// <summary>
        /// Receives the whole batch of article tasks in one call. The body reads and sets nothing,
        /// so each ResultTask comes back in the state it was passed in.
        /// </summary>
        public override void AddArtikel( List<ResultTask<Artikel>> artikelList )
        {

        }

        public override void SetArtikel( List<ResultTask<Artikel>> artikelList )
        {
            
        }

        public override void DeleteArtikel( List<ResultTask<Artikel>> artikelList )
        {

        }

        /// <summary>
        /// Crossselling targets arrive as a list of ResultTask&lt;Artikel&gt; tied to the one
        /// source artikel, while the single-item template gets one CrossSelling object per call.
        /// </summary>
        public override void AddCrossselling( Artikel artikel, List<ResultTask<Artikel>> artikelList )
        {
            
        }

        public override void DeleteCrossselling( Artikel artikel, List<ResultTask<Artikel>> artikelList )
        {
            
        }

        public override void AddArtikelAttribut( Artikel artikel, List<ResultTask<ArtikelAttribut>> attributList )
        {
            
        }

        public override void SetArtikelAttribut( Artikel artikel, List<ResultTask<ArtikelAttribut>> attributList )
        {
            
        }

        public override void DeleteArtikelAttribut( Artikel artikel, List<ResultTask<ArtikelAttribut>> attributList )
        {

        }

        public override void AddArtikelBild( Artikel artikel, List<ResultTask<ArtikelBild>> artikelBildList )
        {
            
        }

        public override void SetArtikelBild( Artikel artikel, List<ResultTask<ArtikelBild>> artikelBildList )
        {
            
        }

        public override void DeleteArtikelBild( Artikel artikel, List<ResultTask<ArtikelBild>> artikelBildList )
        {

        }

        public override void AddVako( Artikel artikel, List<ResultTask<VakoArtikel>> vakoArtikelList )
        {
            
        }

        public override void SetVako( Artikel artikel, List<ResultTask<VakoArtikel>> vakoArtikelList )
        {
            
        }

        public override void DeleteVako( Artikel artikel, List<ResultTask<VakoArtikel>> vakoArtikelList )
        {
            
        }

        /// <summary>
        /// Variant images are addressed by both the parent artikel and the vakoArtikel, the deepest
        /// nesting among these overrides.
        /// </summary>
        public override void AddVakoBild( Artikel artikel, VakoArtikel vakoArtikel, List<ResultTask<ArtikelBild>> artikelBildList )
        {

        }

        public override void SetVakoBild( Artikel artikel, VakoArtikel vakoArtikel, List<ResultTask<ArtikelBild>> artikelBildList )
        {
            
        }

        public override void DeleteVakoBild( Artikel artikel, VakoArtikel vakoArtikel, List<ResultTask<ArtikelBild>> artikelBildList )
        {

        }

        public override void AddKategorie( List<ResultTask<Interface.Kategorie>> kategorieList )
        {

        }

        public override void SetKategorie( List<ResultTask<Interface.Kategorie>> kategorieList )
        {

        }

        public override void DeleteKategorie( List<ResultTask<Interface.Kategorie>> kategorieList )
        {
            
        }

        /// <summary>
        /// The one reader that pushes results through a callback instead of returning a list. With
        /// this body, onKategorie is never invoked, whatever reverse is.
        /// </summary>
        public override void GetKategorie( System.Action<Interface.Kategorie> onKategorie, bool reverse = false )
        {
            
        }

        public override void AddKategorieLink( Artikel artikel, List<ResultTask<Interface.Kategorie>> kategorieList )
        {
            
        }

        public override void DeleteKategorieLink( Artikel artikel, List<ResultTask<Interface.Kategorie>> kategorieList )
        {
            
        }

        public override List<Bestellung> Bestellungen
        {
            get
            {
                // A new empty list on every get, so repeated reads never share an instance.
                return new List<Bestellung>();
            }
        }

        /// <summary>
        /// Each task carries three type arguments (BestellVersandInfo, VersandInfo and
        /// List&lt;ItemError&gt;), which match the input, the onSuccess value and the onError value
        /// of the single-item SetVersendet.
        /// </summary>
        public override void SetVersendet(List<ResultTask<BestellVersandInfo, VersandInfo, List<ItemError>>> infos)
        {

        }

        public override void SetBezahlt(List<ResultTask<BestellungsInfo>> infos)
        {
            
        }

        public override void SetStorno(List<ResultTask<Storno>> infos)
        {

        }

        public override List<Storno> GetStorno(int days)
        {
            // days is not read, so the result is empty for any value, including zero or negative.
            return new List<Storno>();
        }

        public override List<string> VersandKlassen
        {
            get
            {
                // The five codes "1" to "5" are built anew on each get, whereas the single-item
                // template returns none.
                return new List<string> { "1", "2", "3", "4", "5"};
            }
        }
    }
}
