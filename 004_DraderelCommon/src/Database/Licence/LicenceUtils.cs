namespace Draderel.Common.Database.Licence
{
    public static class LicenceUtils
    {
        /// <summary>
        /// The message the core fails with when the licence is for another product.
        /// </summary>
        public static string GetExitMessage(ULicence licence)
        {
            return string.Format("The licence is for the product {0}, not for this service. Please select {1}, {2} or {3}.",
                licence == null ? LicenceType.None : licence.LicenceType, LicenceType.Trial, LicenceType.Premium, LicenceType.Enterprise);
        }
    }
}
