namespace Draderel.Marketplace.Shopgate
{
    /// <summary>
    /// The answer of one Shopgate request: the reply's body (or "Connection Error") and whether
    /// its error code was 0.
    /// </summary>
    public class RequestResult
    {
        public RequestResult(string message, bool success)
        {
            Message = message;
            Success = success;
        }

        public string Message { get; private set; }

        public bool Success { get; private set; }
    }
}
