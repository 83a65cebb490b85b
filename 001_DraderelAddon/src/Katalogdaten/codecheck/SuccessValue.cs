/*
 * Outcome codes for a codecheck catalog lookup: no data or success.
 */
namespace Draderel.Addon.Katalogdaten.codecheck
{
    public enum SuccessValue
    {
        NoData = -1,
        Success = 1
    }
}
