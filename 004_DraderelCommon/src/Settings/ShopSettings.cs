/*
 * Exposes one shop's settings as typed properties grouped by concern: shop and sync state, article
 * export, orders, debtor accounts, default shipping tiers, logistics and add-ons. Static helpers
 * load a shop's settings through SettingsConnector. Update loads the settings, lets a delegate
 * change the instance and then saves it under a user name, in that order. Each getter reads
 * through a SettingsBase helper picked by type, with its argument as fallback. View returns a
 * typed Access object over a named group of the same data, and To presents the whole instance as a
 * derived settings class.
 */
using System;
using System.Collections.Generic;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings.Access;
using Draderel.Interface;

namespace Draderel.Common.Settings
{
    /// <summary>
    /// Settings of one shop (rows of tEinstellungenShop). The marketplace-specific classes in
    /// Settings.Shops derive from it and read the same data (see To). The Wawi access, the
    /// marketplace access and the feedback texts are groups of the same data.
    /// </summary>
    public class ShopSettings : SettingsBase
    {
        /// <summary>
        /// Passes "Shop" as the group name to SettingsBase, just as ApplicationSettings passes
        /// "Application".
        /// </summary>
        public ShopSettings()
            : base("Shop")
        {
        }

        /// <summary>
        /// Members take the implicit values 0 to 3, and Never is the getter's fallback. Adding a
        /// member anywhere but at the end changes the values of the members after it; the same
        /// holds for the enums below.
        /// </summary>
        public enum CompleteUpdateIntervallEnum
        {
            Never,
            Weekly,
            Monthly,
            Quarterly,
        }

        /// <summary>
        /// Default is the fallback of UseMarketplaceOrderIdStrategy.
        /// </summary>
        public enum UseMarketplaceOrderIdStrategyEnum
        {
            Default,
            PrefixWithMarketplaceCustomerId,
            AMPERSAND,
        }

        /// <summary>
        /// Unsupported is the fallback of KonfigartikelMode.
        /// </summary>
        public enum KonfigartikelModeEnum
        {
            Unsupported,
            FallbackArticle,
        }

        /// <summary>
        /// Auto is the fallback of BestellungArt.
        /// </summary>
        public enum BestellungArtEnum
        {
            Auto,
            Manual,
        }

        #region static
        /// <summary>
        /// Delegates straight to SettingsConnector for this shop, with no further work.
        /// </summary>
        public static ShopSettings Load(DatabaseConnector unicorn, UShop shop)
        {
            return SettingsConnector.LoadSettings(unicorn, shop);
        }

        /// <summary>
        /// Loads the shop's settings afresh on every call, as Load does.
        /// </summary>
        public static ShopSettings Singelton(DatabaseConnector unicorn, UShop shop, bool setPoolingFalse)
        {
            // setPoolingFalse is handed straight to the connector; its effect is decided there.
            return SettingsConnector.LoadSettings(unicorn, shop, setPoolingFalse);
        }

        /// <summary>
        /// Loads the shop's settings, applies the change and saves them as the given user.
        /// </summary>
        public static void Update(DatabaseConnector unicorn, UShop shop, string user, Action<ShopSettings> update)
        {
            var settings = SettingsConnector.LoadSettings(unicorn, shop);
            // The delegate changes the loaded instance in place. If it throws, SaveSettings is
            // never reached and nothing is stored.
            update(settings);
            // The user name is passed along with the changed settings.
            SettingsConnector.SaveSettings(unicorn, user, shop, settings);
        }
        #endregion

        /// <summary>
        /// This shop's settings as the marketplace-specific class T, on the same data.
        /// </summary>
        public T To<T>() where T : ShopSettings, new()
        {
            // The new() constraint requires T to have a parameterless constructor, as the
            // constructor of this class provides.
            return ViewAs<T>();
        }

        #region Access
        /// <summary>
        /// JtlAccess and CylatroAccess both use the group key "JtlAccess", so both read and write
        /// the same values; renaming that key means changing both lines.
        /// </summary>
        public JTLAccess JtlAccess => View<JTLAccess>("JtlAccess");

        /// <summary>
        /// The Wawi database access seen as its base class: the same group as JtlAccess.
        /// </summary>
        public CylatroAccess CylatroAccess => View<CylatroAccess>("JtlAccess");

