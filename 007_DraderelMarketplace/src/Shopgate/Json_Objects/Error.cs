using System.Collections.Generic;

namespace Draderel.Marketplace.Shopgate.Json_Objects
{
    /// <summary>
    /// The error fields of a Shopgate reply: the code (ShopgateConnector.Success, 0 when the call
    /// succeeded), its text and, in a batch, the item it is about.
    /// </summary>
    public class Error
    {
        public int error { get; set; }

        public string error_text { get; set; }

        public string item_number { get; set; }
    }

    /// <summary>
    /// A reply with its overall error and, for batch calls, the errors per item.
    /// </summary>
    public class ErrorResponse
    {
        public int error { get; set; }

        public string error_text { get; set; }

        public List<Error> errors { get; set; }
    }
}
