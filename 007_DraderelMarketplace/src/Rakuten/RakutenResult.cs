/*
 * Maps the JSON answers of the Rakuten merchant API, read with Newtonsoft, to a wrapper holding
 * one result. The result exposes its raw success code and error list through derived,
 * non-serialized properties. ToItemErrors hands each Rakuten error to the connector's MapError.
 * Which payload fields are filled depends on the call.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Draderel.Interface.Exceptions;

namespace Draderel.Marketplace.Rakuten
{
    /// <summary>
    /// The value of "success" in an answer of the merchant API.
    /// </summary>
    public enum RakutenSuccess
    {
        Error = -1,
        Empty = 0,
        Success = 1
    }

    /// <summary>
    /// An answer of the merchant API: {"result": {...}}.
    /// </summary>
    public class RakutenResultWrapper
    {
        [JsonProperty(PropertyName = "result")]
        public RakutenResult Result { get; set; }
    }

    /// <summary>
    /// The result of a call; which of the fields are set depends on the call.
    /// </summary>
    public class RakutenResult
    {
        /// <summary>
        /// The raw number as sent; only its sign matters, as read by Success.
        /// </summary>
        [JsonProperty(PropertyName = "success")]
        public int SuccessRaw { get; set; }

        [JsonIgnore]
        public RakutenSuccess Success
        {
            // Only the sign decides: 1 or 2 gives Success, -1 gives Error, and 0 gives Empty. A
            // missing field also gives Empty, because an int defaults to 0.
            get { return SuccessRaw > 0 ? RakutenSuccess.Success : SuccessRaw < 0 ? RakutenSuccess.Error : RakutenSuccess.Empty; }
        }

        [JsonProperty(PropertyName = "errors")]
        public RakutenErrors ErrorsRaw { get; set; }

        [JsonIgnore]
        public List<RakutenError> Errors
        {
            // Null when the answer had no errors object, so callers must check for null before
            // looping over it.
            get { return ErrorsRaw?.Errors; }
        }

        [JsonProperty(PropertyName = "product_id")]
        public string ProductId { get; set; }

        [JsonProperty(PropertyName = "link_id")]
        public string LinkId { get; set; }

        [JsonProperty(PropertyName = "image_id")]
        public string ImageId { get; set; }

        [JsonProperty(PropertyName = "products")]
        public RakutenProducts Products { get; set; }

        [JsonProperty(PropertyName = "attributes")]
        public RakutenAttributes Attributes { get; set; }

        [JsonProperty(PropertyName = "key")]
        public RakutenKey Key { get; set; }
    }

    public class RakutenErrors
    {
        /// <summary>
        /// Starts empty, so ToItemErrors also works on an instance built in code. A JSON null can
        /// still set it to null, which is why ToItemErrors checks for both.
        /// </summary>
        [JsonProperty(PropertyName = "error")]
        public List<RakutenError> Errors { get; set; } = new List<RakutenError>();

        /// <summary>
        /// The errors as the connector maps them (MapError); an answer without errors gives one
        /// unknown error.
        /// </summary>
        public List<ItemError> ToItemErrors(BatchMarketplaceConnector connector)
        {
            if (Errors == null || Errors.Count == 0)
            {
                return ItemError.Sonstiges.Unknown.ToList();
            }
            // Gives one ItemError per Rakuten error, in the same order, mapped from the message
            // and the numeric code under the marketplace name "Rakuten".
            return Errors.Select(error => connector.MapError("Rakuten", error.Message, error.Code)).ToList();
        }
    }

    public class RakutenError
    {
        [JsonProperty(PropertyName = "code")]
        public int Code { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }

        [JsonProperty(PropertyName = "help")]
        public string Help { get; set; }

        public override string ToString()
        {
            // For code 404 and message "Not found" this gives "404: Not found".
            return string.Format("{0}: {1}", Code, Message);
        }
    }

    public class RakutenPaging
    {
        [JsonProperty(PropertyName = "total")]
        public int Total { get; set; }

        [JsonProperty(PropertyName = "page")]
        public int Page { get; set; }

        [JsonProperty(PropertyName = "pages")]
        public int Pages { get; set; }

        [JsonProperty(PropertyName = "per_page")]
        public int PerPage { get; set; }
    }

    /// <summary>
    /// The answer of misc/getKeyInfo: whether the key is active and what it may do.
    /// </summary>
    public class RakutenKey
    {
        /// <summary>
        /// Kept as an int exactly as the API sends it; nothing here converts it to a bool.
        /// </summary>
        [JsonProperty(PropertyName = "active")]
        public int Active { get; set; }

        [JsonProperty(PropertyName = "permission")]
        public RakutenPermission Permission { get; set; }
    }

    public class RakutenPermission
    {
        [JsonProperty(PropertyName = "orders")]
        public string Orders { get; set; }

        [JsonProperty(PropertyName = "products")]
        public string Products { get; set; }

        [JsonProperty(PropertyName = "categories")]
        public string Categories { get; set; }
    }
}