        /// <summary>
        /// The global:: path is needed because inside this class the name Access refers to this
        /// property, which hides the Access namespace and class. Access and FeedbackSettings are
        /// both typed as the base class, over the groups "Access" and "Feedback".
        /// </summary>
        public global::Draderel.Common.Settings.Access.Access Access => View<global::Draderel.Common.Settings.Access.Access>("Access");

        public global::Draderel.Common.Settings.Access.Access FeedbackSettings => View<global::Draderel.Common.Settings.Access.Access>("Feedback");
        #endregion

        #region Shop
        public bool ShopAktiv { get => GetBool(); set => Set(value); }
        public bool SyncArtikel { get => GetBool(); set => Set(value); }
        public bool SyncKategorien { get => GetBool(); set => Set(value); }
        public bool UsePlayground { get => GetBool(); set => Set(value); }
        public bool PortalWizard { get => GetBool(); set => Set(value); }
        public string ShopName { get => GetString(); set => SetString(value); }
        /// <summary>
        /// The failure counters and the ...ShopWasActiveBefore flags below are plain stored values;
        /// no member here changes one when another changes.
        /// </summary>
        public int APIWawiVersionFailureCount { get => GetInt(); set => Set(value); }
        public int WawiVersionFailureCount { get => GetInt(); set => Set(value); }
        public long WawiCredentialFailureCount { get => GetLong(); set => Set(value); }
        public long MarketCredentialFailureCount { get => GetLong(); set => Set(value); }
        public bool APIVersionFailureShopWasActiveBefore { get => GetBool(); set => Set(value); }
        public bool VersionFailureShopWasActiveBefore { get => GetBool(); set => Set(value); }
        public bool CredentialFailureShopWasActiveBefore { get => GetBool(); set => Set(value); }
        /// <summary>
        /// Falls back to true, the only flag in this region that does.
        /// </summary>
        public bool UseWarenwirtschaft { get => GetBool(true); set => Set(value); }
        public bool ApiMode { get => GetBool(); set => Set(value); }
        public string Username { get => GetString(); set => SetString(value); }
        public DateTime Created { get => GetDate(); set => Set(value); }
        public bool SyncStock { get => GetBool(); set => Set(value); }
        public bool SyncCategorie { get => GetBool(); set => Set(value); }
        public bool SyncVariation { get => GetBool(); set => Set(value); }
        public bool SyncShippingCosts { get => GetBool(); set => Set(value); }
        public bool SyncArtikelSpecifics { get => GetBool(); set => Set(value); }
        public bool SyncOrder { get => GetBool(); set => Set(value); }
        public bool SyncPrio { get => GetBool(); set => Set(value); }
        public bool AddAttributesToVariationChildren { get => GetBool(); set => Set(value); }
        public bool DetectGhosts { get => GetBool(); set => Set(value); }
        public bool SearchNewArtikel { get => GetBool(); set => Set(value); }
        public DateTime LastSearchNewArtikel { get => GetDate(); set => Set(value); }
        public int ActiveEveryXTask { get => GetInt(); set => Set(value); }
        /// <summary>
        /// These sync values live in the Shop group and are separate from the entries of the same
        /// names in ApplicationSettings.
        /// </summary>
        public long ArticleSyncActive { get => GetLong(); set => Set(value); }
        public long StockSyncActive { get => GetLong(); set => Set(value); }
        public long CategorieSyncActive { get => GetLong(); set => Set(value); }
        public long OrderSyncActive { get => GetLong(); set => Set(value); }
        public long ArtikelSpecificsActive { get => GetLong(); set => Set(value); }
        public DateTime LastFullSync { get => GetDate(); set => Set(value); }
        public DateTime LastStockSync { get => GetDate(); set => Set(value); }
        public DateTime LastSpecificsSync { get => GetDate(); set => Set(value); }
        public int LazyInactive { get => GetInt(); set => Set(value); }
        public int StockSyncIntervalInMinutes { get => GetInt(); set => Set(value); }
        public long RreshcheduleArtikelAfterSecondsWithoutUpdate { get => GetLong(); set => Set(value); }
        public string CompleteUpdateTimeSpans { get => GetString(); set => SetString(value); }
        /// <summary>
        /// Falls back to Never when nothing is stored.
        /// </summary>
        public CompleteUpdateIntervallEnum CompleteUpdateIntervall { get => GetEnum(CompleteUpdateIntervallEnum.Never); set => SetEnum(value); }
        /// <summary>
        /// Uses the nullable helper, so an unset value can be told apart from a stored date.
        /// ApiQuotaRestore does the same, while ApiQuotaCooldown uses the plain date helper.
        /// </summary>
        public DateTime? NextCompleteUpdate { get => GetNullableDate(); set => Set(value); }
        public string LazyTimeSpans { get => GetString(); set => SetString(value); }
        public DateTime LastPurged { get => GetDate(); set => Set(value); }
        public long ArtikelSyncCooldown { get => GetLong(); set => Set(value); }
        public DateTime? ApiQuotaRestore { get => GetNullableDate(); set => Set(value); }
        public DateTime ApiQuotaCooldown { get => GetDate(); set => Set(value); }
        public long ApiUploadRequestCount { get => GetLong(); set => Set(value); }
        public long ApiUploadRequestFreeQuota { get => GetLong(); set => Set(value); }
        /// <summary>
        /// Read without a fallback value, unlike the collections that get an empty instance.
        /// </summary>
        public Sprache Language { get => GetObject<Sprache>(); set => SetObject(value); }
        #endregion

