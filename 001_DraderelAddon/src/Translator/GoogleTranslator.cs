using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Interface;

namespace Draderel.Addon.Translator
{
    /// <summary>
    /// Translation addon. TaskSyncArtikel only tests for this type (it keeps translation out of
    /// ApplyAddons); no shop setting switches it on, so GetAllAddons never creates it and Apply
    /// leaves the article as it is.
    /// </summary>
    public class GoogleTranslator : AddonConnector
    {
        public GoogleTranslator(UShop shop, ShopSettings shopSettings) : base(shop, shopSettings)
        {
            Name = "GoogleTranslator";
        }

        public override void Apply(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel)
        {
        }
    }
}
