using Draderel.Common.Database.Unicorn;

namespace Draderel.Marketplace.Crowdfox
{
    /// <summary>
    /// Crowdfox exchanges orders, confirmations and shipping lists as CSV files on the vendor's
    /// FTP server, in a folder per licence account and shop (see ValidateCredentials).
    /// </summary>
    public partial class CrowdfoxConnector
    {
        private const string server = "ftp.vendor.example";
        private const int port = 21;
        private const string user = "<FTP_LOGIN>";
        private const string pass = "<FTP_PASSWORD>";
        private const string orderDir = "orders";
        private const string confirmationDir = "confirmations";
        private const string shippingDir = "shipping";

        public CrowdfoxConnector(UShop shop)
            : base(shop, "Crowdfox")
        {
        }
    }
}