        #region Artikel
        public bool ForceEmulatedVakos { get => GetBool(); set => Set(value); }
        public bool UseKategorieSort { get => GetBool(); set => Set(value); }
        public bool InheritAttributeToParent { get => GetBool(); set => Set(value); }
        /// <summary>
        /// Separate from the RemoveTransparency entry in ApplicationSettings, which belongs to the
        /// Application group.
        /// </summary>
        public bool RemoveTransparency { get => GetBool(); set => Set(value); }
        public bool NoVakoChildListing { get => GetBool(); set => Set(value); }
        public bool NoVakoChildListingDescAdd { get => GetBool(); set => Set(value); }
        public bool ForceSerial { get => GetBool(); set => Set(value); }
        public bool NoUvp { get => GetBool(); set => Set(value); }
        public bool NoIsbn { get => GetBool(); set => Set(value); }
        public bool NoEan { get => GetBool(); set => Set(value); }
        public bool NoHan { get => GetBool(); set => Set(value); }
        public bool NoUpc { get => GetBool(); set => Set(value); }
        public bool NoHersteller { get => GetBool(); set => Set(value); }
        public bool NoTaric { get => GetBool(); set => Set(value); }
        public bool NoHerkunftsland { get => GetBool(); set => Set(value); }
        public bool NoErscheinungsdatum { get => GetBool(); set => Set(value); }
        public bool NoHtml { get => GetBool(); set => Set(value); }
        public bool NoMeta { get => GetBool(); set => Set(value); }
        public bool FindUrlInDesc { get => GetBool(); set => Set(value); }
        public bool UseUpcInsteadEan { get => GetBool(); set => Set(value); }
        /// <summary>
        /// Same name as the ShopInsteadOfTrigger entry in ApplicationSettings, but stored for this
        /// shop only.
        /// </summary>
        public long ShopInsteadOfTrigger { get => GetLong(); set => Set(value); }
        public long RootKategorie { get => GetLong(); set => Set(value); }
        public long ArticleDetailsFromShop { get => GetLong(); set => Set(value); }
        public long MaximumStock { get => GetLong(); set => Set(value); }
        public long NoStockPolicyDefaultStock { get => GetLong(); set => Set(value); }
        public long DeliveryTimeShopAddition { get => GetLong(); set => Set(value); }
        public bool TextSpinning { get => GetBool(); set => Set(value); }
        public long PreisAusKundengruppe { get => GetLong(); set => Set(value); }
        /// <summary>
        /// Falls back to Unsupported.
        /// </summary>
        public KonfigartikelModeEnum KonfigartikelMode { get => GetEnum(KonfigartikelModeEnum.Unsupported); set => SetEnum(value); }
        /// <summary>
        /// Both mappings fall back to a new empty dictionary, so an unset entry reads as empty.
        /// </summary>
        public Dictionary<string, string> AttributMapping { get => GetObject(new Dictionary<string, string>()); set => SetObject(value); }
        public Dictionary<string, string> VakoNameMapping { get => GetObject(new Dictionary<string, string>()); set => SetObject(value); }
        public string CrosssellingTitle { get => GetString(); set => SetString(value); }
        public string FallbackPortalId { get => GetString(); set => SetString(value); }
        #endregion

