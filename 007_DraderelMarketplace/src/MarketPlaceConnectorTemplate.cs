/*
 * Provides a marketplace connector where each operation handles one object and reports through an
 * onSuccess and onError callback pair, rather than a list of ResultTask items. All query members
 * return new empty lists. The write methods have empty bodies, so neither callback is ever called.
 * The constructor hands the shop, the class name and Features.Vakos to MarketplaceConnector. A
 * caller that waits on a callback from these methods therefore gets no signal.
 */
using System.Collections.Generic;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Interface.Exceptions;

namespace Draderel.Marketplace
{

    /// <summary>
    /// Starting point for a single-item connector. Each call gets one object plus onSuccess and
    /// onError callbacks, and the class claims Features.Vakos through the base constructor.
    /// </summary>
    public class MarketPlaceConnectorTemplate : MarketplaceConnector {
        /// <summary>
        /// MarketplaceConnectors.Create matches names of the form marketplace plus "Connector".
        /// "MarketPlaceConnectorTemplate" ends in "Template", so that lookup never picks it.
        /// </summary>
        public MarketPlaceConnectorTemplate(UShop shop ) : base( shop,"MarketPlaceConnectorTemplate", Interface.Features.Vakos ) {}

        /// <summary>
        /// A fresh empty list on each call, so no ArtikelBase fields are declared as required.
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
        /// onSuccess takes a string and onError a List&lt;ItemError&gt;. Because the body calls
        /// neither, a caller sees no completion for the artikel.
        /// </summary>
        public override void AddArtikel( Artikel artikel, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {

        }

        public override void SetArtikel( Artikel artikel, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {
            
        }

        public override void DeleteArtikel( Artikel artikel, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {

        }

        /// <summary>
        /// A single CrossSelling entry is passed along with its source artikel, where the batch
        /// template takes a list of ResultTask&lt;Artikel&gt;.
        /// </summary>
        public override void AddCrossselling( Artikel artikel, CrossSelling crossArtikel, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {
            
        }

        public override void DeleteCrossselling( Artikel artikel, CrossSelling crossArtikel, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {
            
        }

        public override void AddArtikelAttribut( Artikel artikel, ArtikelAttribut artikelAttribut, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {
            
        }

        public override void SetArtikelAttribut( Artikel artikel, ArtikelAttribut artikelAttribut, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {
            
        }

        public override void DeleteArtikelAttribut( Artikel artikel, ArtikelAttribut artikelAttribut, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {

        }

        public override void AddArtikelBild( Artikel artikel, ArtikelBild artikelBild, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {
            
        }

        public override void SetArtikelBild( Artikel artikel, ArtikelBild artikelBild, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {
            
        }

        public override void DeleteArtikelBild( Artikel artikel, ArtikelBild artikelBild, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {

        }

        /// <summary>
        /// Variant calls need the parent artikel and one vakoArtikel. The image overrides below add
        /// an ArtikelBild as a third level.
        /// </summary>
        public override void AddVako( Artikel artikel, VakoArtikel vakoArtikel, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {
            
        }

        public override void SetVako( Artikel artikel, VakoArtikel vakoArtikel, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {
            
        }

        public override void DeleteVako( Artikel artikel, VakoArtikel vakoArtikel, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {
            
        }

        public override void AddVakoBild( Artikel artikel, VakoArtikel vakoArtikel, ArtikelBild artikelBild, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {

        }

        public override void SetVakoBild( Artikel artikel, VakoArtikel vakoArtikel, ArtikelBild artikelBild, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {
            
        }

        public override void DeleteVakoBild( Artikel artikel, VakoArtikel vakoArtikel, ArtikelBild artikelBild, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {

        }

        /// <summary>
        /// Kategorie operations take no artikel. Linking a kategorie to an artikel goes through
        /// AddKategorieLink and DeleteKategorieLink instead.
        /// </summary>
        public override void AddKategorie( Interface.Kategorie kategorie, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {

        }

        public override void SetKategorie( Interface.Kategorie kategorie, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {

        }

        public override void DeleteKategorie( Interface.Kategorie kategorie, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {
            
        }

        /// <summary>
        /// Same signature as in the batch template. Results would be pushed to onKategorie, which
        /// this body never calls, for either value of reverse.
        /// </summary>
        public override void GetKategorie( System.Action<Interface.Kategorie> onKategorie, bool reverse = false )
        {
            
        }

        public override void AddKategorieLink( Artikel artikel, Interface.Kategorie kategorie, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {
            
        }

        public override void DeleteKategorieLink( Artikel artikel, Interface.Kategorie kategorie, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {
            
        }

        public override List<Bestellung> Bestellungen
        {
            get
            {
                // Returns an empty list on every get, so a caller iterating orders finds none.
                return new List<Bestellung>();
            }
        }

        /// <summary>
        /// Unlike the other writers, onSuccess here takes a VersandInfo instead of a string. This
        /// matches the VersandInfo type argument carried by the batch SetVersendet.
        /// </summary>
        public override void SetVersendet( BestellVersandInfo info, System.Action<VersandInfo> onSuccess, System.Action<List<ItemError>> onError )
        {

        }

        public override void SetBezahlt( BestellungsInfo info, System.Action<string> onSuccess, System.Action<List<ItemError>> onError )
        {
            
        }

        /// <summary>
        /// days is never read, so the list is empty for every value.
        /// </summary>
        public override List<Storno> GetStorno( int days )
        {
            return new List<Storno>();
        }

        /// <summary>
        /// SetStorno follows the callback pattern, while GetStorno returns its list directly.
        /// </summary>
        public override void SetStorno(Storno info, System.Action<string> onSuccess, System.Action<List<ItemError>> onError)
        {

        }

        public override List<string> VersandKlassen
        {
            get
            {
                // Returns no shipping classes at all, whereas the batch template returns five.
                return new List<string>();
            }
        }
    }
}
