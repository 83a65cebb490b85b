/*
 * Outcome codes for an openEan lookup, from found through EAN errors to access limit.
 */
namespace Draderel.Addon.Katalogdaten.openEan
{
    public enum SuccessValue
    {
        Found = 0,
        NotFound = 1,
        ChecksumFehler = 2,
        EANFalsch = 3,
        EANNichtGlobal = 4,
        AccessLimit = 5
    }
}