        #region Bestellungen
        public bool ZahlungUebernehmen { get => GetBool(); set => Set(value); }
        public bool ZahlungsartNichtAendern { get => GetBool(); set => Set(value); }
        public bool UseMarketplaceOrderId { get => GetBool(); set => Set(value); }
        public bool UseMarketplaceCustomerId { get => GetBool(); set => Set(value); }
        public bool UseBestellHinweisInsteadOfAnmerkung { get => GetBool(); set => Set(value); }
        public bool UseJTLWorkflow { get => GetBool(); set => Set(value); }
        public bool FeedbackEnabled { get => GetBool(); set => Set(value); }
        /// <summary>
        /// These two enums fall back to Default and Auto.
        /// </summary>
        public UseMarketplaceOrderIdStrategyEnum UseMarketplaceOrderIdStrategy { get => GetEnum(UseMarketplaceOrderIdStrategyEnum.Default); set => SetEnum(value); }
        public BestellungArtEnum BestellungArt { get => GetEnum(BestellungArtEnum.Auto); set => SetEnum(value); }
        public bool AutoStornoOnStockout { get => GetBool(); set => Set(value); }
        /// <summary>
        /// Falls back to 30.
        /// </summary>
        public int BestellungZeitraum { get => GetInt(30); set => Set(value); }
        public long OrderAsShop { get => GetLong(); set => Set(value); }
        public long OrderColor { get => GetLong(); set => Set(value); }
        public long NeukundenKundengruppe { get => GetLong(); set => Set(value); }
        public bool UseZahlungsartFromMarketplace { get => GetBool(); set => Set(value); }
        public int Zahlungsart { get => GetInt(); set => Set(value); }
        /// <summary>
        /// Read without a fallback value, unlike the dictionaries and lists that get an empty
        /// instance.
        /// </summary>
        public List<ZahlungsartEinstellung> ZahlungsartEinstellungen { get => GetObject<List<ZahlungsartEinstellung>>(); set => SetObject(value); }
        public string JTLWorkflowAssemblyPath { get => GetString(); set => SetString(value); }
        #endregion

