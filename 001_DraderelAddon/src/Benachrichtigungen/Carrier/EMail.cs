/*
 * Builds a German same-day delivery notice for a Sending and mails it to the customer's address.
 * Send fills a Mailer with the subject and a plain-text body, then adds an HTML body made from the
 * salutation and the text without its salutation, and returns what the Mailer reports.
 * GenerateSubject and GenerateText both take the order number from BestellNr, so subject and body
 * always name the same order, and GenerateAnrede picks the salutation from the customer's gender.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Exchange;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Addon.Benachrichtigungen.Carrier
{
    /// <summary>
    /// Sends the delivery notice of a parcel by e-mail to the customer's address; the mail server
    /// is a host.
    /// </summary>
    public static class EMail
    {
        public static bool Send(Sending sending, UShop shop)
        {
            // Returns false without building a mail when the sending, its customer or the
            // customer's address is missing or empty.
            if (sending?.Kunde == null || !TextUtils.HasContent(sending.Kunde.Email))
                return false;

            Mailer mailer = new Mailer
            {
                from = "noreply@shopvendor.example",
                to = new List<string> { sending.Kunde.Email },
                subject = GenerateSubject(sending),
                textPlain = GenerateText(sending),
                server = "mailout.shopvendor.example",
                port = 587,
                login = "<SMTP_LOGIN>",
                pass = "<SMTP_PASSWORD>"
            };
            // The salutation goes in as its own argument and the text is built without it, so it
            // is not repeated in the HTML body. Encoding runs before CRLF becomes <br>, otherwise
            // the tags would be escaped.
            mailer.GenerateHtmlFromTemplate(GenerateAnrede(sending.Kunde) + ",",
                WebUtility.HtmlEncode(GenerateText(sending, false)).Replace("\r\n", "<br>"));
            // The result is exactly what Mailer.Send reports.
            return mailer.Send();
        }

        private static string GenerateSubject(Sending sending)
        {
            return "Ihre Bestellung " + BestellNr(sending) + " wird heute zugestellt";
        }

        /// <summary>
        /// The notice: order number and date, marketplace, time window, carrier and tracking code,
        /// each only when known.
        /// </summary>
        private static string GenerateText(Sending sending, bool withAnrede = true)
        {
            StringBuilder text = new StringBuilder();
            if (withAnrede)
                text.Append(GenerateAnrede(sending.Kunde)).Append(",\r\n\r\n");

            text.Append("Ihre Bestellung ").Append(BestellNr(sending));
            // OrderDate is nullable and is printed as day.month.year with two-digit day and month.
            if (sending.OrderDate != null)
                text.Append(" vom ").Append(((DateTime)sending.OrderDate).ToString("dd.MM.yyyy"));
            // An empty marketplace and the marketplace named "Dummy" are both left out of the
            // sentence.
            if (TextUtils.HasContent(sending.Marketplace) && !sending.Marketplace.Equals("Dummy"))
                text.Append(" via ").Append(sending.Marketplace);
            text.Append(" wird Ihnen voraussichtlich im Laufe des heutigen Tages");
            if (TextUtils.HasContent(sending.Between))
                text.Append(" zwischen ").Append(sending.Between);
            if (TextUtils.HasContent(sending.Logistikparter))
                text.Append(" mit ").Append(sending.Logistikparter);
            text.Append(" zugestellt.");
            // The tracking code is trimmed and goes on its own line after the delivery sentence.
            if (TextUtils.HasContent(sending.IdentCode))
                text.Append("\r\nSendungsnummer: ").Append(sending.IdentCode.Trim());
            text.Append("\r\n\r\nMit freundlichen Gruessen");
            return text.ToString();
        }

        private static string BestellNr(Sending sending)
        {
            // The marketplace order id wins when it has content; otherwise the Wawi id is used
            // even if it is empty.
            return TextUtils.HasContent(sending.MarketplaceOrderId) ? sending.MarketplaceOrderId : sending.WawiOrderId;
        }

        private static string GenerateAnrede(Kunde kunde)
        {
            // Any gender other than the two named cases gets the neutral salutation, without a
            // surname.
            switch (kunde.Geschlecht)
            {
                case Geschlecht.Männlich:
                    return "Sehr geehrter Herr " + kunde.Nachname;
                case Geschlecht.Weiblich:
                    return "Sehr geehrte Frau " + kunde.Nachname;
                default:
                    return "Sehr geehrter Kunde";
            }
        }
    }
}
