using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Licence;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Interface.Exceptions;

namespace Draderel.Marketplace
{
    /// <summary>
    /// Base of every marketplace connector. The tasks call the public wrappers (AdddArtikel,
    /// SettArtikel, DeleteeArtikel, ...); each runs the connector's override and routes what goes
    /// wrong to the onError callback, so a task sees every failure as a list of ItemErrors. A
    /// connector overrides the operations its marketplace offers and names them in the features
    /// it passes to the constructor; the others answer with an error.
    /// </summary>
    public abstract partial class MarketplaceConnector
    {
        /// <summary>
        /// The Unicorn and Wawi databases of the shop, connected in OnCreate and closed in
        /// OnDestroy.
        /// </summary>
        protected DatabaseConnector unicorn;
        protected DatabaseConnector wawi;

        /// <summary>
        /// Settings loaded in OnCreate: the application's, the marketplace's and the shop's (shopSettings).
        /// </summary>
        protected ApplicationSettings appSettings;
        protected MarketplaceSettings marketplaceSettings;
        protected ShopSettings shopSettings;

        /// <summary>
        /// The licence key of this installation, read in OnCreate (image uploads send it along).
        /// </summary>
        protected string licenceKey;

        protected MarketplaceConnector(UShop shop, string name, params Features[] supportedFeatures)
        {
            Shop = shop;
            Name = name;
            SupportedFeatures = new HashSet<Features>(supportedFeatures ?? new Features[0]);
            SupportedLanguages = new List<Sprache> { Sprache.Deutsch };
            SupportedWaehrungen = new List<Waehrung> { Waehrung.Euro };
            SupportedZahlungsarten = Enum.GetValues(typeof(Zahlungsart)).Cast<Zahlungsart>().ToList();
        }

        public UShop Shop { get; private set; }

        public string Name { get; private set; }

        public HashSet<Features> SupportedFeatures { get; private set; }

        public List<Sprache> SupportedLanguages { get; private set; }

        public List<Waehrung> SupportedWaehrungen { get; private set; }

        public List<Zahlungsart> SupportedZahlungsarten { get; private set; }

        public bool Supports(Features feature)
        {
            return SupportedFeatures.Contains(feature);
        }

        /// <summary>
        /// True when the connector supports at least one of the features.
        /// </summary>
        public bool SupportsSome(params Features[] features)
        {
            return features.Any(Supports);
        }

        #region Life cycle

        /// <summary>
        /// Connects to the Unicorn and the shop's Wawi database and loads the settings and the
        /// licence key. Overrides call this first and then read their own access data.
        /// </summary>
        public virtual void OnCreate()
        {
            unicorn = new DatabaseConnector();
            unicorn.Connect(new UnicornLogin());

            appSettings = unicorn.LoadSettings();
            marketplaceSettings = unicorn.LoadSettings(Shop.Marketplace);
            shopSettings = unicorn.LoadSettings(Shop, false);

            wawi = new DatabaseConnector();
            wawi.Connect(shopSettings.JtlAccess);

            licenceKey = DatabaseConnector.DoWith(licence => Draderel.Licence.Lic.GetLicence(licence), new LicenceLogin());
        }

        /// <summary>
        /// Closes the connections opened by OnCreate.
        /// </summary>
        public virtual void OnDestroy()
        {
            if (wawi != null)
                wawi.Disconnect();
            if (unicorn != null)
                unicorn.Disconnect();
        }

        /// <summary>
        /// Sends what is still queued (batch connectors); a single-item connector has nothing queued.
        /// </summary>
        public virtual void Flush()
        {
        }

        /// <summary>
        /// Called when a task run is over: waits for and sends what is still pending.
        /// </summary>
        public virtual void Finish()
        {
            Flush();
        }

        /// <summary>
        /// Called after each article of a run.
        /// </summary>
        public virtual void OnArtikelFinished()
        {
        }

        /// <summary>
        /// Checks the state of the listings on the marketplace (Features.StatusDetection).
        /// </summary>
        public virtual void CheckStatus()
        {
        }

        public virtual bool ValidateCredentials(ShopSettings shopSettings)
        {
            return shopSettings != null;
        }

        public virtual bool ValidateCredentials(object param1, object param2 = null, object param3 = null, object param4 = null)
        {
            return param1 != null;
        }

        #endregion

        #region Limits and rules

        /// <summary>
        /// Minutes an item is held back after a result before it is synced again.
        /// </summary>
        public virtual int SuppressMinutes
        {
            get { return 0; }
        }

