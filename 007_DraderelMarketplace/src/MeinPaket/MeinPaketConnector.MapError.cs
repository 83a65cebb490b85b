/*
 * Translates MeinPaket numeric error codes into the shared ItemError values, lists the shipping
 * class names, checks login data by sending a live orders request, and declares which article
 * fields this marketplace requires. MapError is a flat switch where several codes share one
 * ItemError, and codes it does not list fall back to a German message check and then to the base
 * connector. The ShopSettings overload of ValidateCredentials unwraps the MeinPaket access data
 * and hands user and password to the dynamic overload. That overload overwrites this.access before
 * sending the request, so a credential check also changes the access data that later requests from
 * this instance use.
 */
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Interface;
using static Draderel.Interface.Artikel;
using static Draderel.Interface.ArtikelBase;
using Draderel.Interface.Exceptions;
using static Draderel.Interface.Kategorie;
using Draderel.Marketplace.MeinPaket.Comunication;
using Draderel.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Draderel.Marketplace.MeinPaket
{
    public partial class MeinPaketConnector : BatchMarketplaceConnector
    {
        /// <summary>
        /// Gets its result from code alone for every listed case, so method, param1 and param2 are
        /// only passed on to the base implementation, and message is only read for unlisted codes.
        /// </summary>
        public override ItemError MapError(string method, string message, int code, object param1 = null, object param2 = null)
        {
            // Many codes share a target, for example 1041, 1042, 1043, 1050 and 4010 all become
            // ArtNoIsNotUnique. Adding a code means adding a case here, because a code not listed
            // goes to the default branch.
            switch (code)
            {
                case 1:
                    return ItemError.Sonstiges.InternalSonstiges;
                case 2:
                    return ItemError.Sonstiges.Unknown;
                case 4:
                    return ItemError.Sonstiges.Authentifizierung.CredentialsInvalid;
                case 104:
                    return ItemError.Artikel.Varianten.VariantDeletionNotAllowed;
                case 402:
                    return ItemError.Artikel.Allgemeines.ArticleNotFound;
                case 1001:
                    return ItemError.Kategorien.ParentCatgoryNotFound;
                case 1002:
                    return ItemError.Kategorien.CategoryNotFound;
                case 1003:
                    return ItemError.Artikel.Allgemeines.PortalCategoryNotFound;
                case 1004:
                    return ItemError.Kategorien.CategoryNotFound;
                case 1005:
                    return ItemError.Artikel.Allgemeines.ArticleNotFound;
                case 1006:
                    return ItemError.Artikel.Allgemeines.ParamterNotValid;
                case 1007:
                    return ItemError.Artikel.Allgemeines.ParamterNotValid;
                case 1008:
                    return ItemError.Artikel.Beschreibungen.DescriptionNotFound;
                case 1009:
                    return ItemError.Artikel.Allgemeines.PortalCategoryNotFound;
                case 1010:
                    return ItemError.Artikel.Preise.PriceMustBeGreater0;
                case 1011:
                    return ItemError.Artikel.Allgemeines.AvailbilityMustBeGreater0;
                case 1012:
                    return ItemError.Artikel.Preise.TaxError;
                case 1013:
                    return ItemError.Artikel.Allgemeines.LieferzeitInvalid;
                case 1014:
                    return ItemError.Artikel.Preise.InvalidBasepriceUnit;
                case 1015:
                    return ItemError.Artikel.Preise.PriceMustBeGreater0;
                case 1016:
                    return ItemError.Artikel.Allgemeines.AvailbilityMustBeGreater0;
                case 1017:
                    return ItemError.Artikel.Allgemeines.LieferzeitInvalid;
                case 1018:
                    return ItemError.Artikel.Preise.InvalidBasepriceVolume;
                case 1024:
                    return ItemError.Sonstiges.Format.InvalidFormatDateTime;
                case 1025:
                    return ItemError.Sonstiges.Format.InvalidFormatDateTime;
                case 1029:
                    return ItemError.Artikel.Allgemeines.EanNotValid;
                case 1032:
                    return ItemError.Artikel.Allgemeines.ArticleNotFound;
                case 1033:
                    return ItemError.Artikel.Allgemeines.ArticleIsLocked;
                case 1035:
                    return ItemError.Artikel.Allgemeines.PortalCategoryInvalid;
                case 1036:
                    return ItemError.Sonstiges.InternalSonstiges;
                case 1037:
                    return ItemError.Kategorien.CategoryAlreadyExists;
                case 1038:
                    return ItemError.Kategorien.CategoryAlreadyExists;
                case 1039:
                    return ItemError.Sonstiges.InternalSonstiges;
                case 1040:
                    return ItemError.Artikel.Beschreibungen.DescriptionNotFound;
                case 1041:
                    return ItemError.Artikel.Allgemeines.ArtNoIsNotUnique;
                case 1042:
                    return ItemError.Artikel.Allgemeines.ArtNoIsNotUnique;
                case 1043:
                    return ItemError.Artikel.Allgemeines.ArtNoIsNotUnique;
                case 1044:
                    return ItemError.Artikel.Allgemeines.ArticleProductDataInvalid;
                case 1045:
                    return ItemError.Sonstiges.Kommunikation.DailyApiLimitReached;
                case 1048:
                    return ItemError.Sonstiges.InternalSonstiges;
                case 1049:
                    return ItemError.Kategorien.CategoryNotFound;
                case 1050:
                    return ItemError.Artikel.Allgemeines.ArtNoIsNotUnique;
                case 1051:
                    return ItemError.Artikel.Allgemeines.ParamterNotValid;
                case 1053:
                    return ItemError.Artikel.Preise.BasepriceUnitIsMissing;
                case 1055:
                    return ItemError.Artikel.Allgemeines.ShopIdIsMissing;
                case 1058:
                    return ItemError.Artikel.Bilder.GotNoPictureUrlOrBytes;
                case 3001:
                    return ItemError.Kategorien.CategoryMustBeEmpty;
                case 4010:
                    return ItemError.Artikel.Allgemeines.ArtNoIsNotUnique;
                case 4022:
                    return ItemError.Artikel.Allgemeines.ArticleIsLocked;
                case 4027:
                    return ItemError.Artikel.Allgemeines.EanNotUnique;
                case 5002:
                    return ItemError.Artikel.Varianten.VariantNotFound;
                case 5009:
                    return ItemError.Artikel.Varianten.VariantNotFound;
                case 5017:
                    return ItemError.Artikel.Varianten.VariantValueAlreadyInserted;
                case 6001:
                    return ItemError.Bestellungen.OrderNotFound;
                case 6003:
                    return ItemError.Bestellungen.OrderStateAlreadySet;
                case 6008:
                    return ItemError.Bestellungen.ProductNotfound;
                case 6012:
                    return ItemError.Bestellungen.ProductAlreadySent;
                case 6017:
                    return ItemError.Bestellungen.OrderNotFound;
                case 6018:
                    return ItemError.Bestellungen.ProductNotfound;
                case 6029:
                    return ItemError.Bestellungen.OrderSentIsToEarly;
                case 6030:
                    return ItemError.Bestellungen.TrackingIsMissing;
                case 6031:
                    return ItemError.Bestellungen.TrackingInvalid;
                case 6032:
                    return ItemError.Bestellungen.SentNotPossibleBecauseOrderCancelled;
                case 6036:
                    return ItemError.Bestellungen.OrderIdIsMissing;
                case 8001:
                    return ItemError.Artikel.Allgemeines.ShopIdNotFound;
                case 8008:
                    return ItemError.Artikel.Preise.PriceMustBeGreater0;
                case 9008:
                    return ItemError.Artikel.Beschreibungen.DescriptionNotFound;
                default:
                    // Reached only for unlisted codes, so a listed code such as 1 returns
                    // InternalSonstiges even if its message carries this text. HasContent is
                    // checked first so that Contains is never called on a null message. The
                    // sentence means that no matching product could be found for this offer, and
                    // it maps to ArticleNotFound.
                    if (TextUtils.HasContent(message) && message.Contains("Es konnte kein passendes Produkt zu diesem Angebot gefunden werden."))
                    {
                        return ItemError.Artikel.Allgemeines.ArticleNotFound;
                    }
                    // Any other code and message pair is left to the mapping in
                    // BatchMarketplaceConnector.
                    return base.MapError(method, message, code, param1, param2);
            }
        }

        /// <summary>
        /// Builds a new list from the keys of VersandklassenDic on every get. Callers can add to or
        /// remove from the result without changing the dictionary's keys.
        /// </summary>
        public override List<string> VersandKlassen
        {
            get
            {
                var klassen = new List<string>();
                klassen.AddRange(VersandklassenDic.Keys);
                return klassen;
            }
        }

        public override bool ValidateCredentials(ShopSettings shopSettings)
        {
            // Missing settings count as invalid credentials, and no request is sent.
            if (shopSettings == null)
            {
                return false;
            }
            var meinPaketAccess = shopSettings.Access.To<MeinPaketAccess>();
            // A null result from To<MeinPaketAccess> is also reported as invalid instead of
            // throwing.
            if (meinPaketAccess == null)
            {
                return false;
            }

            // Delegates to the dynamic overload, which also replaces this.access with these
            // values.
            if (!ValidateCredentials(meinPaketAccess.User, meinPaketAccess.Password))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only param1 (user) and param2 (password) are read. param3 and param4 are ignored.
        /// </summary>
        public override bool ValidateCredentials(dynamic param1, dynamic param2 = null, dynamic param3 = null, dynamic param4 = null)
        {
            // An empty user or password returns false at once. In that case this.access is left
            // unchanged and nothing goes over the network.
            if (!TextUtils.HasContent(param1) || !TextUtils.HasContent(param2))
            {
                return false;
            }

            // Concatenating with "" turns the dynamic arguments into strings. The field is set
            // before the request, so OrdersRequest is built from these credentials, and they stay
            // on the instance even if the check fails.
            this.access = new MeinPaketAccess
            {
                User = "" + param1,
                Password = "" + param2,
            };
            // Starts as true, so only an explicit rejection can turn the result false.
            var valid = true;
            var requestObj = new OrdersRequest(access);
            // Uses a small open-orders query as the probe. DateTime.Today is local midnight, so a
            // check made on any day asks for orders from midnight of the previous day until
            // midnight of that day.
            requestObj.Add(true, true, DateTime.Today.AddDays(-1), DateTime.Today, "Open");
            try
            {
                // The response is discarded. Whether the call throws is the only thing that
                // matters here.
                ExecuteSync<OrdersResponse>(requestObj, true);
            }
            catch (WebException ex)
            {
                // A WebException without an HTTP response, such as a connection failure, or a
                // status other than 401 or 403, leaves valid true. Exceptions that are not
                // WebException are not caught and reach the caller.
                var response = ex.Response as HttpWebResponse;
                if (response != null && (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden))
                {
                    valid = false;
                }
            }

            return valid;
        }


        public override List<Interface.ArtikelBase.Fields> AssertBase()
        {
            // Preis is the only base field listed for MeinPaket.
            return new List<Interface.ArtikelBase.Fields> { Interface.ArtikelBase.Fields.Preis };
        }

        public override List<ArtikelFields> AssertArtikel()
        {
            // EAN is the only article-level field listed, matching the EAN errors that MapError
            // handles (1029, 4027).
            return new List<ArtikelFields> { ArtikelFields.EAN };
        }

        public override List<Interface.Kategorie.Fields> AssertKategorien()
        {
            // Returns an empty list, so no category fields are listed for this marketplace.
            return new List<Interface.Kategorie.Fields>();
        }
    }
}
