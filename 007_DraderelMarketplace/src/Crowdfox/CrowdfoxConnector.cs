/*
 * Checks that an account's FTP folder can be reached and, when asked, builds the per-account
 * folder tree on the FTP server before checking again. ValidateCredentials first lists the
 * confirmation directory under a folder named by the MD5 hash of the account. Any failure there
 * leads either to false or, if createFolders is true, to creating the hash folder, the shop folder
 * and the order, confirmation and shipping subfolders. Once all three subfolders are created, it
 * mails a plain-text and an HTML notice with merchant data from the licence database and the FTP
 * access data. It then calls itself with createFolders set to false, so the final answer always
 * comes from a second listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Draderel.Common.Database;
using Draderel.Licence;
using Draderel.Utils;

namespace Draderel.Marketplace.Crowdfox
{
    public partial class CrowdfoxConnector : BatchMarketplaceConnector
    {
        /// <summary>
        /// The method returns true only when listing hash/folder/confirmationDir succeeds, either
        /// at once or after the folder-creation pass. server, user, pass and port are shared fields
        /// of the connector, and folder.ToString() is called on every path.
        /// </summary>
        public override bool ValidateCredentials(dynamic account, dynamic folder = null, dynamic shopLogin = null, dynamic createFolders = null)
        {
            try
            {
                // Listing one of the three leaf folders is the probe. Any exception here, such as
                // a missing folder, a rejected login or no connection, sends control to the catch.
                Ftp.List(server, user, pass, port, true, Path.Combine(HashUtils.CalculateMd5Hash(account.ToString()), folder.ToString(), confirmationDir));
                return true;
            }
            catch
            {
                // When createFolders is null or false, any probe failure is reported as false. The
                // recursive call at the end relies on this to stop after one retry.
                if (createFolders == null || createFolders == false)
                {
                    return false;
                }

                // Listing the hash folder tells whether it already exists; if the listing throws,
                // the outer catch creates it. In both branches the shop folder is listed next and
                // created only if that listing fails, so existing folders are left as they are.
                try
                {
                    Ftp.List(server, user, pass, port, true, HashUtils.CalculateMd5Hash(account.ToString()));

                    try
                    {
                        Ftp.List(server, user, pass, port, true, Path.Combine(HashUtils.CalculateMd5Hash(account.ToString()), folder.ToString()));
                    }
                    catch
                    {
                        Ftp.CreateDir(server, user, pass, port, true, Path.Combine(HashUtils.CalculateMd5Hash(account.ToString()), folder.ToString()));
                    }
                }
                catch
                {
                    // The result of CreateDir is ignored here. A failure only shows up later, when
                    // the subfolder creation or the final probe fails.
                    Ftp.CreateDir(server, user, pass, port, true, HashUtils.CalculateMd5Hash(account.ToString()));

                    try
                    {
                        Ftp.List(server, user, pass, port, true, Path.Combine(HashUtils.CalculateMd5Hash(account.ToString()), folder.ToString()));
                    }
                    catch
                    {
                        Ftp.CreateDir(server, user, pass, port, true, Path.Combine(HashUtils.CalculateMd5Hash(account.ToString()), folder.ToString()));
                    }
                }

                // success stays true only if all three subfolders report successful creation.
                // These are created without listing first, and any false result skips the
                // notification mail but not the final check.
                bool success = true;

                if (!Ftp.CreateDir(server, user, pass, port, true, Path.Combine(HashUtils.CalculateMd5Hash(account.ToString()), folder.ToString(), orderDir)))
                {
                    success = false;
                }

                if (!Ftp.CreateDir(server, user, pass, port, true, Path.Combine(HashUtils.CalculateMd5Hash(account.ToString()), folder.ToString(), confirmationDir)))
                {
                    success = false;
                }

                if (!Ftp.CreateDir(server, user, pass, port, true, Path.Combine(HashUtils.CalculateMd5Hash(account.ToString()), folder.ToString(), shippingDir)))
                {
                    success = false;
                }

                if (success)
                {
                    try
                    {
                        // Both bodies start empty, so if the licence lookup throws, the mail is
                        // still sent, only with empty text.
                        string mailPlain = string.Empty;
                        string mailHtml = string.Empty;

                        try
                        {
                            // DoWith runs the delegate with a connector opened through
                            // LicenceLogin. The merchant's company, owner and e-mail are read from
                            // that connector.
                            DatabaseConnector.DoWith(delegate (DatabaseConnector licence)
                            {
                                StringBuilder sb = new StringBuilder();

                                sb.AppendLine(string.Format("FTP Freischaltung // unicorn 2"));
                                sb.AppendLine(string.Format(""));
                                sb.AppendLine(string.Format(""));
                                sb.AppendLine(string.Format("Händlerdaten (in unicorn 2 hinterlegt):"));
                                sb.AppendLine(string.Format(""));
                                sb.AppendLine(string.Format("Firma: {0}", Lic.GetFirma(licence)));
                                sb.AppendLine(string.Format("Inhaber: {0}", Lic.GetInhaber(licence)));
                                sb.AppendLine(string.Format("E-Mail: {0}", Lic.GetEMail(licence)));
                                sb.AppendLine(string.Format(""));
                                sb.AppendLine(string.Format("führt seinen Crowdfox Shop in unicorn als: {0}", Shop.Name));
                                sb.AppendLine(string.Format("gibt als Crowdfox Login an: {0}", shopLogin?.ToString()));
                                sb.AppendLine(string.Format(""));
                                sb.AppendLine(string.Format(""));
                                sb.AppendLine(string.Format("FTP Daten:"));
                                sb.AppendLine(string.Format(""));
                                sb.AppendLine(string.Format("FTP-Host: {0}", server));
                                sb.AppendLine(string.Format("FTP-Port: {0}", port));
                                sb.AppendLine(string.Format("FTP-Benutzer: {0}", user));
                                sb.AppendLine(string.Format("FTP-Passwort: {0}", pass));
                                sb.AppendLine(string.Format("FTP-Passiv Mode: {0}", "AN"));
                                sb.AppendLine(string.Format("Datei Format: {0}", "CSV"));
                                // Path.Combine uses the platform separator, and replacing
                                // backslashes gives an FTP-style path. For example, the hash,
                                // shop1 and the order directory become hash/shop1/<orderDir>.
                                sb.AppendLine(string.Format("FTP-Ordner Bestellung: {0}", Path.Combine(HashUtils.CalculateMd5Hash(account.ToString()), folder.ToString(), orderDir).Replace("\\", "/")));
                                sb.AppendLine(string.Format("FTP-Ordner Bestätigung : {0}", Path.Combine(HashUtils.CalculateMd5Hash(account.ToString()), folder.ToString(), confirmationDir).Replace("\\", "/")));
                                sb.AppendLine(string.Format("FTP-Ordner Versandlisten : {0}", Path.Combine(HashUtils.CalculateMd5Hash(account.ToString()), folder.ToString(), shippingDir).Replace("\\", "/")));
                                sb.AppendLine(string.Format(""));
                                sb.AppendLine(string.Format(""));
                                sb.AppendLine(string.Format("!!! DIESE DATEN AUF KEINEN FALL IM KLARTEXT AN DEN KUNDEN WEITERLEITEN !!!"));
                                sb.AppendLine(string.Format(""));
                                sb.AppendLine(string.Format("Den Händler bitte nach erfolgreicher FTP Freischaltung per Mail informieren."));
                                sb.AppendLine(string.Format(""));
                                sb.AppendLine(string.Format("Bei Rückfragen oder nicht Identifizierbarkeit bitte an den Kunden unter {0} wenden.", Lic.GetEMail(licence)));

                                mailPlain = sb.ToString();

                                sb = new StringBuilder();

                                // The HTML body repeats the plain-text content with <br> line
                                // breaks. Every text value goes through HtmlText, so characters
                                // such as & or < cannot break the markup; the port is inserted
                                // without encoding.
                                sb.AppendLine(string.Format("FTP Freischaltung // unicorn 2<br><br><br>"));
                                sb.AppendLine(string.Format("Händlerdaten (in unicorn 2 hinterlegt):<br><br>"));
                                sb.AppendLine(string.Format("Firma: {0}<br>", HtmlText(Lic.GetFirma(licence))));
                                sb.AppendLine(string.Format("Inhaber: {0}<br>", HtmlText(Lic.GetInhaber(licence))));
                                sb.AppendLine(string.Format("E-Mail: {0}<br><br>", HtmlText(Lic.GetEMail(licence))));
                                sb.AppendLine(string.Format("führt seinen Crowdfox Shop in unicorn als: {0}<br>", HtmlText(Shop.Name)));
                                sb.AppendLine(string.Format("gibt als Crowdfox Login an: {0}<br><br><br>", HtmlText(shopLogin?.ToString())));
                                sb.AppendLine(string.Format("FTP Daten:<br><br>"));
                                sb.AppendLine(string.Format("FTP-Host: {0}<br>", HtmlText(server)));
                                sb.AppendLine(string.Format("FTP-Port: {0}<br>", port));
                                sb.AppendLine(string.Format("FTP-Benutzer: {0}<br>", HtmlText(user)));
                                sb.AppendLine(string.Format("FTP-Passwort: {0}<br>", HtmlText(pass)));
                                sb.AppendLine(string.Format("FTP-Passiv Mode: {0}<br>", "AN"));
                                sb.AppendLine(string.Format("Datei Format: {0}<br>", "CSV"));
                                sb.AppendLine(string.Format("FTP-Ordner Bestellung: {0}<br>", HtmlText(Path.Combine(HashUtils.CalculateMd5Hash(account.ToString()), folder.ToString(), orderDir).Replace("\\", "/"))));
                                sb.AppendLine(string.Format("FTP-Ordner Bestätigung : {0}<br>", HtmlText(Path.Combine(HashUtils.CalculateMd5Hash(account.ToString()), folder.ToString(), confirmationDir).Replace("\\", "/"))));
                                sb.AppendLine(string.Format("FTP-Ordner Versandlisten : {0}<br><br><br>", HtmlText(Path.Combine(HashUtils.CalculateMd5Hash(account.ToString()), folder.ToString(), shippingDir).Replace("\\", "/"))));
                                sb.AppendLine(string.Format("!!! DIESE DATEN AUF KEINEN FALL IM KLARTEXT AN DEN KUNDEN WEITERLEITEN !!!<br><br>"));
                                sb.AppendLine(string.Format("Den Händler nach erfolgreicher Freischaltung bitte per Mail informieren.<br><br>"));
                                sb.AppendLine(string.Format("Bei Rückfragen oder nicht Identifizierbarkeit bitte an den Kunden unter {0} wenden.", HtmlText(Lic.GetEMail(licence))));

                                mailHtml = sb.ToString();
                            }, new Draderel.Common.Database.Licence.LicenceLogin());
                        }
                        catch { }

                        // The mail goes to two fixed recipients and carries both bodies. All
                        // delivery settings are fixed in the initializer.
                        var mailer = new Mailer()
                        {
                            from = "noreply@vendor.example",
                            to = new List<string>(new string[] { "haendler@crowdfox.com", "security@vendor.example" }),
                            subject = "FTP Freischaltung // unicorn 2",
                            textHtml = mailHtml,
                            textPlain = mailPlain,
                            server = "mailout.vendor.example",
                            port = 587,
                            login = "<SMTP_LOGIN>",
                            pass = "<SMTP_PASSWORD>"
                        };
                        // Any exception from Send is swallowed by the surrounding catch, so a mail
                        // problem never changes the result.
                        mailer.Send();
                    }
                    catch { }
                }

                // Passing false as createFolders makes this retry a plain probe. It returns true
                // only if the confirmation directory now lists, and it cannot recurse again.
                return ValidateCredentials(account, folder, shopLogin, false);
            }
        }

        private static string HtmlText(object value)
        {
            // Convert.ToString turns null into an empty string and other values into their string
            // form. HtmlEncode then escapes markup characters, so "A & B" becomes "A &amp; B".
            return System.Net.WebUtility.HtmlEncode(Convert.ToString(value));
        }
    }
}