        public virtual OrderBestätigung OrderBestätigungsMethode
        {
            get { return OrderBestätigung.BeiVersand; }
        }

        /// <summary>
        /// Articles the marketplace takes from this shop; no limit unless a connector sets one.
        /// </summary>
        public virtual long MaxArticleOnMarketplace
        {
            get { return long.MaxValue; }
        }

        /// <summary>
        /// Articles uploaded so far, as counted by CheckUploadedArticleCount and the tasks.
        /// </summary>
        public long UploadedArticleCount { get; set; }

        public virtual int MaxPicturesOnMarketplace
        {
            get { return int.MaxValue; }
        }

        /// <summary>
        /// HTML tags removed from descriptions; none by default.
        /// </summary>
        public virtual List<string> DisallowedTags
        {
            get { return new List<string>(); }
        }

        /// <summary>
        /// HTML tags kept in descriptions; null keeps all.
        /// </summary>
        public virtual List<string> OnlyAllowedTags
        {
            get { return null; }
        }

        public virtual List<ArtikelBase.Fields> AssertBase()
        {
            return new List<ArtikelBase.Fields>();
        }

        public virtual List<Artikel.ArtikelFields> AssertArtikel()
        {
            return new List<Artikel.ArtikelFields>();
        }

        public virtual List<Kategorie.Fields> AssertKategorien()
        {
            return new List<Kategorie.Fields>();
        }

        /// <summary>
        /// Whether an item that failed with the stored error code may be sent again. The tasks ask
        /// this for every stored code; true lets the item be retried.
        /// </summary>
        public virtual bool HandleError(Artikel artikel, long errorCode)
        {
            return true;
        }

        public virtual bool HandleError(VakoArtikel vako, long errorCode)
        {
            return true;
        }

        public virtual bool HandleError(Kategorie kategorie, long errorCode)
        {
            return true;
        }

        #endregion

        #region Public wrappers

