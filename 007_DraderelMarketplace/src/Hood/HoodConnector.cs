using System;
using System.Collections.Generic;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace.Hood.Requests;

namespace Draderel.Marketplace.Hood
{
    /// <summary>
    /// Connector of the Hood API: every operation is one XML request (Hood/Requests) posted to
    /// ApiUrl with the login of the shop's account (HoodAccess). Articles go up and are deleted as
    /// lists of auctions; orders get their rating.
    /// </summary>
    public class HoodConnector : BatchMarketplaceConnector
    {
        internal const string ApiUrl = "http://www.hood.de/api.htm";

        /// <summary>
        /// The attribute keys the marketplace takes, free-text and with fixed values; the tree
        /// names none.
        /// </summary>
        internal readonly List<string> keysWithoutDefinedValues = new List<string>();
        internal readonly Dictionary<string, List<string>> keysWithDefinedValues = new Dictionary<string, List<string>>();

        public HoodConnector(UShop shop)
            : base(shop, "Hood", Features.Artikel)
        {
        }

        internal HoodAccess Access => shopSettings.Access.To<HoodAccess>();

        /// <summary>
        /// True when the account named in the settings answers with its product limit.
        /// </summary>
        public override bool ValidateCredentials(ShopSettings shopSettings)
        {
            this.shopSettings = shopSettings;
            string maxProducts = null;
            new AccountValidate(max => maxProducts = max).Send(this);
            return maxProducts != null;
        }

        public override void AddArtikel(List<ResultTask<Artikel>> artikelList)
        {
            var request = new AuctionInsert(this) { shop = Shop, unicorn = unicorn, Wawi = wawi, marketplaceSettings = marketplaceSettings, licencekey = licenceKey };
            request.AddArtikel(artikelList);
            request.Send(this);
        }

        public override void DeleteArtikel(List<ResultTask<Artikel>> artikelList)
        {
            var request = new AuctionDelete();
            artikelList.ForEach(request.AddArtikel);
            request.Send(this);
        }

        public override void SetFeedback(Bestellung bestellung, string feedback, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            new RateBuyer(new ResultTask<Bestellung>(bestellung, onSuccess, onError)) { Feedback = feedback }.Send(this);
        }

        /// <summary>
        /// Asks for the category tree; its reply is not read, so no category is passed on.
        /// </summary>
        public override void GetKategorie(Action<Kategorie> onKategorie, bool reverse = false)
        {
            new CategoriesBrowse().Send(this);
        }
    }
}
