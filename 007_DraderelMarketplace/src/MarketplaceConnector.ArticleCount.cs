using Draderel.Common.Database.Unicorn;

namespace Draderel.Marketplace
{
    public abstract partial class MarketplaceConnector
    {
        /// <summary>
        /// Counts the shop's articles in the Unicorn (UArtikel.GetCountAll), keeps the count in
        /// UploadedArticleCount and returns it.
        /// </summary>
        public long CheckUploadedArticleCount()
        {
            UploadedArticleCount = UArtikel.GetCountAll(unicorn, Shop);
            return UploadedArticleCount;
        }
    }
}
