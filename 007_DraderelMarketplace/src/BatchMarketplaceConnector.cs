/*
 * Adapts the per-item calls of MarketplaceConnector to list calls. Articles, categories and order
 * updates are each put into their own queue; a queue goes to its list method when it reaches
 * BatchSize, and the rest goes out on Flush. Parts of an article skip the queues and are wrapped
 * at once into a list of one. Each list method by default answers every task with a not-supported
 * error, so a connector overrides only the lists its marketplace handles. A list method that
 * throws passes its error to every task of that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Interface.Exceptions;

namespace Draderel.Marketplace
{
    /// <summary>
    /// Base of the connectors whose marketplace takes lists. The single-item operations of the
    /// tasks are turned into ResultTasks: articles, categories and order updates are queued and
    /// sent as a list once BatchSize of one kind are waiting, or by Flush (Finish flushes); the
    /// parts of one article (attributes, images, variants, category links) go out at once as a
    /// list of one. A connector overrides the list forms.
    /// </summary>
    public abstract class BatchMarketplaceConnector : MarketplaceConnector
    {
        /// <summary>
        /// One queue per list operation; a task stays in its queue only until Queue or Flush sends
        /// that queue.
        /// </summary>
        private readonly List<ResultTask<Artikel>> addArtikel = new List<ResultTask<Artikel>>();
        private readonly List<ResultTask<Artikel>> setArtikel = new List<ResultTask<Artikel>>();
        private readonly List<ResultTask<Artikel>> setArtikelQuick = new List<ResultTask<Artikel>>();
        private readonly List<ResultTask<Artikel>> deleteArtikel = new List<ResultTask<Artikel>>();
        private readonly List<ResultTask<Kategorie>> addKategorie = new List<ResultTask<Kategorie>>();
        private readonly List<ResultTask<Kategorie>> setKategorie = new List<ResultTask<Kategorie>>();
        private readonly List<ResultTask<Kategorie>> deleteKategorie = new List<ResultTask<Kategorie>>();
        /// <summary>
        /// These tasks report a VersandInfo on success instead of a string, so this queue goes
        /// through the generic Queue and Send overloads that take an onErrorOf selector.
        /// </summary>
        private readonly List<ResultTask<BestellVersandInfo, VersandInfo, List<ItemError>>> versendet = new List<ResultTask<BestellVersandInfo, VersandInfo, List<ItemError>>>();
        private readonly List<ResultTask<BestellungsInfo>> bezahlt = new List<ResultTask<BestellungsInfo>>();
        private readonly List<ResultTask<Storno>> storno = new List<ResultTask<Storno>>();

        protected BatchMarketplaceConnector(UShop shop, string name, params Features[] supportedFeatures)
            : base(shop, name, supportedFeatures)
        {
        }

        /// <summary>
        /// Items of one kind sent in one request.
        /// </summary>
        protected virtual int BatchSize
        {
            // A connector whose marketplace limits list sizes overrides this; with 100, the
            // hundredth queued article triggers a send of all hundred.
            get { return 100; }
        }

        /// <summary>
        /// The ItemError for an error the marketplace answered: the known error whose message the
        /// answer contains, else the answer with its code. Connectors map their own codes first.
        /// </summary>
        public virtual ItemError MapError(string method, string message, int code, object param1 = null, object param2 = null)
        {
            // When TryGetUnknownError returns null, a new error is built from the code and the
            // method-prefixed text, so method "AddArtikel" and message "timeout" give "AddArtikel:
            // timeout".
            return ItemError.TryGetUnknownError(message) ?? new ItemError(code, String.Format("{0}: {1}", method, message));
        }

        /// <summary>
        /// Sends every queue that holds tasks.
        /// </summary>
        public override void Flush()
        {
            // Sends in a fixed order: article queues first, then categories, then shipped, paid
            // and cancelled updates. Send skips the empty queues.
            Send(addArtikel, AddArtikel);
            Send(setArtikel, SetArtikel);
            Send(setArtikelQuick, SetArtikelQuick);
            Send(deleteArtikel, DeleteArtikel);
            Send(addKategorie, AddKategorie);
            Send(setKategorie, SetKategorie);
            Send(deleteKategorie, DeleteKategorie);
            // Shipping tasks have their own type, so their error callback is picked explicitly.
            Send(versendet, SetVersendet, task => task.OnError);
            Send(bezahlt, SetBezahlt);
            Send(storno, SetStorno);
        }

        private void Queue<T>(List<ResultTask<T>> queue, ResultTask<T> task, Action<List<ResultTask<T>>> send)
        {
            // A task is sent only with its whole queue, so its callbacks are not called until
            // BatchSize is reached or Flush runs.
            queue.Add(task);
            if (queue.Count >= BatchSize)
                Send(queue, send);
        }

        /// <summary>
        /// Same as above for task types other than ResultTask&lt;T&gt;; onErrorOf tells where each
        /// task's error callback is.
        /// </summary>
        private void Queue<T>(List<T> queue, T task, Action<List<T>> send, Func<T, Action<List<ItemError>>> onErrorOf)
        {
            queue.Add(task);
            if (queue.Count >= BatchSize)
                Send(queue, send, onErrorOf);
        }

        private void Send<T>(List<ResultTask<T>> queue, Action<List<ResultTask<T>>> send)
        {
            // A ResultTask<T> reports errors through its own OnError.
            Send(queue, send, task => task.OnError);
        }

        /// <summary>
        /// Sends the queued tasks as one list; when the list operation throws, every task of it
        /// gets the error.
        /// </summary>
        private void Send<T>(List<T> queue, Action<List<T>> send, Func<T, Action<List<ItemError>>> onErrorOf)
        {
            // An empty queue sends no request.
            if (queue.Count == 0)
                return;

            // The queue is copied and cleared before sending, so a task queued while the list
            // method runs lands in a fresh batch, and no task is sent twice even when the send
            // throws.
            var tasks = queue.ToList();
            queue.Clear();
            try
            {
                send(tasks);
            }
            catch (Exception ex)
            {
                Common.Logging.Log.Warning(ex);
                // An ItemException brings its own error list; any other exception is mapped using
                // the name of the list method the delegate points at, for example "SetArtikel".
                var errors = (ex as ItemException)?.Errors ?? MapError(send.Method.Name, ex).ToList();
                // Every task of the failed list gets the same error list.
                foreach (var task in tasks)
                    onErrorOf(task)(errors);
            }
        }

        /// <summary>
        /// Wraps a single item and its callbacks as the only task of a list, for the list forms
        /// that are called directly instead of queued.
        /// </summary>
        private static List<ResultTask<T>> One<T>(T item, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            return new List<ResultTask<T>> { new ResultTask<T>(item, onSuccess, onError) };
        }

        #region Single items, queued or sent as a list of one

        public override void AddArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            // The method group AddArtikel resolves to the list overload, because Queue wants an
            // action over a list of tasks; the same holds for the other queued operations below.
            Queue(addArtikel, new ResultTask<Artikel>(artikel, onSuccess, onError), AddArtikel);
        }

        public override void SetArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Queue(setArtikel, new ResultTask<Artikel>(artikel, onSuccess, onError), SetArtikel);
        }

        public override void SetArtikelQuick(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Queue(setArtikelQuick, new ResultTask<Artikel>(artikel, onSuccess, onError), SetArtikelQuick);
        }

        public override void DeleteArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Queue(deleteArtikel, new ResultTask<Artikel>(artikel, onSuccess, onError), DeleteArtikel);
        }

        public override void AddKategorie(Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Queue(addKategorie, new ResultTask<Kategorie>(kategorie, onSuccess, onError), AddKategorie);
        }

        public override void SetKategorie(Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Queue(setKategorie, new ResultTask<Kategorie>(kategorie, onSuccess, onError), SetKategorie);
        }

        public override void DeleteKategorie(Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Queue(deleteKategorie, new ResultTask<Kategorie>(kategorie, onSuccess, onError), DeleteKategorie);
        }

        public override void SetVersendet(BestellVersandInfo info, Action<VersandInfo> onSuccess, Action<List<ItemError>> onError)
        {
            // The three-type task needs the onErrorOf selector, since the shorter Queue overload
            // takes ResultTask<T> only.
            Queue(versendet, new ResultTask<BestellVersandInfo, VersandInfo, List<ItemError>>(info, onSuccess, onError), SetVersendet, task => task.OnError);
        }

        public override void SetBezahlt(BestellungsInfo info, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Queue(bezahlt, new ResultTask<BestellungsInfo>(info, onSuccess, onError), SetBezahlt);
        }

        public override void SetStorno(Storno info, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            Queue(storno, new ResultTask<Storno>(info, onSuccess, onError), SetStorno);
        }

        public override void AddCrossselling(Artikel artikel, CrossSelling crossArtikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            // The explicit type argument builds an Artikel task list for the list form, with
            // crossArtikel passed as an Artikel.
            AddCrossselling(artikel, One<Artikel>(crossArtikel, onSuccess, onError));
        }

        public override void DeleteCrossselling(Artikel artikel, CrossSelling crossArtikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            DeleteCrossselling(artikel, One<Artikel>(crossArtikel, onSuccess, onError));
        }

        public override void AddArtikelAttribut(Artikel artikel, ArtikelAttribut artikelAttribut, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            // Parts of an article bypass the queues: the list form runs now with a single task,
            // and BatchSize does not apply.
            AddArtikelAttribut(artikel, One(artikelAttribut, onSuccess, onError));
        }

        public override void SetArtikelAttribut(Artikel artikel, ArtikelAttribut artikelAttribut, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            SetArtikelAttribut(artikel, One(artikelAttribut, onSuccess, onError));
        }

        public override void DeleteArtikelAttribut(Artikel artikel, ArtikelAttribut artikelAttribut, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            DeleteArtikelAttribut(artikel, One(artikelAttribut, onSuccess, onError));
        }

        public override void AddArtikelBild(Artikel artikel, ArtikelBild artikelBild, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            AddArtikelBild(artikel, One(artikelBild, onSuccess, onError));
        }

        public override void SetArtikelBild(Artikel artikel, ArtikelBild artikelBild, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            SetArtikelBild(artikel, One(artikelBild, onSuccess, onError));
        }

        public override void DeleteArtikelBild(Artikel artikel, ArtikelBild artikelBild, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            DeleteArtikelBild(artikel, One(artikelBild, onSuccess, onError));
        }

        public override void AddVako(Artikel artikel, VakoArtikel vakoArtikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            AddVako(artikel, One(vakoArtikel, onSuccess, onError));
        }

        public override void SetVako(Artikel artikel, VakoArtikel vakoArtikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            SetVako(artikel, One(vakoArtikel, onSuccess, onError));
        }

        public override void DeleteVako(Artikel artikel, VakoArtikel vakoArtikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            DeleteVako(artikel, One(vakoArtikel, onSuccess, onError));
        }

        public override void AddVakoBild(Artikel artikel, VakoArtikel vakoArtikel, ArtikelBild artikelBild, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            AddVakoBild(artikel, vakoArtikel, One(artikelBild, onSuccess, onError));
        }

        public override void SetVakoBild(Artikel artikel, VakoArtikel vakoArtikel, ArtikelBild artikelBild, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            SetVakoBild(artikel, vakoArtikel, One(artikelBild, onSuccess, onError));
        }

        public override void DeleteVakoBild(Artikel artikel, VakoArtikel vakoArtikel, ArtikelBild artikelBild, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            DeleteVakoBild(artikel, vakoArtikel, One(artikelBild, onSuccess, onError));
        }

        public override void AddKategorieLink(Artikel artikel, Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            AddKategorieLink(artikel, One(kategorie, onSuccess, onError));
        }

        public override void DeleteKategorieLink(Artikel artikel, Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            DeleteKategorieLink(artikel, One(kategorie, onSuccess, onError));
        }

        #endregion

        #region List forms (overridden by the connectors)

        /// <summary>
        /// Reports the not-supported error to every task instead of throwing, so Send's catch is
        /// not reached and each caller hears through its own error callback.
        /// </summary>
        private void NotSupported<T>(string method, List<ResultTask<T>> tasks)
        {
            foreach (var task in tasks)
                task.OnError(NotSupported(method));
        }

        /// <summary>
        /// Unless overridden, each list form below answers every task with the not-supported error
        /// under its own name.
        /// </summary>
        public virtual void AddArtikel(List<ResultTask<Artikel>> artikelList)
        {
            NotSupported(nameof(AddArtikel), artikelList);
        }

        public virtual void SetArtikel(List<ResultTask<Artikel>> artikelList)
        {
            NotSupported(nameof(SetArtikel), artikelList);
        }

        /// <summary>
        /// Stock and price only; without a quick form the whole articles are sent.
        /// </summary>
        public virtual void SetArtikelQuick(List<ResultTask<Artikel>> artikelList)
        {
            // Overriding SetArtikel alone therefore also serves the quick-update queue.
            SetArtikel(artikelList);
        }

        public virtual void DeleteArtikel(List<ResultTask<Artikel>> artikelList)
        {
            NotSupported(nameof(DeleteArtikel), artikelList);
        }

        /// <summary>
        /// The referenced articles are the tasks; the article they belong to is passed separately.
        /// </summary>
        public virtual void AddCrossselling(Artikel artikel, List<ResultTask<Artikel>> artikelList)
        {
            NotSupported(nameof(AddCrossselling), artikelList);
        }

        public virtual void DeleteCrossselling(Artikel artikel, List<ResultTask<Artikel>> artikelList)
        {
            NotSupported(nameof(DeleteCrossselling), artikelList);
        }

        public virtual void AddArtikelAttribut(Artikel artikel, List<ResultTask<ArtikelAttribut>> attributList)
        {
            NotSupported(nameof(AddArtikelAttribut), attributList);
        }

        public virtual void SetArtikelAttribut(Artikel artikel, List<ResultTask<ArtikelAttribut>> attributList)
        {
            NotSupported(nameof(SetArtikelAttribut), attributList);
        }

        public virtual void DeleteArtikelAttribut(Artikel artikel, List<ResultTask<ArtikelAttribut>> attributList)
        {
            NotSupported(nameof(DeleteArtikelAttribut), attributList);
        }

        public virtual void AddArtikelBild(Artikel artikel, List<ResultTask<ArtikelBild>> artikelBildList)
        {
            NotSupported(nameof(AddArtikelBild), artikelBildList);
        }

        public virtual void SetArtikelBild(Artikel artikel, List<ResultTask<ArtikelBild>> artikelBildList)
        {
            NotSupported(nameof(SetArtikelBild), artikelBildList);
        }

        public virtual void DeleteArtikelBild(Artikel artikel, List<ResultTask<ArtikelBild>> artikelBildList)
        {
            NotSupported(nameof(DeleteArtikelBild), artikelBildList);
        }

        public virtual void AddVako(Artikel artikel, List<ResultTask<VakoArtikel>> vakoArtikelList)
        {
            NotSupported(nameof(AddVako), vakoArtikelList);
        }

        public virtual void SetVako(Artikel artikel, List<ResultTask<VakoArtikel>> vakoArtikelList)
        {
            NotSupported(nameof(SetVako), vakoArtikelList);
        }

        /// <summary>
        /// Stock and price of variants only; without a quick form the whole variants are sent.
        /// </summary>
        public virtual void SetVakoArtikelQuick(Artikel artikel, List<ResultTask<VakoArtikel>> vakoArtikelList)
        {
            // Overriding SetVako alone therefore also serves quick variant updates.
            SetVako(artikel, vakoArtikelList);
        }

        public virtual void DeleteVako(Artikel artikel, List<ResultTask<VakoArtikel>> vakoArtikelList)
        {
            NotSupported(nameof(DeleteVako), vakoArtikelList);
        }

        /// <summary>
        /// Variant image lists get both the owning article and the variant alongside the image
        /// tasks.
        /// </summary>
        public virtual void AddVakoBild(Artikel artikel, VakoArtikel vakoArtikel, List<ResultTask<ArtikelBild>> artikelBildList)
        {
            NotSupported(nameof(AddVakoBild), artikelBildList);
        }

        public virtual void SetVakoBild(Artikel artikel, VakoArtikel vakoArtikel, List<ResultTask<ArtikelBild>> artikelBildList)
        {
            NotSupported(nameof(SetVakoBild), artikelBildList);
        }

        public virtual void DeleteVakoBild(Artikel artikel, VakoArtikel vakoArtikel, List<ResultTask<ArtikelBild>> artikelBildList)
        {
            NotSupported(nameof(DeleteVakoBild), artikelBildList);
        }

        public virtual void AddKategorie(List<ResultTask<Kategorie>> kategorieList)
        {
            NotSupported(nameof(AddKategorie), kategorieList);
        }

        public virtual void SetKategorie(List<ResultTask<Kategorie>> kategorieList)
        {
            NotSupported(nameof(SetKategorie), kategorieList);
        }

        public virtual void DeleteKategorie(List<ResultTask<Kategorie>> kategorieList)
        {
            NotSupported(nameof(DeleteKategorie), kategorieList);
        }

        public virtual void AddKategorieLink(Artikel artikel, List<ResultTask<Kategorie>> kategorieList)
        {
            NotSupported(nameof(AddKategorieLink), kategorieList);
        }

        public virtual void DeleteKategorieLink(Artikel artikel, List<ResultTask<Kategorie>> kategorieList)
        {
            NotSupported(nameof(DeleteKategorieLink), kategorieList);
        }

        public virtual void SetVersendet(List<ResultTask<BestellVersandInfo, VersandInfo, List<ItemError>>> infos)
        {
            // Loops by hand, because the NotSupported helper takes only ResultTask<T> lists and
            // this task type has three type arguments.
            foreach (var info in infos)
                info.OnError(NotSupported(nameof(SetVersendet)));
        }

        public virtual void SetBezahlt(List<ResultTask<BestellungsInfo>> infos)
        {
            NotSupported(nameof(SetBezahlt), infos);
        }

        public virtual void SetStorno(List<ResultTask<Storno>> infos)
        {
            NotSupported(nameof(SetStorno), infos);
        }

        #endregion
    }
}