        public void AdddArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(AddArtikel), onSuccess, onError, (success, error) => AddArtikel(artikel, success, error));
        }

        public void SettArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(SetArtikel), onSuccess, onError, (success, error) => SetArtikel(artikel, success, error));
        }

        public void SettArtikelQuick(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(SetArtikelQuick), onSuccess, onError, (success, error) => SetArtikelQuick(artikel, success, error));
        }

        public void DeleteeArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(DeleteArtikel), onSuccess, onError, (success, error) => DeleteArtikel(artikel, success, error));
        }

        public void AdddArtikelAttribut(Artikel artikel, ArtikelAttribut artikelAttribut, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(AddArtikelAttribut), onSuccess, onError, (success, error) => AddArtikelAttribut(artikel, artikelAttribut, success, error));
        }

        public void SettArtikelAttribut(Artikel artikel, ArtikelAttribut artikelAttribut, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(SetArtikelAttribut), onSuccess, onError, (success, error) => SetArtikelAttribut(artikel, artikelAttribut, success, error));
        }

        public void DeleteeArtikelAttribut(Artikel artikel, ArtikelAttribut artikelAttribut, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(DeleteArtikelAttribut), onSuccess, onError, (success, error) => DeleteArtikelAttribut(artikel, artikelAttribut, success, error));
        }

        public void AdddArtikelBild(Artikel artikel, ArtikelBild artikelBild, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(AddArtikelBild), onSuccess, onError, (success, error) => AddArtikelBild(artikel, artikelBild, success, error));
        }

        public void SettArtikelBild(Artikel artikel, ArtikelBild artikelBild, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(SetArtikelBild), onSuccess, onError, (success, error) => SetArtikelBild(artikel, artikelBild, success, error));
        }

        public void DeleteeArtikelBild(Artikel artikel, ArtikelBild artikelBild, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(DeleteArtikelBild), onSuccess, onError, (success, error) => DeleteArtikelBild(artikel, artikelBild, success, error));
        }

        public void AdddVako(Artikel artikel, VakoArtikel vakoArtikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(AddVako), onSuccess, onError, (success, error) => AddVako(artikel, vakoArtikel, success, error));
        }

        public void SettVako(Artikel artikel, VakoArtikel vakoArtikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(SetVako), onSuccess, onError, (success, error) => SetVako(artikel, vakoArtikel, success, error));
        }

        public void DeleteeVako(Artikel artikel, VakoArtikel vakoArtikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(DeleteVako), onSuccess, onError, (success, error) => DeleteVako(artikel, vakoArtikel, success, error));
        }

        public void AdddKategorie(Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(AddKategorie), onSuccess, onError, (success, error) => AddKategorie(kategorie, success, error));
        }

        public void SettKategorie(Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(SetKategorie), onSuccess, onError, (success, error) => SetKategorie(kategorie, success, error));
        }

        public void DeleteeKategorie(Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(DeleteKategorie), onSuccess, onError, (success, error) => DeleteKategorie(kategorie, success, error));
        }

        public void AdddKategorieLink(Artikel artikel, Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(AddKategorieLink), onSuccess, onError, (success, error) => AddKategorieLink(artikel, kategorie, success, error));
        }

        public void DeleteeKategorieLink(Artikel artikel, Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(DeleteKategorieLink), onSuccess, onError, (success, error) => DeleteKategorieLink(artikel, kategorie, success, error));
        }

        public void SettVersendet(BestellVersandInfo info, Action<VersandInfo> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(SetVersendet), onSuccess, onError, (success, error) => SetVersendet(info, success, error));
        }

        public void SettBezahlt(BestellungsInfo info, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(SetBezahlt), onSuccess, onError, (success, error) => SetBezahlt(info, success, error));
        }

        public void SettStorno(Storno storno, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(SetStorno), onSuccess, onError, (success, error) => SetStorno(storno, success, error));
        }

        public void SettAuftragsbestätigung(BestellVersandInfo info, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(SetAuftragsbestätigung), onSuccess, onError, (success, error) => SetAuftragsbestätigung(info, success, error));
        }

        public void SettFeedback(Bestellung bestellung, string feedback, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Call(nameof(SetFeedback), onSuccess, onError, (success, error) => SetFeedback(bestellung, feedback, success, error));
        }

        /// <summary>
        /// Runs an operation with callbacks that answer at most once. An exception before any
        /// answer goes to onError: an ItemException with its errors, any other as the error that
        /// MapError finds for its message. An exception thrown after the answer (in the caller's
        /// callback) is only logged.
        /// </summary>
        private void Call<T>(string method, Action<T> onSuccess, Action<List<ItemError>> onError, Action<Action<T>, Action<List<ItemError>>> operation)
        {
            bool answered = false;
            Action<T> success = result =>
            {
                answered = true;
                if (onSuccess != null)
                    onSuccess(result);
            };
            Action<List<ItemError>> error = errors =>
            {
                answered = true;
                if (onError != null)
                    onError(errors ?? new List<ItemError>());
            };

            try
            {
                operation(success, error);
            }
            catch (Exception ex)
            {
                if (answered)
                {
                    Log.Warning(ex);
                    return;
                }

                Log.Warning("{0}.{1} failed on shop {2}: {3}", Name, method, Shop != null ? Shop.Id.ToString() : "?", ex.Message);
                var itemException = ex as ItemException;
                error(itemException != null ? itemException.Errors : MapError(method, ex).ToList());
            }
        }

        /// <summary>
        /// The known error whose message the exception's message contains, else the exception
        /// itself as a technical error.
        /// </summary>
        protected virtual ItemError MapError(string method, Exception exception)
        {
            return ItemError.TryGetUnknownError(exception.Message) ?? new ItemError(exception);
        }

        /// <summary>
        /// The answer of an operation the connector does not offer.
        /// </summary>
        protected List<ItemError> NotSupported(string method)
        {
            return new ItemError(String.Format("{0} is not supported by {1}", method, Name)).ToList();
        }

        #endregion

        #region Operations (overridden by the connectors)

        public virtual void AddArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(AddArtikel)));
        }

        public virtual void SetArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(SetArtikel)));
        }

        /// <summary>
        /// Stock and price only; a connector without a quick form sends the whole article.
        /// </summary>
        public virtual void SetArtikelQuick(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            SetArtikel(artikel, onSuccess, onError);
        }

        public virtual void DeleteArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(DeleteArtikel)));
        }

        public virtual void AddCrossselling(Artikel artikel, CrossSelling crossArtikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(AddCrossselling)));
        }

        public virtual void DeleteCrossselling(Artikel artikel, CrossSelling crossArtikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(DeleteCrossselling)));
        }

        public virtual void AddArtikelAttribut(Artikel artikel, ArtikelAttribut artikelAttribut, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(AddArtikelAttribut)));
        }

        public virtual void SetArtikelAttribut(Artikel artikel, ArtikelAttribut artikelAttribut, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(SetArtikelAttribut)));
        }

        public virtual void DeleteArtikelAttribut(Artikel artikel, ArtikelAttribut artikelAttribut, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(DeleteArtikelAttribut)));
        }

        public virtual void AddArtikelBild(Artikel artikel, ArtikelBild artikelBild, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(AddArtikelBild)));
        }

        public virtual void SetArtikelBild(Artikel artikel, ArtikelBild artikelBild, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(SetArtikelBild)));
        }

        public virtual void DeleteArtikelBild(Artikel artikel, ArtikelBild artikelBild, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(DeleteArtikelBild)));
        }

        public virtual void AddVako(Artikel artikel, VakoArtikel vakoArtikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(AddVako)));
        }

        public virtual void SetVako(Artikel artikel, VakoArtikel vakoArtikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(SetVako)));
        }

        public virtual void DeleteVako(Artikel artikel, VakoArtikel vakoArtikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(DeleteVako)));
        }

        public virtual void AddVakoBild(Artikel artikel, VakoArtikel vakoArtikel, ArtikelBild artikelBild, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(AddVakoBild)));
        }

        public virtual void SetVakoBild(Artikel artikel, VakoArtikel vakoArtikel, ArtikelBild artikelBild, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(SetVakoBild)));
        }

        public virtual void DeleteVakoBild(Artikel artikel, VakoArtikel vakoArtikel, ArtikelBild artikelBild, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(DeleteVakoBild)));
        }

        public virtual void AddKategorie(Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(AddKategorie)));
        }

        public virtual void SetKategorie(Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(SetKategorie)));
        }

        public virtual void DeleteKategorie(Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(DeleteKategorie)));
        }

        public virtual void AddKategorieLink(Artikel artikel, Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(AddKategorieLink)));
        }

        public virtual void DeleteKategorieLink(Artikel artikel, Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(DeleteKategorieLink)));
        }

        public virtual void SetVersendet(BestellVersandInfo info, Action<VersandInfo> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(SetVersendet)));
        }

        public virtual void SetBezahlt(BestellungsInfo info, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(SetBezahlt)));
        }

        public virtual void SetStorno(Storno info, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(SetStorno)));
        }

        public virtual void SetAuftragsbestätigung(BestellVersandInfo info, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(SetAuftragsbestätigung)));
        }

        /// <summary>
        /// Marks the order as being processed by a logistics partner.
        /// </summary>
        public virtual void SetInLogistics(BestellVersandInfo info, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(SetInLogistics)));
        }

        public virtual void SetFeedback(Bestellung bestellung, string feedback, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            onError(NotSupported(nameof(SetFeedback)));
        }

        /// <summary>
        /// Every article listed on the marketplace; none by default.
        /// </summary>
        public virtual void GetArtikel(Action<Artikel> onArtikel, bool reverse)
        {
        }

        /// <summary>
        /// The marketplace's listing of the article, or null when it has none.
        /// </summary>
        public virtual Artikel GetArtikel(Artikel artikel)
        {
            return null;
        }

        /// <summary>
        /// Every category on the marketplace; none by default.
        /// </summary>
        public virtual void GetKategorie(Action<Kategorie> onKategorie, bool reverse = false)
        {
        }

        /// <summary>
        /// The marketplace's category of the same name (case ignored) under the same parent
        /// ShopId, or null when there is none.
        /// </summary>
        public virtual Kategorie GetKategorie(Kategorie kategorie)
        {
            Kategorie found = null;
            GetKategorie(candidate =>
            {
                if (found == null && candidate != null && kategorie != null
                    && String.Equals(candidate.Name, kategorie.Name, StringComparison.OrdinalIgnoreCase)
                    && String.Equals(ParentShopId(candidate), ParentShopId(kategorie)))
                {
                    found = candidate;
                }
            });
            return found;
        }

        private static string ParentShopId(Kategorie kategorie)
        {
            return kategorie.OberKategorie != null ? kategorie.OberKategorie.ShopId ?? String.Empty : String.Empty;
        }

        /// <summary>
        /// Orders waiting on the marketplace; none by default.
        /// </summary>
        public virtual List<Bestellung> Bestellungen
        {
            get { return new List<Bestellung>(); }
        }

        /// <summary>
        /// Cancellations of the last days; none by default.
        /// </summary>
        public virtual List<Storno> GetStorno(int days)
        {
            return new List<Storno>();
        }

        /// <summary>
        /// The marketplace's shipping classes, which the Wawi's are mapped to; none by default.
        /// </summary>
        public virtual List<string> VersandKlassen
        {
            get { return new List<string>(); }
        }

        #endregion
    }
}