        #region Debitoren
        public bool DebitorActive { get => GetBool(); set => Set(value); }
        /// <summary>
        /// Both methods are plain ints with no enum attached here, so the meaning of each number is
        /// defined where they are used.
        /// </summary>
        public int DebitorMethod { get => GetInt(); set => Set(value); }
        public int DebitorSammelkontenMethod { get => GetInt(); set => Set(value); }
        public string DebitorFestesSammelkonto { get => GetString(); set => SetString(value); }
        /// <summary>
        /// Falls back to a new empty dictionary.
        /// </summary>
        public Dictionary<string, string> DebitorSammelkontenZahlungsarten { get => GetObject(new Dictionary<string, string>()); set => SetObject(value); }
        /// <summary>
        /// One entry for each letter A to Z plus one for Other, 27 in all, each stored under its
        /// own property.
        /// </summary>
        public string DebitorSammelkontenNachname_A { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_B { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_C { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_D { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_E { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_F { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_G { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_H { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_I { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_J { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_K { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_L { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_M { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_N { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_O { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_P { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_Q { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_R { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_S { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_T { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_U { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_V { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_W { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_X { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_Y { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_Z { get => GetString(); set => SetString(value); }
        public string DebitorSammelkontenNachname_Other { get => GetString(); set => SetString(value); }
        #endregion

        #region Versand
        /// <summary>
        /// DefaultShipping is one long. It is followed by five tiers for each of the region codes
        /// De, Au, Ch, Eu and Wo: each tier pairs a double UpTo limit with a long value. That makes
        /// 25 tiers and 50 properties, each of which reads as 0 when unset.
        /// </summary>
        public long DefaultShipping { get => GetLong(); set => Set(value); }
        public double DefaultShippingDe1UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingDe1 { get => GetLong(); set => Set(value); }
        public double DefaultShippingDe2UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingDe2 { get => GetLong(); set => Set(value); }
        public double DefaultShippingDe3UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingDe3 { get => GetLong(); set => Set(value); }
        public double DefaultShippingDe4UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingDe4 { get => GetLong(); set => Set(value); }
        public double DefaultShippingDe5UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingDe5 { get => GetLong(); set => Set(value); }
        public double DefaultShippingAu1UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingAu1 { get => GetLong(); set => Set(value); }
        public double DefaultShippingAu2UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingAu2 { get => GetLong(); set => Set(value); }
        public double DefaultShippingAu3UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingAu3 { get => GetLong(); set => Set(value); }
        public double DefaultShippingAu4UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingAu4 { get => GetLong(); set => Set(value); }
        public double DefaultShippingAu5UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingAu5 { get => GetLong(); set => Set(value); }
        public double DefaultShippingCh1UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingCh1 { get => GetLong(); set => Set(value); }
        public double DefaultShippingCh2UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingCh2 { get => GetLong(); set => Set(value); }
        public double DefaultShippingCh3UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingCh3 { get => GetLong(); set => Set(value); }
        public double DefaultShippingCh4UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingCh4 { get => GetLong(); set => Set(value); }
        public double DefaultShippingCh5UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingCh5 { get => GetLong(); set => Set(value); }
        public double DefaultShippingEu1UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingEu1 { get => GetLong(); set => Set(value); }
        public double DefaultShippingEu2UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingEu2 { get => GetLong(); set => Set(value); }
        public double DefaultShippingEu3UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingEu3 { get => GetLong(); set => Set(value); }
        public double DefaultShippingEu4UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingEu4 { get => GetLong(); set => Set(value); }
        public double DefaultShippingEu5UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingEu5 { get => GetLong(); set => Set(value); }
        public double DefaultShippingWo1UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingWo1 { get => GetLong(); set => Set(value); }
        public double DefaultShippingWo2UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingWo2 { get => GetLong(); set => Set(value); }
        public double DefaultShippingWo3UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingWo3 { get => GetLong(); set => Set(value); }
        public double DefaultShippingWo4UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingWo4 { get => GetLong(); set => Set(value); }
        public double DefaultShippingWo5UpTo { get => GetDouble(); set => Set(value); }
        public long DefaultShippingWo5 { get => GetLong(); set => Set(value); }
        #endregion

        #region Logistican
        public bool LogisticanConsiderWorkstation { get => GetBool(); set => Set(value); }
        /// <summary>
        /// Falls back to a new empty list.
        /// </summary>
        public List<string> LogisticanAllowedLogistiker { get => GetObject(new List<string>()); set => SetObject(value); }
        #endregion

        #region Addons
        public bool BenachrichtigungActive { get => GetBool(); set => Set(value); }
        /// <summary>
        /// The fallback is computed on each read as one month before the current local time, so an
        /// unset value moves with the clock. AddMonths clamps the day to the last day of a shorter
        /// month.
        /// </summary>
        public DateTime BenachrichtigungActiveSince { get => GetDate(DateTime.Now.AddMonths(-1)); set => Set(value); }
        public bool BenachrichtigungUseSms { get => GetBool(); set => Set(value); }
        public bool BenachrichtigungUseEMail { get => GetBool(); set => Set(value); }
        public bool AdressvalidiererActive { get => GetBool(); set => Set(value); }
        public bool Katalogdaten { get => GetBool(); set => Set(value); }
        /// <summary>
        /// The only double outside the shipping tiers.
        /// </summary>
        public double DifferenceLimit { get => GetDouble(); set => Set(value); }
        public string BenachrichtigungSmsAbsender { get => GetString(); set => SetString(value); }
        public string SMSTradeApiKey { get => GetString(); set => SetString(value); }
        /// <summary>
        /// The add-on update intervals and last-check times are strings, unlike the DateTime values
        /// elsewhere in this class. Any parsing of them happens where they are read.
        /// </summary>
        public string CodecheckUpdateIntervall { get => GetString(); set => SetString(value); }
        public string CodecheckLastCheck { get => GetString(); set => SetString(value); }
        public string IcecatFullUsername { get => GetString(); set => SetString(value); }
        public string IcecatFullPassword { get => GetString(); set => SetString(value); }
        public string IcecatPreferedLanguage { get => GetString(); set => SetString(value); }
        public string IcecatUpdateIntervall { get => GetString(); set => SetString(value); }
        public string IcecatLastCheck { get => GetString(); set => SetString(value); }
        public string OpenEanUpdateIntervall { get => GetString(); set => SetString(value); }
        public string OpenEanLastCheck { get => GetString(); set => SetString(value); }
        public string UnicornEanUpdateIntervall { get => GetString(); set => SetString(value); }
        public string UnicornEanLastCheck { get => GetString(); set => SetString(value); }
        #endregion
    }
}
