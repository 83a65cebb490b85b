/*
 * Sends a same-day delivery notice to a customer by text message and records it with a backend
 * server. Send loads the shop settings and company data, renders the message templates through
 * generateText until one fits a length limit, and reserves the message with ReserveSMS. It then
 * sends the message through the gateway client and reports the gateway's reply with UpdateSMS.
 * ReserveSMS and UpdateSMS build the same request envelope: two hashed keys from a random nonce
 * plus an encrypted form payload. The calls must run in the order reserve, send, update, because
 * the update carries both the reservation id and the gateway's reply.
 */
#region

using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Draderel.Addon.de.smstrade.gateway;
using Draderel.Addon.Katalogdaten.unicornEAN.Response;
using Crypter = Draderel.Common.Crypter;
using Draderel.Common.Database;
using Draderel.Common.Database.Licence;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Exchange;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Licence;
using Draderel.Utils;
using Draderel.Wawi;
using Draderel.Wawi.JTL.Table;
using TFirma = Draderel.Wawi.JTL.NewTable.TFirma;

#endregion

namespace Draderel.Addon.Benachrichtigungen.Carrier
{
    public static class SMS
    {
        /// <summary>
        /// Backend endpoint that receives both the reserveSMS and the updateSMS requests.
        /// </summary>
        private const string Url = "http://storage.smsbackend.example/api.php";

        /// <summary>
        /// Salt appended to a hash before it is hashed again. ReserveSMS uses the same salt to
        /// check the key in the server's answer.
        /// </summary>
        private const string Md5add = "YOUR_MD5_SALT";

        /// <summary>
        /// Credential placed inside the encrypted payload as the authentification field of every
        /// backend request.
        /// </summary>
        private const string Auth = "YOUR_AUTH_TOKEN";
        /// <summary>
        /// Static and mutable: each Send call overwrites it from the shop settings before the
        /// gateway call reads it. All callers share this one value.
        /// </summary>
        private static string ApiKey = "YOUR_SMSTRADE_API_KEY";

