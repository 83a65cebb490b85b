namespace Draderel.Common.Database.Licence
{
    /// <summary>
    /// The product a licence is for. None: no product chosen; any other value is another product
    /// than this service, which the core refuses.
    /// </summary>
    public enum LicenceType
    {
        None = 0,
        Trial = 1,
        Premium = 2,
        Enterprise = 3
    }
}
