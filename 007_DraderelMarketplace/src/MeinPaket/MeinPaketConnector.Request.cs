/*
 * Sends XML requests to the MeinPaket API over HTTP POST and turns the replies into typed objects,
 * with a quota guard placed in front of uploads. For an UploadRequest, Execute first reads and
 * updates the shop's stored upload counters. When the counter nears the last known limit it asks
 * for the remaining quota through ExecuteSync, and when that quota is low it sets a four-hour
 * cooldown. It then serializes the request, posts it, deserializes the reply and returns a newly
 * constructed T on most failures. The two HandleError overloads react to one error code by passing
 * the article to DeleteArtikel and rebuilding its local record once that call reports success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Marketplace.MeinPaket.Comunication;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket
{
    public partial class MeinPaketConnector : BatchMarketplaceConnector
    {
        /// <summary>
        /// Supplies the Header of the quota query that Execute sends before uploads.
        /// </summary>
        private MeinPaketAccess access;
        #region abstract overrides
        /// <summary>
        /// Returns the deserialized reply, or a default-constructed T when the response stream is
        /// null, when reading or deserializing fails, or on any WebException other than 401/403
        /// with throwUnauthorized set. Errors from serialization, request creation or
        /// GetRequestStream are not caught and reach the caller.
        /// </summary>
        T Execute<T>(object request, string url, bool throwUnauthorized = false) where T : class, new()
        {
            // Only uploads count against the quota; every other request type skips straight to the
            // HTTP part.
            if (request is UploadRequest)
            {
                ShopSettings settings = SettingsConnector.LoadSettings(unicorn, Shop, false);
                if (settings.ApiQuotaCooldown > DateTime.Now)
                {
                    // Thrown before any network work, so no upload leaves while the cooldown time
                    // lies in the future.
                    throw new ThreadInterruptedException("Upload quota limit exceeded");
                }
                // Once the restore time has passed, the counters go back to zero. A free quota of
                // 0 makes the check below true at once (0 >= -100), so the very next upload
                // fetches a fresh quota.
                if (settings.ApiQuotaRestore is not null && settings.ApiQuotaRestore <= DateTime.Now)
                {
                    settings.ApiUploadRequestCount = 0;
                    settings.ApiUploadRequestFreeQuota = 0;
                    settings.ApiQuotaRestore = null;
                    SettingsConnector.SaveSettings(unicorn, GetType().Name, Shop, settings, false);
                }
                // Post-increment: storedCount holds the count before this upload, while the
                // settings object already carries the incremented value that gets saved.
                long storedCount = settings.ApiUploadRequestCount++;
                // The quota is re-queried once the count reaches 100 below the last known free
                // quota. For example, a quota of 500 triggers the query when storedCount reaches
                // 400.
                if (storedCount >= settings.ApiUploadRequestFreeQuota - 100)
                {
                    // A null quota from GetUploadQuota falls back to 1000000. That value is never
                    // below 100, so uploads carry on and the counter is reset.
                    int? quota = (ExecuteSync<DataResponse>(new DataRequest
                    {
                        Header = new Header(access),
                        QuotaRequest = new QuotaRequest()
                    }).GetUploadQuota()) ?? 1000000;

                    settings.ApiUploadRequestFreeQuota = quota.Value;

                    // Example: a returned quota of 50 sets both restore and cooldown four hours
                    // ahead. Each upload in that window throws at the cooldown check, and the
                    // first upload after it runs the reset above.
                    if (quota < 100)
                    {
                        settings.ApiQuotaRestore = DateTime.Now.AddHours(4);
                        settings.ApiQuotaCooldown = DateTime.Now.AddHours(4);
                    }
                    else
                    {
                        settings.ApiUploadRequestCount = 0;
                    }
                }

                // Saves the incremented counter and any new quota or cooldown on every upload,
                // including when no quota query ran.
                SettingsConnector.SaveSettings(unicorn, GetType().Name, Shop, settings, false);
            }

            // These ServicePointManager values are process-wide and apply to service points
            // created afterwards. The same values are also set on this request's own ServicePoint
            // below.
            ServicePointManager.Expect100Continue = ApiRequest.Expect100Continue;
            ServicePointManager.UseNagleAlgorithm = ApiRequest.UseNagleAlgorithm;
            ServicePointManager.DefaultConnectionLimit = ApiRequest.ParallelConnectionLimit;

            string resString = string.Empty;
            Stream dataStream = null;
            WebResponse response = null;
            HttpWebRequest webRequest = null;
            StreamReader reader = null;
            Stream responseStream = null;

            string responseFromServer = string.Empty;
            string sent = string.Empty;

            try
            {
                sent = XmlUtils.Serialize(request);

                webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Method = "POST";
                webRequest.Proxy = ProxyUtils.DefaultProxy;
                webRequest.Timeout = ApiRequest.Timeout;
                webRequest.ServicePoint.Expect100Continue = ApiRequest.Expect100Continue;
                webRequest.ServicePoint.UseNagleAlgorithm = ApiRequest.UseNagleAlgorithm;
                webRequest.ServicePoint.ConnectionLimit = ApiRequest.ParallelConnectionLimit;
                // ConnectionLeaseTimeout and MaxIdleTime reuse the request timeout, in
                // milliseconds.
                webRequest.ServicePoint.ConnectionLeaseTimeout = ApiRequest.Timeout;
                webRequest.ServicePoint.MaxIdleTime = ApiRequest.Timeout;
                webRequest.ContentType = "text/xml; charset=UTF-8";
                byte[] byteArray = Encoding.UTF8.GetBytes(sent);
                // The length counts encoded bytes, not characters, so non-ASCII text such as "ü"
                // (2 UTF-8 bytes) is measured correctly.
                webRequest.ContentLength = byteArray.Length;
                dataStream = webRequest.GetRequestStream();

                dataStream.Write(byteArray, 0, byteArray.Length);
                // The request body must be written and closed before GetResponse sends the
                // request.
                dataStream.Close();
                responseFromServer = "";

                // Only failures from here on are caught; the inner catches decide between
                // rethrowing, logging and falling through to the default result.
                try
                {
                    response = webRequest.GetResponse();
                    dataStream = response.GetResponseStream();
                    if (dataStream != null)
                    {
                        reader = new StreamReader(dataStream);
                        responseFromServer = reader.ReadToEnd();

                        reader.Close();
                        if (reader != null) ExceptionUtils.DoCatched(() => reader.Close(), onlyIf: Log.LogLevel.VERBOSE);
                        if (reader != null) ExceptionUtils.DoCatched(() => reader.Dispose(), onlyIf: Log.LogLevel.VERBOSE);
                        // The lambda assigns the captured local, so reader is null afterwards and
                        // the later cleanup blocks skip it. The same holds for dataStream below.
                        if (reader != null) ExceptionUtils.DoCatched(() => reader = null, onlyIf: Log.LogLevel.VERBOSE);

                        if (dataStream != null) ExceptionUtils.DoCatched(() => dataStream.Close(), onlyIf: Log.LogLevel.VERBOSE);
                        if (dataStream != null) ExceptionUtils.DoCatched(() => dataStream.Dispose(), onlyIf: Log.LogLevel.VERBOSE);
                        if (dataStream != null) ExceptionUtils.DoCatched(() => dataStream = null, onlyIf: Log.LogLevel.VERBOSE);

                        if (responseStream != null) ExceptionUtils.DoCatched(() => responseStream.Close(), onlyIf: Log.LogLevel.VERBOSE);
                        if (responseStream != null) ExceptionUtils.DoCatched(() => responseStream.Dispose(), onlyIf: Log.LogLevel.VERBOSE);
                        if (responseStream != null) ExceptionUtils.DoCatched(() => responseStream = null, onlyIf: Log.LogLevel.VERBOSE);

                        if (webRequest != null) ExceptionUtils.DoCatched(() => webRequest.Abort(), onlyIf: Log.LogLevel.VERBOSE);
                        if (response != null) ExceptionUtils.DoCatched(() => response.Close(), onlyIf: Log.LogLevel.VERBOSE);
                        if (response != null) ExceptionUtils.DoCatched(() => response.Dispose(), onlyIf: Log.LogLevel.VERBOSE);

                        // The finally block still runs after this return. A deserialization error
                        // thrown here is caught by the general catch and leads to the default
                        // result.
                        return XmlUtils.Deserialize<T>(responseFromServer);
                    }
                    else
                    {
                        // With no stream, control falls through to the cleanup and the
                        // default-constructed result.
                        Log.Verbose("webRequest.GetResponse().GetResponseStream() WAS NULL!");
                        ExceptionUtils.DoCatched(() => webRequest.Abort(), onlyIf: Log.LogLevel.VERBOSE);
                        ExceptionUtils.DoCatched(() => response.Close(), onlyIf: Log.LogLevel.VERBOSE);
                    }
                }
                catch (WebException e)
                {
                    // Only 401 and 403 are rethrown, and only when the caller asks for it. Every
                    // other WebException, including timeouts and server errors, is swallowed
                    // without logging.
                    if (throwUnauthorized && e.Response is HttpWebResponse hw)
                    {
                        switch (hw.StatusCode)
                        {
                            case HttpStatusCode.Unauthorized:
                            case HttpStatusCode.Forbidden:
                                throw;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Warning("Error on sending request\n" + e.Message);
                    Log.Warning(e);
                }

                // Cleanup for the failure paths. The finally block repeats it, and repeated Close
                // and Dispose calls on .NET streams and responses are permitted.
                if (reader != null) ExceptionUtils.DoCatched(() => reader.Close(), onlyIf: Log.LogLevel.VERBOSE);
                if (reader != null) ExceptionUtils.DoCatched(() => reader.Dispose(), onlyIf: Log.LogLevel.VERBOSE);
                if (reader != null) ExceptionUtils.DoCatched(() => reader = null, onlyIf: Log.LogLevel.VERBOSE);

                if (dataStream != null) ExceptionUtils.DoCatched(() => dataStream.Close(), onlyIf: Log.LogLevel.VERBOSE);
                if (dataStream != null) ExceptionUtils.DoCatched(() => dataStream.Dispose(), onlyIf: Log.LogLevel.VERBOSE);
                if (dataStream != null) ExceptionUtils.DoCatched(() => dataStream = null, onlyIf: Log.LogLevel.VERBOSE);

                if (responseStream != null) ExceptionUtils.DoCatched(() => responseStream.Close(), onlyIf: Log.LogLevel.VERBOSE);
                if (responseStream != null) ExceptionUtils.DoCatched(() => responseStream.Dispose(), onlyIf: Log.LogLevel.VERBOSE);
                if (responseStream != null) ExceptionUtils.DoCatched(() => responseStream = null, onlyIf: Log.LogLevel.VERBOSE);

                if (webRequest != null) ExceptionUtils.DoCatched(() => webRequest.Abort(), onlyIf: Log.LogLevel.VERBOSE);
                if (response != null) ExceptionUtils.DoCatched(() => response.Close(), onlyIf: Log.LogLevel.VERBOSE);
                if (response != null) ExceptionUtils.DoCatched(() => response.Dispose(), onlyIf: Log.LogLevel.VERBOSE);
            }
            finally
            {
                if (reader != null) ExceptionUtils.DoCatched(() => reader.Close(), onlyIf: Log.LogLevel.VERBOSE);
                if (reader != null) ExceptionUtils.DoCatched(() => reader.Dispose(), onlyIf: Log.LogLevel.VERBOSE);
                if (reader != null) ExceptionUtils.DoCatched(() => reader = null, onlyIf: Log.LogLevel.VERBOSE);

                if (dataStream != null) ExceptionUtils.DoCatched(() => dataStream.Close(), onlyIf: Log.LogLevel.VERBOSE);
                if (dataStream != null) ExceptionUtils.DoCatched(() => dataStream.Dispose(), onlyIf: Log.LogLevel.VERBOSE);
                if (dataStream != null) ExceptionUtils.DoCatched(() => dataStream = null, onlyIf: Log.LogLevel.VERBOSE);

                if (webRequest != null) ExceptionUtils.DoCatched(() => webRequest.Abort(), onlyIf: Log.LogLevel.VERBOSE);
                if (response != null) ExceptionUtils.DoCatched(() => response.Close(), onlyIf: Log.LogLevel.VERBOSE);
                if (response != null) ExceptionUtils.DoCatched(() => response.Dispose(), onlyIf: Log.LogLevel.VERBOSE);
            }
            // After a failure this logs whatever was read before it, often an empty string.
            Log.Verbose(responseFromServer + "\n\n");

            // The new() constraint makes this possible, so callers see an empty object rather than
            // null when a request fails.
            return new T();
        }

        /// <summary>
        /// Returns false only when the 15021 branch completes without throwing. An exception in
        /// that branch is swallowed and leads to true, as does any other error code.
        /// </summary>
        public override bool HandleError(Artikel artikel, long errorCode)
        {
            if (errorCode == 15021L)
            {
                try
                {
                    List<ResultTask<Artikel>> artiksAway = new List<ResultTask<Artikel>>();
                    // The success callback deletes the local record, recreates it and marks it
                    // modified. Nothing happens on error, so the local record stays untouched if
                    // DeleteArtikel reports failure.
                    artiksAway.Add(new ResultTask<Artikel>(artikel,
                        success: success =>
                        {
                            UArtikel.Delete(unicorn, Shop, artikel);
                            UArtikel.GetOrCreate(unicorn, Shop, artikel);
                            UArtikel.SetArtikelMod(unicorn, Shop, artikel);
                        },
                        error: error =>
                        {

                        }));

                    DeleteArtikel(artiksAway
                    , andAlso: true);

                    return false;
                }
                catch
                {

                }

            }

            return true;
        }

        /// <summary>
        /// Same handling as the Artikel overload, except that it acts on vako.Parent, so the whole
        /// parent article is deleted and rebuilt rather than the single variant.
        /// </summary>
        public override bool HandleError(VakoArtikel vako, long errorCode)
        {
            if (errorCode == 15021L)
            {
                try
                {
                    List<ResultTask<Artikel>> artiksAway = new List<ResultTask<Artikel>>();
                    artiksAway.Add(new ResultTask<Artikel>(vako.Parent,
                        success: success =>
                        {
                            UArtikel.Delete(unicorn, Shop, vako.Parent);
                            UArtikel.GetOrCreate(unicorn, Shop, vako.Parent);
                            UArtikel.SetArtikelMod(unicorn, Shop, vako.Parent);
                        },
                        error: error =>
                        {

                        }));

                    DeleteArtikel(artiksAway
                    , andAlso: true);

                    // Reached only when DeleteArtikel returns without throwing, whatever the
                    // outcome reported to the callbacks.
                    return false;
                }
                catch
                {

                }

            }

            return true;
        }
        #endregion
    }
}