        /// <summary>
        ///     Sendet eine SMS bei erfolgreicher Übernahme
        /// </summary>
        /// <param name="sending">Benachrichtigungsdaten</param>
        /// <param name="shop">UShop</param>
        public static bool Send(Sending sending, UShop shop)
        {
            // Absender
            string from = "Unicorn 2";
            // The company name and URL stay empty if no company row is found. The sender override
            // and the FIRMA and URL placeholders then do nothing.
            string firmaName = string.Empty;
            string firmaUrl = string.Empty;

            // SMS-Nachricht
            string sms = string.Empty;
            // Assigned inside the inner lambda. It is read there to look up the company row by its
            // Company id.
            JTLAccess jtlAccess = null;

            // Einstellungen
            DatabaseConnector.DoWith(
                unicorn =>
                {
                    // Opens the merchandise-management connection inside the add-on's own
                    // connection. That connection's access data comes from the same shop settings
                    // as the outer lookup.
                    DatabaseConnector.DoWith(
                        wawi =>
                        {
                            // A null sender in the settings keeps the default. The API key is
                            // taken as stored, even if it is null.
                            ShopSettings settings = SettingsConnector.LoadSettings(unicorn,shop);
                            from = settings.BenachrichtigungSmsAbsender ?? from;
                            ApiKey = settings.SMSTradeApiKey;
                            // Settings are loaded again here only to read the JtlAccess value. It
                            // is the same access data passed as the connection argument of the
                            // enclosing DoWith.
                            jtlAccess = SettingsConnector.LoadSettings(unicorn, shop).JtlAccess;

                            // Returns the first company whose ID matches the configured company,
                            // or null if none matches.
                            TFirma firma =
                                wawi.Select<TFirma>()
                                    .Where(TFirma.Columns.ID, jtlAccess.Company)
                                    .ExecuteFirst();
                            // A missing company row leaves the name and URL empty instead of
                            // failing.
                            if (firma != null)
                            {
                                firmaName = firma.Name;
                                firmaUrl = firma.WWW;
                            }
                        }, SettingsConnector.LoadSettings(unicorn, shop).JtlAccess);
                }, new UnicornLogin());

            // Absender besonderheiten
            if (from.Equals("Unicorn 2") && firmaName.Length > 0 && firmaName.Length <= 11)
            {
                // The company name replaces the sender only if the sender is still the built-in
                // default and the name has 1 to 11 characters. For example, "Muster GmbH" (11
                // characters) becomes the sender, and a 12-character name keeps the default.
                from = firmaName;
            }

            // Grösse der SMS
            foreach (string msgtext in msgtexte)
            {
                // Each template is rendered afresh, so a later pass repeats the placeholder
                // substitution and any tracking-link request.
                string answer = generateText(msgtext, sending, firmaName, firmaUrl);

                if (TextUtils.HasContent(answer) && answer.Length < 320)
                {
                    sms = answer;
                    break;
                }
            }

            // Second pass, reached only if no template fits under 320. It relaxes the limit to
            // under 480 characters.
            if (!TextUtils.HasContent(sms))
            {
                foreach (string msgtext in msgtexte)
                {
                    string answer = generateText(msgtext, sending, firmaName, firmaUrl);

                    if (TextUtils.HasContent(answer) && answer.Length < 480)
                    {
                        sms = answer;
                        break;
                    }
                }
            }

            // Third and last pass, with the limit under 640. If nothing fits here either, sms
            // stays empty and Send returns false without contacting any server.
            if (!TextUtils.HasContent(sms))
            {
                foreach (string msgtext in msgtexte)
                {
                    string answer = generateText(msgtext, sending, firmaName, firmaUrl);

                    if (TextUtils.HasContent(answer) && answer.Length < 640)
                    {
                        sms = answer;
                        break;
                    }
                }
            }

            // Sending starts only once a text was chosen. All later steps depend on the
            // reservation succeeding.
            if (TextUtils.HasContent(sms))
            {
                // SMS vorbereiten
                string id = ReserveSMS(
                    sending.Kunde.Mobil,
                    sending.Kunde.Kundennummer,
                    $"{sending.Kunde.Anrede} {sending.Kunde.Vorname} {sending.Kunde.Nachname}");

                // A null or empty reservation id ends the call with false. Null comes from an
                // authentication rejection and empty from any other failed answer.
                if (TextUtils.HasContent(id))
                {
                    // Gets the licence key through its own database connection and strips the
                    // dashes. The result becomes the gateway's ref parameter.
                    string licence =
                        DatabaseConnector.DoWith(
                            licence => Lic.GetLicence(licence),
                            new LicenceLogin()).Replace("-", string.Empty);
                    // Drops the last six characters. For example, "ABCD-EFGH-IJKL" becomes
                    // "ABCDEFGHIJKL" and then "ABCDEF". A key shorter than six characters makes
                    // Substring throw, and the dashless key is kept.
                    try
                    {
                        licence = licence.Substring(0, licence.Length - 6);
                    }
                    catch
                    {
                    }
                    ;

                    // SMS senden
                    ServicePointManager.Expect100Continue = false;
                    // A new gateway client and cookie container are created for every message, so
                    // no session state carries over between sends.
                    Smstrade gateway = new Smstrade();
                    gateway.CookieContainer = new CookieContainer();
                    // Optional parameters must be set before sendSMS, because they travel with
                    // that request.
                    gateway.setOptionalParam("message_id", "1");
                    gateway.setOptionalParam("ref", licence);

                    string[] answer = null;
                    try
                    {
                        // Any exception from the gateway is logged as a warning and leaves answer
                        // null. Send then returns false.
                        answer = gateway.sendSMS(ApiKey, sending.Kunde.Mobil, sms, "gold", from);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex);
                    }

                    // Success needs at least two reply elements and a non-empty second one. That
                    // second element is reported to the backend as the messageId.
                    if (answer != null && answer.Length >= 2 && TextUtils.HasContent(answer[1]))
                    {
                        // Sends the mobile number, the reservation id and the gateway reply.
                        // UpdateSMS ignores the server's response, so true is returned whatever
                        // the update does.
                        UpdateSMS(sending.Kunde.Mobil, id, answer[1]);
                        return true;
                    }
                }
            }
            // Reached if no template fit, the reservation failed or the gateway reply was
            // unusable.
            return false;
        }

