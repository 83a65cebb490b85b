/*
 * Outcome codes for an icecat catalog lookup: no data or success.
 */
namespace Draderel.Addon.Katalogdaten.icecat
{
    public enum SuccessValue
    {
        NoData = -1,
        Success = 1
    }
}
