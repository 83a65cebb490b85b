using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings.Access;
using Draderel.Common.Upload;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace.Hitmeister.Exchange;
using Draderel.Utils;

namespace Draderel.Marketplace.Hitmeister
{
    /// <summary>
    /// Connector of the Hitmeister seller API (JSON, replacing HitmeisterConnectorDeprecated's form
    /// posts). Offers (units) are created from the Exchange classes and identified by their
    /// id_unit as ShopId; product data goes up as a CSV that TaskUploadEan builds (UploadEan). Every
    /// request is signed with the shop's client and secret key.
    /// </summary>
    public class HitmeisterConnector : MarketplaceConnector
    {
        private const string ApiUrl = "https://www.hitmeister.de/api/v1/";

        private string clientKey = "", secretKey = "";

        public HitmeisterConnector(UShop shop)
            : base(shop, "Hitmeister", Features.PostableArtikel)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();
            // Keys must be read before any request, because every request is signed with them.
            var access = shopSettings.Access.To<HitmeisterAccess>();
            clientKey = access.ClientKey;
            secretKey = access.SecretKey;
        }

        /// <summary>
        /// Stores the CSV on the storage server under the licence key and hands its URL to the
        /// marketplace as a product data import. onSuccess gets the URL; a failed store or import
        /// goes to onError (the marketplace's daily import limit as DailyCSVLimitReached).
        /// </summary>
        public void UploadEan(string csv, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            var file = new MediaFile(MediaFileType.TXT, Encoding.UTF8.GetBytes(csv));
            new MediaUploadTask(file, licenceKey, url =>
            {
                try
                {
                    Request("POST", "product-data-import-files/", new Dictionary<string, string> { { "url", url } });
                    onSuccess(url);
                }
                catch (WebException ex)
                {
                    onError(MapError(ex, ItemError.Sonstiges.Kommunikation.DailyCSVLimitReached));
                }
            }, ex => onError(new ItemError(ex).ToList())).OnCreate();
        }

        public override void AddArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            try
            {
                var unit = JsonConvert.DeserializeObject<HitmeisterUpdateArtikel>(Request("POST", "units/", BuildUnit(artikel)));
                onSuccess(unit != null && unit.UnitId.HasContent() ? unit.UnitId : artikel.ShopId);
            }
            catch (WebException ex)
            {
                onError(MapError(ex, ItemError.Sonstiges.Kommunikation.DailyApiLimitReached));
            }
        }

        public override void SetArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            if (!artikel.ShopId.HasContent())
            {
                onError(ItemError.Artikel.Allgemeines.ShopIdIsMissing.ToList());
                return;
            }

            try
            {
                Request("PATCH", "units/" + artikel.ShopId + "/", BuildUnit(artikel, false));
                onSuccess(artikel.ShopId);
            }
            catch (WebException ex)
            {
                onError(MapError(ex, ItemError.Sonstiges.Kommunikation.DailyApiLimitReached));
            }
        }

        public override void DeleteArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            if (!artikel.ShopId.HasContent())
            {
                onError(ItemError.Artikel.Allgemeines.ShopIdIsMissing.ToList());
                return;
            }

            try
            {
                Request("DELETE", "units/" + artikel.ShopId + "/", null);
                onSuccess(null);
            }
            catch (WebException ex)
            {
                onError(MapError(ex, ItemError.Sonstiges.Kommunikation.DailyApiLimitReached));
            }
        }

        /// <summary>
        /// The offer as the API takes it: a new offer (with its EAN) or the changes of a listed
        /// one. The shipping group is sent when the shop maps shipping classes.
        /// </summary>
        public HitmeisterUpdateArtikel BuildUnit(Artikel artikel, bool create = true)
        {
            var useShippingGroup = marketplaceSettings != null && marketplaceSettings.VersandKlassenMapping.Count > 0;
            var settings = marketplaceSettings ?? new Common.Settings.MarketplaceSettings();
            return create
                ? new HitmeisterCreateArtikel(artikel, useShippingGroup, settings)
                : new HitmeisterUpdateArtikel(artikel, useShippingGroup, settings);
        }

        public override List<ArtikelBase.Fields> AssertBase()
        {
            return new List<ArtikelBase.Fields>
            {
                ArtikelBase.Fields.Bezeichnung,
                ArtikelBase.Fields.Ean
            };
        }

        /// <summary>
        /// A refused login as CredentialsInvalid, a refused rate as the given limit error, any
        /// other failure with the HTTP status and message.
        /// </summary>
        private static List<ItemError> MapError(WebException ex, ItemError limitReached)
        {
            var response = ex.Response as HttpWebResponse;
            if (response != null)
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                    return ItemError.Sonstiges.Authentifizierung.CredentialsInvalid.ToList();
                if ((int)response.StatusCode == 429)
                    return limitReached.ToList();
                return new ItemError((int)response.StatusCode, ex.Message).ToList();
            }
            return new ItemError(ex).ToList();
        }

        /// <summary>
        /// Sends a signed request and returns the answer's body. The signature is the HMAC-SHA256
        /// (secret key) of method, URL, body and timestamp, each on its own line.
        /// </summary>
        private string Request(string method, string path, object content)
        {
            var url = ApiUrl + path;
            var body = content != null ? JsonConvert.SerializeObject(content) : string.Empty;
            var timestamp = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString(CultureInfo.InvariantCulture);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Accept = "application/json";
            request.Proxy = ProxyUtils.DefaultProxy;
            request.Headers["Hm-Client"] = clientKey;
            request.Headers["Hm-Timestamp"] = timestamp;
            request.Headers["Hm-Signature"] = Sign(string.Join("\n", method, url, body, timestamp));

            if (body.Length > 0)
            {
                var data = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                request.ContentLength = data.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }

            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private string Sign(string text)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey ?? string.Empty)))
                return string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }
    }
}