        /// <summary>
        ///     Reserviert die SMS beim Webserver
        /// </summary>
        /// <param name="sms">Mobilnummer</param>
        private static string ReserveSMS(string sms, string kdnr, string kdname)
        {
            // Stays empty unless a verified answer carries an id. Send treats the empty value as
            // failure.
            string answerid = string.Empty;

            // Request vorbereiten
            string action = "reserveSMS";
            // Set only when the server state is 100 or 101 and its key matches the expected hash.
            // Any other state, or a thrown parse error, leaves it false.
            bool success = false;
            Dictionary<string, string> keypost = new Dictionary<string, string>();

            // Key chain: md5a hashes the nine-digit nonce, and md5b hashes md5a plus the salt. The
            // server must answer with a hash of md5b plus the salt.
            string md5a = HashUtils.CalculateMd5Hash(NextNonce().ToString());
            string md5b = HashUtils.CalculateMd5Hash(md5a + Md5add);

            // Wichtige Header
            keypost["api_key1"] = md5a;
            // Keys are inserted in this order, so the body is api_key1, then api_key2, then data.
            keypost["api_key2"] = md5b;

            // Die Daten zum übertragen, kommen verschlüsselt in das Paket rein
            StringBuilder datapost = new StringBuilder();
            // Every field below is run through DeleteBadFunctions, then StripControlCharacters,
            // then URL-encoded with the system default code page, and finally passed to FixEncode.
            datapost.Append("action=" + action);
            datapost.Append(
                "&authentification="
                + HtmlUtils.FixEncode(HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters(SQLUtils.DeleteBadFunctions(Auth)), Encoding.Default)));
            datapost.Append(
                "&licence="
                +
                HtmlUtils.FixEncode(
                    HttpUtility.UrlEncode(
                        HtmlUtils.StripControlCharacters(
                            SQLUtils.DeleteBadFunctions(
                                DatabaseConnector.DoWith(licence => Lic.GetLicence(licence), new LicenceLogin()))),
                        Encoding.Default)));
            // The sms field carries the mobile number passed in by Send, not the message text.
            datapost.Append("&sms=" + HtmlUtils.FixEncode(HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters(SQLUtils.DeleteBadFunctions(sms)), Encoding.Default)));
            datapost.Append("&kdnr=" + HtmlUtils.FixEncode(HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters(SQLUtils.DeleteBadFunctions(kdnr)), Encoding.Default)));
            datapost.Append("&kdname=" + HtmlUtils.FixEncode(HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters(SQLUtils.DeleteBadFunctions(kdname)), Encoding.Default)));

            // The whole form string is encrypted into a single data value. Only the two keys go in
            // the clear.
            keypost["data"] = Crypter.Encrypt(datapost.ToString());
            string postdata = string.Empty;
            // Each pair is prefixed with "&", so the body starts with "&", for example
            // "&api_key1=...&api_key2=...&data=...".
            foreach (KeyValuePair<string, string> poststring in keypost)
            {
                postdata += "&" + poststring.Key + "=" + poststring.Value;
            }

            MyWebRequest webRequest = new MyWebRequest(Url, "POST", postdata);
            string webAnswer = webRequest.GetResponse();

            try
            {
                // Antwort verarbeiten
                if (TextUtils.HasContent(webAnswer))
                {
                    // The answer is first read only for its state and key. The payload is read in
                    // a second pass after verification.
                    AnswerState answerstate = JsonConvert.DeserializeObject<AnswerState>(webAnswer);

                    if (answerstate.state == 100 || answerstate.state == 101)
                    {
                        // Recomputes the expected key from the sent api_key2 and the salt. A state
                        // of 100 or 101 with a mismatched key still counts as failure.
                        if (answerstate.key.Equals(HashUtils.CalculateMd5Hash(keypost["api_key2"] + Md5add)))
                        {
                            success = true;
                        }
                    }

                    // State 102 means the credential was rejected. It returns null, unlike the
                    // empty string returned for other failures.
                    if (answerstate.state == 102)
                    {
                        Log.Warning("SMS Authentification is not valid.");
                        // This return inside the try skips the payload parsing below.
                        return null;
                    }
                }
            }
            catch
            {
            }

            if (success)
            {
                // The same response text is parsed again as Answer, and the id is taken from its
                // answer object.
                Answer answer = JsonConvert.DeserializeObject<Answer>(webAnswer);
                if (answer != null && answer.answer != null)
                {
                    Answers product = answer.answer;
                    if (product.Id != null)
                    {
                        // The id arrives URL-encoded and is decoded before it is returned.
                        answerid = HttpUtility.UrlDecode(product.Id);
                    }
                }
            }

            return answerid;
        }

        /// <summary>
        ///     Updated die SMS nach dem versand
        /// </summary>
        /// <param name="sms">Mobilnummer</param>
        /// <param name="id">Id des Anbieters</param>
        private static void UpdateSMS(string sms, string id, string messageId)
        {
            // Request vorbereiten
            string action = "updateSMS";

            // Builds the same keyed and encrypted envelope as ReserveSMS, with the action set to
            // updateSMS.
            Dictionary<string, string> keypost = new Dictionary<string, string>();

            string md5a = HashUtils.CalculateMd5Hash(NextNonce().ToString());
            string md5b = HashUtils.CalculateMd5Hash(md5a + Md5add);

            // Wichtige Header
            keypost["api_key1"] = md5a;
            keypost["api_key2"] = md5b;

            // Die Daten zum übertragen, kommen verschlüsselt in das Paket rein
            StringBuilder datapost = new StringBuilder();
            datapost.Append("action=" + action);
            datapost.Append(
                "&authentification="
                + HtmlUtils.FixEncode(HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters(SQLUtils.DeleteBadFunctions(Auth)), Encoding.Default)));
            datapost.Append(
                "&licence="
                +
                HtmlUtils.FixEncode(
                    HttpUtility.UrlEncode(
                        HtmlUtils.StripControlCharacters(
                            SQLUtils.DeleteBadFunctions(
                                DatabaseConnector.DoWith(licence => Lic.GetLicence(licence), new LicenceLogin()))),
                        Encoding.Default)));
            // The reservation id and the gateway's messageId are added after the mobile number, so
            // the backend can match this update to its reservation.
            datapost.Append("&sms=" + HtmlUtils.FixEncode(HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters(SQLUtils.DeleteBadFunctions(sms)), Encoding.Default)));
            datapost.Append("&id=" + HtmlUtils.FixEncode(HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters(SQLUtils.DeleteBadFunctions(id)), Encoding.Default)));
            datapost.Append(
                "&messageId=" + HtmlUtils.FixEncode(HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters(SQLUtils.DeleteBadFunctions(messageId)), Encoding.Default)));

            keypost["data"] = Crypter.Encrypt(datapost.ToString());
            string postdata = string.Empty;
            foreach (KeyValuePair<string, string> poststring in keypost)
            {
                postdata += "&" + poststring.Key + "=" + poststring.Value;
            }

            // The response is read but discarded, so a failed update is not reported to Send.
            MyWebRequest webRequest = new MyWebRequest(Url, "POST", postdata);
            webRequest.GetResponse();
        }

        /// <summary>
        ///     Erzeugt eine neunstellige Zufallszahl für den Anfrageschlüssel
        /// </summary>
        private static int NextNonce()
        {
            // Four random bytes from the cryptographic generator form one unsigned 32-bit value.
            byte[] buffer = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
            uint value = BitConverter.ToUInt32(buffer, 0);
            // value % 899999999 lies between 0 and 899999998, so the result lies between 100000000
            // and 999999998. It is always nine digits and always fits in an int. For example, 0
            // gives 100000000 and 899999999 gives 100000000 again.
            return (int)(100000000 + value % 899999999u);
        }

        /// <summary>
        ///     Generiert den Text
        /// </summary>
        /// <param name="text">Text mit Platzhalter</param>
        /// <param name="sending">Benachrichtigungsdaten</param>
        /// <param name="firmaName">Firmenname</param>
        /// <param name="firmaUrl">Firmen-URL</param>
        /// <returns></returns>
        private static string generateText(string text, Sending sending, string firmaName, string firmaUrl)
        {
            // Anrede
            string anrede = "Sehr geehrter Kunde";
            // Male and female customers get a salutation with their surname. Any other value keeps
            // the generic salutation.
            switch (sending.Kunde.Geschlecht)
            {
                case Geschlecht.Männlich:
                    anrede = $"Sehr geehrter Herr {sending.Kunde.Nachname}";
                    break;
                case Geschlecht.Weiblich:
                    anrede = $"Sehr geehrte Frau {sending.Kunde.Nachname}";
                    break;
            }
            // Each placeholder is replaced only when its data exists. The cleanup at the end
            // removes every placeholder still unfilled, so no raw token reaches the customer.
            text = text.Replace("[%ANREDE%]", anrede);

            // Bestellnummer
            text =
                text.Replace(
                    "[%BESTELLNR%]",
                    "("
                    + (sending.MarketplaceOrderId != null && TextUtils.HasContent(sending.MarketplaceOrderId)
                           ? sending.MarketplaceOrderId
                           : sending.WawiOrderId) + ")");

            // Bestelldatum
            if (sending.OrderDate != null && TextUtils.HasContent(sending.OrderDate))
            {
                // The order date is written in the form "vom dd.MM.yyyy".
                text = text.Replace("[%BESTELLDATUM%]", "vom " + ((DateTime)sending.OrderDate).ToString("dd.MM.yyyy"));
            }

            // Marktplatz
            if (sending.Marketplace != null && TextUtils.HasContent(sending.Marketplace))
            {
                // A marketplace named "Dummy" is shown as the company name instead, for example
                // "via Muster GmbH".
                text =
                    text.Replace(
                        "[%PLATTFORM%]",
                        "via " + (sending.Marketplace.Equals("Dummy") ? firmaName : sending.Marketplace));
            }

            // Firma
            if (firmaName != null && TextUtils.HasContent(firmaName))
            {
                text = text.Replace("[%FIRMA%]", firmaName);
            }

            // URL
            if (firmaUrl != null && TextUtils.HasContent(firmaUrl))
            {
                text = text.Replace("[%URL%]", firmaUrl);
            }

            // Zeitraum
            if (TextUtils.HasContent(sending.Between))
            {
                // The time window is written as "zwischen ..." exactly as it is stored.
                text = text.Replace("[%UHRZEIT%]", $"zwischen {sending.Between}");
            }

            // Versand
            if (TextUtils.HasContent(sending.Logistikparter))
            {
                // The tracking line is built only under a known carrier name, because the link
                // needs the carrier to pick its path.
                text = text.Replace("[%LOGISTIKER%]", "mit " + sending.Logistikparter);

                // Range für Nachricht
                if (TextUtils.HasContent(sending.IdentCode))
                {
                    // Makes a network request to the shortener on every call. An unknown carrier
                    // or a failed request gives an empty link and leaves the placeholder for
                    // cleanup.
                    string trackingLink = generateTrackingLink(sending.IdentCode, sending.Logistikparter);
                    if (TextUtils.HasContent(trackingLink))
                    {
                        text = text.Replace("[%TRACKING%]", $"Sendungsverfolgung: {trackingLink}");
                    }
                }
            }

            /* Alles was übrig bleibt, weg damit */
            text = text.Replace("[%ANREDE%]", string.Empty)
                .Replace("[%BESTELLNR%]", string.Empty)
                .Replace("[%BESTELLDATUM%]", string.Empty)
                .Replace("[%PLATTFORM%]", string.Empty)
                .Replace("[%FIRMA%]", string.Empty)
                .Replace("[%URL%]", string.Empty)
                .Replace("[%UHRZEIT%]", string.Empty)
                .Replace("[%LOGISTIKER%]", string.Empty)
                .Replace("[%TRACKING%]", string.Empty);
            // The text still contains the spaces and line breaks around removed placeholders. Its
            // length, measured by Send, includes them.
            return text;
        }

        /// <summary>
        ///     Generiert den Track&Trace Link
        /// </summary>
        /// <param name="trackingId">Sendungsnummer</param>
        /// <param name="logistikpartner">Logistiker</param>
        /// <returns></returns>
        private static string generateTrackingLink(string trackingId, string logistikpartner)
        {
            // Only ten carrier names are recognised, after lower-casing. Anything else maps to an
            // empty path and ends with an empty link.
            string slug = string.Empty;

            // Slug abhängig von der Versandart wählen
            switch (logistikpartner.ToLower())
            {
                case "deutsche post":
                    slug = "deutsch-post"; // Deutsche Post => Website
                    break;

                case "dhl":
                    slug = "dhl-germany"; // Deutsche DHL => Website
                    break;

                case "dpd":
                    slug = "dpd-de"; // DPD Shop Lieferung => Website
                    break;

                case "fedex":
                    slug = "fedex"; // FedEx Healthcare => Website
                    break;

                case "gls":
                    slug = "gls"; // GLS Europe => Website
                    break;

                case "hermes":
                    slug = "hermes-de"; // Hermes => Website
                    break;

                case "österreichische post":
                    slug = "austrian-post"; // Österreichischepost => Website
                    break;

                case "schweizer post":
                    slug = "swiss-post"; // Schweizer Post => Website
                    break;

                case "tnt":
                    slug = "tnt";
                    break;

                case "ups":
                    slug = "ups";
                    break;

                default:
                    slug = string.Empty;
                    break;
            }

            // Versand passend?
            if (!TextUtils.HasContent(slug))
            {
                // The name check runs first, so an unknown carrier never triggers a request.
                return string.Empty;
            }

            // Track-Id sicher?
            if (!TextUtils.HasContent(trackingId))
            {
                return string.Empty;
            }

            // Tracking URL
            string trackingUrl = $"https://track.aftership.com/{slug}/{trackingId.Trim()}";
            if (!TextUtils.HasContent(trackingUrl))
            {
                return string.Empty;
            }

            // Verschlüsselung
            string md5Link = HashUtils.CalculateMd5Hash(DateTime.Now + logistikpartner + trackingId);
            if (!TextUtils.HasContent(md5Link))
            {
                return string.Empty;
            }

            // URL shorter anfragen
            string trackingUrlShort =
                HttpUtils.Get(
                    $"http://shortlink.example/yourls-api.php?signature=YOUR_SIGNATURE&action=shorturl&format=simple&title=Sendungsverfolgung&keyword={md5Link.Substring(0, 6)}&url={trackingUrl}");
            if (!TextUtils.HasContent(trackingUrlShort))
            {
                return string.Empty;
            }

            return trackingUrlShort.Replace("http://", string.Empty).Trim();
        }

        #region MessageTexte

        /// <summary>
        ///     Message Textvorlagen
        /// </summary>
        private static List<string> msgtexte = new List<string>
            {
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%BESTELLNR%] [%BESTELLDATUM%] [%PLATTFORM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages [%UHRZEIT%] [%LOGISTIKER%] zugestellt.\r\n[%TRACKING%]\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]\r\n[%URL%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%BESTELLNR%] [%BESTELLDATUM%] [%PLATTFORM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages [%UHRZEIT%] [%LOGISTIKER%] zugestellt.\r\n[%TRACKING%]\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%BESTELLDATUM%] [%PLATTFORM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages [%UHRZEIT%] [%LOGISTIKER%] zugestellt.\r\n[%TRACKING%]\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]\r\n[%URL%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%BESTELLDATUM%] [%PLATTFORM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages [%UHRZEIT%] [%LOGISTIKER%] zugestellt.\r\n[%TRACKING%]\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%BESTELLDATUM%] [%PLATTFORM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages [%UHRZEIT%] [%LOGISTIKER%] zugestellt.\r\n[%TRACKING%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung wird Ihnen voraussichtlich im Laufe des heutigen Tages [%UHRZEIT%] [%LOGISTIKER%] zugestellt.\r\n[%TRACKING%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung wird Ihnen voraussichtlich im Laufe des heutigen Tages [%LOGISTIKER%] zugestellt.\r\n[%TRACKING%]\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]\r\n[%URL%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%BESTELLNR%] [%BESTELLDATUM%] [%PLATTFORM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages [%UHRZEIT%] zugestellt.\r\n[%TRACKING%]\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]\r\n[%URL%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%BESTELLNR%] [%BESTELLDATUM%] [%PLATTFORM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages [%UHRZEIT%] zugestellt.\r\n[%TRACKING%]\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%BESTELLDATUM%] [%PLATTFORM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages [%UHRZEIT%] zugestellt.\r\n[%TRACKING%]\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]\r\n[%URL%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%BESTELLDATUM%] [%PLATTFORM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages [%UHRZEIT%] zugestellt.\r\n[%TRACKING%]\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%BESTELLDATUM%] [%PLATTFORM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages [%UHRZEIT%] zugestellt.\r\n[%TRACKING%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung wird Ihnen voraussichtlich im Laufe des heutigen Tages [%UHRZEIT%] zugestellt.\r\n[%TRACKING%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung wird Ihnen voraussichtlich im Laufe des heutigen Tages zugestellt.\r\n[%TRACKING%]\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]\r\n[%URL%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%BESTELLNR%] [%BESTELLDATUM%] [%PLATTFORM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages [%UHRZEIT%] zugestellt.\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]\r\n[%URL%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%BESTELLNR%] [%BESTELLDATUM%] [%PLATTFORM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages zugestellt.\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]\r\n[%URL%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%BESTELLDATUM%] [%PLATTFORM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages zugestellt.\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]\r\n[%URL%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%BESTELLDATUM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages zugestellt.\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]\r\n[%URL%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%BESTELLDATUM%] [%PLATTFORM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages zugestellt.\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung [%PLATTFORM%] wird Ihnen voraussichtlich im Laufe des heutigen Tages zugestellt.\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung wird Ihnen voraussichtlich im Laufe des heutigen Tages zugestellt.\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]",
                "[%ANREDE%],\r\n\r\nIhre Bestellung wird Ihnen voraussichtlich im Laufe des heutigen Tages zugestellt.",
                "Ihre Bestellung wird Ihnen voraussichtlich im Laufe des heutigen Tages zugestellt.\r\n\r\nMit freundlichen Gruessen\r\n\r\n[%FIRMA%]",
                "Ihre Bestellung wird Ihnen voraussichtlich im Laufe des heutigen Tages zugestellt."
            };

        #endregion
    }
}
