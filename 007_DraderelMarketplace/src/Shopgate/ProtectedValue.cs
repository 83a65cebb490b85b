namespace Draderel.Marketplace.Shopgate
{
    /// <summary>
    /// A form value that is sent without URL encoding (control characters stripped, FixEncode
    /// applied), e.g. a label the shop shows as written.
    /// </summary>
    public class ProtectedValue
    {
        public ProtectedValue(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    /// <summary>
    /// A form value that is sent exactly as given, e.g. an attribute name or value.
    /// </summary>
    public class EncodeProtectedValue
    {
        public EncodeProtectedValue(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }
}
