using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using Draderel.Common.Logging;

namespace Draderel.Utils {
    /// <summary>
    /// One mail with a plain and an HTML part, sent through the SMTP server given (with login,
    /// over TLS).
    /// </summary>
    public class Mailer {
        public string from;
        public List<string> to = new List<string>();
        public string subject;
        public string textPlain;
        public string textHtml;
        public string server;
        public int port = 25;
        public string login;
        public string pass;

        /// <summary>
        /// Puts the HTML part together: the heading as the first paragraph, then the body (HTML).
        /// </summary>
        public void GenerateHtmlFromTemplate(string heading, string body) {
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>");
            html.Append(WebUtility.HtmlEncode(subject ?? string.Empty));
            html.Append("</title></head><body style=\"font-family:Arial,Helvetica,sans-serif;font-size:13px\">");
            if (heading.HasContent(true)) {
                html.Append("<p>").Append(WebUtility.HtmlEncode(heading)).Append("</p>");
            }
            html.Append(body ?? string.Empty);
            html.Append("</body></html>");
            textHtml = html.ToString();
        }

        /// <summary>
        /// Sends the mail to every address in to; false (and a logged warning) when there is no
        /// recipient or the server refuses it.
        /// </summary>
        public bool Send() {
            try {
                using (var message = new MailMessage()) {
                    message.From = new MailAddress(from);
                    foreach (string address in to ?? new List<string>()) {
                        if (address.HasContent(true)) {
                            message.To.Add(address.Trim());
                        }
                    }
                    if (message.To.Count == 0) {
                        Log.Warning("Mail \"{0}\" has no recipient", subject);
                        return false;
                    }
                    message.Subject = subject ?? string.Empty;
                    message.SubjectEncoding = Encoding.UTF8;
                    message.BodyEncoding = Encoding.UTF8;
                    message.Body = textPlain ?? string.Empty;
                    if (textHtml.HasContent(true)) {
                        message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(textHtml, Encoding.UTF8, MediaTypeNames.Text.Html));
                    }
                    using (var client = new SmtpClient(server, port)) {
                        client.EnableSsl = port != 25;
                        if (login.HasContent()) {
                            client.Credentials = new NetworkCredential(login, pass);
                        }
                        client.Send(message);
                    }
                }
                return true;
            } catch (Exception e) {
                Log.Warning("Could not send mail \"{0}\": {1}", subject, e.Message);
                return false;
            }
        }
    }
}
