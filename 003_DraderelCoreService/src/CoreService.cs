/*
 * Starts the core Windows service. Before the service runs, Main reads the application settings
 * and the license e-mail from their databases, checks whether the internet can be reached, keeps
 * per-problem counters in the stored settings and e-mails warnings when those counters reach
 * certain values. It then fills the crash reporter's user identity from license data and installs
 * a process-wide handler for unhandled exceptions, which sorts socket, thread, missing-file and
 * enumeration errors from everything else and reacts to each differently. Every database step is
 * wrapped in its own try block, so a failure only leaves the settings null or the address empty,
 * and later steps check for that. The volatile flags and thread references are instance state
 * shared across threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Licence;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Licence;
using Draderel.Scheduler.Logging;
using Draderel.Updater;
using Draderel.Utils;

namespace Draderel.Core.Service
{
    public partial class CoreService : Scheduler.Tasks.ServiceExpander
    {
        /// <summary>
        /// A public const, so any other assembly that reads it compiles the value 10 into its own
        /// code and has to be rebuilt if the value changes.
        /// </summary>
        public const int ShutdownCountdown = 10;

        /// <summary>
        /// Marked volatile so that a flag written on one thread is seen by loops on other threads
        /// without a lock; volatile gives visibility only, not atomic read-modify-write.
        /// </summary>
        private volatile bool awaitingStop;
        private volatile bool awaitingRestart;
        private volatile bool stopped;

        /// <summary>
        /// Thread references are volatile too, so a reference assigned on one thread is read fresh
        /// on another rather than from a cached copy.
        /// </summary>
        private volatile Thread threadWatchdog;
        private volatile Thread threadMonitorActivity;
        private volatile Thread threadExit;
        private volatile Thread threadOptimizeDatabase;
        private volatile Thread threadCloseDuplicateApplications;
        private volatile Thread threadClearUTask;
        /// <summary>
        /// Replaced as a whole object reference; volatile makes the new reference visible to other
        /// threads, but not later changes to that object's members.
        /// </summary>
        private volatile CoreParameter coreParameter;

        /// <summary>
        /// Static, so one timestamp is shared by all instances of the class. It starts at a fixed
        /// early value rather than DateTime.MinValue.
        /// </summary>
        private static DateTime lastModifyWorkerCountLoad = new DateTime(2000, 1, 1);

        #region Service Exec Interface

        /// <summary>
        /// Runs once per process start. Its checks and mails happen before the service runs, so
        /// each process start counts as one connectivity check for the counters below.
        /// </summary>
        public static void Main()
        {
            // Stays null when the settings load fails, and every later use in Main tests for null
            // first. The unhandled-exception handler below captures this same variable and may
            // reassign it.
            ApplicationSettings appSettings = null;
            // io stuff
            try
            {
                // The empty catch swallows connection and load errors, so startup goes on without
                // settings.
                DatabaseConnector.DoWith(unicorn => { appSettings = SettingsConnector.LoadSettings(unicorn); }, new UnicornLogin());
            }
            catch
            {
            }
            // Fallback recipient for the warning mails when no usable warning address is
            // configured. It stays empty if the license read fails.
            string emailaddy = string.Empty;
            // io stuff
            try
            {
                DatabaseConnector.DoWith(licence => { emailaddy = Lic.GetEMail(licence); }, new LicenceLogin());
            }
            catch
            {
            }
            // The result picks both the warning text and the counter that is raised. Only Offline
            // and Firewalled set text, so any other state that is not Online leaves text empty.
            OnlineState pingOnline = Gateway.CheckCommunication();
            String text = string.Empty;
            switch (pingOnline)
            {
                case OnlineState.Offline:
                    text = @"Der PC / Server scheint offline zu sein,
                        oder ein Proxy blockiert die Verbindung für unicorn 2.

                        Bitte prüfen Sie die Internetverbindung und etwaige Proxies und
                        sorgen Sie dafür, dass unicorn 2 problemlos mit dem Internet kommunizieren kann.";
                    if (appSettings != null)
                    {
                        // The counter is raised in memory first and then saved under the Core key.
                        // If the save fails, the raised value still drives the mail check below
                        // for this run. Example: a stored 2 becomes 3 here, and that triggers the
                        // offline mail.
                        appSettings.PingProblemCounter++;
                        // io stuff
                        try
                        {
                            DatabaseConnector.DoWith(unicorn => { SettingsConnector.SaveSettings(unicorn, "Core", appSettings); }, new UnicornLogin());
                        }
                        catch
                        {
                        }
                    }
                    // The warning is logged even when the settings could not be loaded and no
                    // counter was raised.
                    Log.Warning(text);
                    break;
                case OnlineState.Firewalled:
                    text = @"Eine Firewall scheint die Verbindung zu den benötigten Servern
                        für unicorn 2 zu blockieren.

                        Bitte setzen Sie folgende Ausnahmen / Erlaubnisse in die Firewall:
                        hilfe.nordlicht.example/firewall";
                    if (appSettings != null)
                    {
                        // Same counting as the offline case but on a separate counter, so offline
                        // streaks and firewall streaks are tracked independently.
                        appSettings.FirewallProblemCounter++;
                        // io stuff
                        try
                        {
                            DatabaseConnector.DoWith(unicorn => { SettingsConnector.SaveSettings(unicorn, "Core", appSettings); }, new UnicornLogin());
                        }
                        catch
                        {
                        }
                    }
                    Log.Warning(text);
                    break;
            }
            try
            {
                // This branch runs only when the check did not report Online. The mail checks
                // inside it read the counters that were just raised above.
                if (pingOnline != OnlineState.Online)
                {
                    if (appSettings != null)
                    {
                        // Mails go out only at exactly 3, 6 or 9 failed starts since the last
                        // online one. With a stored 5, this start raises the counter to 6 and
                        // sends a mail. At 7, 8 or any value above 9 nothing is sent, so a long
                        // outage yields at most three mails per counter.
                        if (appSettings.PingProblemCounter == 3 || appSettings.PingProblemCounter == 6 || appSettings.PingProblemCounter == 9)
                        {
                            // per mail informieren
                            String mailText = String.Empty;
                            // Plain-text body with salutation and sign-off. The HTML body below
                            // leaves out the salutation because that is passed separately to
                            // GenerateHtmlFromTemplate.
                            StringBuilder sbMail = new StringBuilder();
                            sbMail.AppendLine(String.Format(@"Sehr geehrter Anwender, sehr geehrte Anwenderin,"));
                            sbMail.AppendLine(String.Format(String.Empty));
                            sbMail.AppendLine(String.Format(@"wir möchten Sie hiermit informieren, dass unicorn 2 nachfolgendes Problem festgestellt hat:"));
                            sbMail.AppendLine(String.Format(String.Empty));
                            sbMail.AppendLine(String.Format(@"Der PC / Server scheint offline zu sein, oder ein Proxy blockiert die Verbindung für unicorn 2."));
                            sbMail.AppendLine(String.Format(@"Bitte prüfen Sie die Internetverbindung und etwaige Proxies und sorgen Sie dafür,"));
                            sbMail.AppendLine(String.Format(@"dass unicorn 2 problemlos mit dem Internet kommunizieren kann."));
                            sbMail.AppendLine(String.Format(String.Empty));
                            sbMail.AppendLine(String.Format(@"Mit freundlichen Grüßen"));
                            sbMail.AppendLine(String.Format(@"und den besten Wünschen,"));
                            sbMail.AppendLine(String.Format(String.Empty));
                            sbMail.AppendLine(String.Format(@"Nordlicht Systeme"));
                            mailText = sbMail.ToString();
                            String mailHtml = String.Empty;
                            StringBuilder sbHtml = new StringBuilder();
                            sbHtml.AppendLine(String.Format(@"wir möchten Sie hiermit informieren, dass unicorn 2 nachfolgendes Problem festgestellt hat:<br><br>"));
                            sbHtml.AppendLine(String.Format(@"Der PC / Server scheint offline zu sein, oder ein Proxy blockiert die Verbindung für unicorn 2.<br>"));
                            sbHtml.AppendLine(String.Format(@"Bitte prüfen Sie die Internetverbindung und etwaige Proxies und sorgen Sie dafür,<br>"));
                            sbHtml.AppendLine(String.Format(@"dass unicorn 2 problemlos mit dem Internet kommunizieren kann."));
                            mailHtml = sbHtml.ToString();
                            // Recipients: a semicolon-separated setting is split, and every piece
                            // containing '@' is trimmed and kept. A value of two addresses
                            // followed by a trailing semicolon gives two recipients, and the empty
                            // last piece is dropped. A single value is used only if it is
                            // non-blank and contains '@'; otherwise the license e-mail is used.
                            List<string> mailList = new List<string>();
                            if (appSettings != null)
                            {
                                if (appSettings.MailWarningMail.Contains(";"))
                                {
                                    string[] mails = appSettings.MailWarningMail.Split(';');
                                    mailList.AddRange(mails.Where(mailAddy => mailAddy.Contains("@")).Select(mailAddy => mailAddy.Replace(";", String.Empty).Trim()));
                                }
                                else
                                {
                                    if (appSettings.MailWarningMail.Trim().HasContent() && appSettings.MailWarningMail.Contains("@"))
                                        mailList.Add(appSettings.MailWarningMail);
                                    else
                                        mailList.Add(emailaddy);
                                }
                            }
                            else
                            {
                                mailList.Add(emailaddy);
                            }
                            // In the split branch the list can stay empty when no piece contains
                            // '@', and then no mail is attempted. The other branches always add
                            // one entry, which may be the empty fallback address.
                            if (mailList.Count > 0)
                            {
                                Mailer mailer = new Mailer
                                {
                                    from = @"noreply@nordlicht.example",
                                    to = mailList,
                                    subject = @"unicorn 2 - PC / Server offline oder durch Proxy blockiert",
                                    textPlain = mailText,
                                    server = @"mailout.nordlicht.example",
                                    port = 587,
                                    login = @"<SMTP_LOGIN>",
                                    pass = @"<SMTP_PASSWORD>"
                                };
                                // Builds the HTML part from a template using the salutation and
                                // the HTML body. The plain-text part was already set in the
                                // initializer.
                                mailer.GenerateHtmlFromTemplate(@"Sehr geehrter Anwender, sehr geehrte Anwenderin,", mailHtml);
                                // The result of Send is not used here, so the counters do not
                                // depend on whether delivery worked.
                                mailer.Send();
                            }
                        }
                        // The firewall counter uses the same 3/6/9 rule. Both mails can go out in
                        // one start if the other counter still sits on a trigger value from
                        // earlier starts.
                        if (appSettings.FirewallProblemCounter == 3 || appSettings.FirewallProblemCounter == 6 || appSettings.FirewallProblemCounter == 9)
                        {
                            // per mail informieren
                            String mailText = String.Empty;
                            StringBuilder sbMail = new StringBuilder();
                            sbMail.AppendLine(String.Format(@"Sehr geehrter Anwender, sehr geehrte Anwenderin,"));
                            sbMail.AppendLine(String.Format(String.Empty));
                            sbMail.AppendLine(String.Format(@"wir möchten Sie hiermit informieren, dass unicorn 2 nachfolgendes Problem festgestellt hat:"));
                            sbMail.AppendLine(String.Format(String.Empty));
                            sbMail.AppendLine(String.Format(@"Eine Firewall scheint die Verbindung zu den benötigten Servern"));
                            sbMail.AppendLine(String.Format(@"für unicorn 2 zu blockieren."));
                            sbMail.AppendLine(String.Format(String.Empty));
                            sbMail.AppendLine(String.Format(@"Bitte setzen Sie folgende Ausnahmen / Erlaubnisse in die Firewall:"));
                            sbMail.AppendLine(String.Format(@"hilfe.nordlicht.example/firewall"));
                            sbMail.AppendLine(String.Format(String.Empty));
                            sbMail.AppendLine(String.Format(@"Mit freundlichen Grüßen"));
                            sbMail.AppendLine(String.Format(@"und den besten Wünschen,"));
                            sbMail.AppendLine(String.Format(String.Empty));
                            sbMail.AppendLine(String.Format(@"Nordlicht Systeme"));
                            mailText = sbMail.ToString();
                            String mailHtml = String.Empty;
                            StringBuilder sbHtml = new StringBuilder();
                            sbHtml.AppendLine(String.Format(@"wir möchten Sie hiermit informieren, dass unicorn 2 nachfolgendes Problem festgestellt hat:<br><br>"));
                            sbHtml.AppendLine(String.Format(@"Eine Firewall scheint die Verbindung zu den benötigten Servern für unicorn 2 zu blockieren.<br>"));
                            sbHtml.AppendLine(String.Format(@"Bitte setzen Sie folgende Ausnahmen / Erlaubnisse in die Firewall:<br>"));
                            sbHtml.AppendLine(String.Format(@"<a href=""http://hilfe.nordlicht.example/firewall"">hilfe.nordlicht.example/firewall</a>"));
                            mailHtml = sbHtml.ToString();
                            List<string> mailList = new List<string>();
                            if (appSettings != null)
                            {
                                if (appSettings.MailWarningMail.Contains(";"))
                                {
                                    string[] mails = appSettings.MailWarningMail.Split(';');
                                    mailList.AddRange(mails.Where(mailAddy => mailAddy.Contains("@")).Select(mailAddy => mailAddy.Replace(";", String.Empty).Trim()));
                                }
                                else
                                {
                                    if (appSettings.MailWarningMail.Trim().HasContent() && appSettings.MailWarningMail.Contains("@"))
                                        mailList.Add(appSettings.MailWarningMail);
                                    else
                                        mailList.Add(emailaddy);
                                }
                            }
                            else
                            {
                                mailList.Add(emailaddy);
                            }
                            if (mailList.Count > 0)
                            {
                                Mailer mailer = new Mailer
                                {
                                    from = @"noreply@nordlicht.example",
                                    to = mailList,
                                    subject = @"unicorn 2 - Firewall blockiert Kommunikation",
                                    textPlain = mailText,
                                    server = @"mailout.nordlicht.example",
                                    port = 587,
                                    login = @"<SMTP_LOGIN>",
                                    pass = @"<SMTP_PASSWORD>"
                                };
                                mailer.GenerateHtmlFromTemplate(@"Sehr geehrter Anwender, sehr geehrte Anwenderin,", mailHtml);
                                mailer.Send();
                            }
                        }
                    }

                    // A non-empty text is passed to ExitEnvironment. A non-Online state that set
                    // no text uses exit code 0 instead.
                    if (!string.IsNullOrEmpty(text))
                        ExitEnvironment(text);
                    else
                        ExitEnvironment(0);
                }
                else
                {
                    // An online check clears both counters and saves them, so the 3/6/9 counting
                    // starts over from 1 at the next failure.
                    if (appSettings != null)
                    {
                        appSettings.PingProblemCounter = 0;
                        appSettings.FirewallProblemCounter = 0;
                        // io stuff
                        try
                        {
                            DatabaseConnector.DoWith(unicorn => { SettingsConnector.SaveSettings(unicorn, "Core", appSettings); }, new UnicornLogin());
                        }
                        catch
                        {
                        }
                    }
                }
                if (appSettings != null)
                {
                        // Unlike the connectivity mails, this one fires at any value of 3 or more.
                        // The counter is reset only when Send reports success, so a failed
                        // delivery is retried on every later start until one succeeds.
                        if (appSettings.ClrProblemCounter >= 3)
                        {
                            // per mail informieren
                            string mailText = string.Empty;
                            StringBuilder sbMail = new StringBuilder();
                            sbMail.AppendLine(string.Format(@"Sehr geehrter Anwender, sehr geehrte Anwenderin,"));
                            sbMail.AppendLine(string.Format(string.Empty));
                            sbMail.AppendLine(string.Format(@"unicorn 2 hat festgestellt, dass Programmdateien fehlen oder blockiert wurden, bzw. in Quarantäne verschoben wurden."));
                            sbMail.AppendLine(string.Format(@"Um einen reibungslosen Abgleich mit den angebundenen Marktplätzen sicherstellen zu können, führen Sie bitte folgende"));
                            sbMail.AppendLine(string.Format(@"Anleitung auf dem PC / Server aus, wo unicorn 2 installiert ist / ausgeführt wird:"));
                            sbMail.AppendLine(string.Format(string.Empty));
                            sbMail.AppendLine(string.Format(@"1. Halten Sie beide unicorn 2 Dienste an und schließen Sie die etwaige offene unicorn 2 Konfigurationsoberfläche"));
                            sbMail.AppendLine(string.Format(@"2. Fügen Sie das komplette unicorn 2 Programmverzeichnis als Ausnahme in Ihren AntiViren - Programmen hinzu"));
                            // The local installation path is inserted into both bodies, so the
                            // recipient sees the exact folder to add as an exception.
                            sbMail.AppendLine(string.Format(@"   ({0})", UnicornEnvironment.LocalPath));
                            sbMail.AppendLine(string.Format(@"3. Updaten Sie unicorn 2 nach folgender Anleitung: http://hilfe.nordlicht.example/manuellupdaten"));
                            sbMail.AppendLine(string.Format(string.Empty));
                            sbMail.AppendLine(string.Format(@"Abschließend starten Sie den betroffenen PC / Server einmal neu, danach sollten die Abgleiche wieder wie gewohnt ausgeführt werden."));
                            sbMail.AppendLine(string.Format(string.Empty));
                            sbMail.AppendLine(string.Format(@"Mit freundlichen Grüßen"));
                            sbMail.AppendLine(string.Format(@"und den besten Wünschen,"));
                            sbMail.AppendLine(string.Format(string.Empty));
                            sbMail.AppendLine(string.Format(@"Nordlicht Systeme"));
                            mailText = sbMail.ToString();

                            string mailHtml = string.Empty;
                            StringBuilder sbHtml = new StringBuilder();
                            sbHtml.AppendLine(string.Format(@"unicorn 2 hat festgestellt, dass Programmdateien fehlen oder blockiert wurden, bzw. in Quarantäne verschoben wurden.<br>"));
                            sbHtml.AppendLine(string.Format(@"Um einen reibungslosen Abgleich mit den angebundenen Marktplätzen sicherstellen zu können, führen Sie bitte folgende Anleitung auf dem PC / Server aus, wo unicorn 2 installiert ist / ausgeführt wird:<br><br>"));
                            sbHtml.AppendLine(string.Format(@"1. Halten Sie beide unicorn 2 Dienste an und schließen Sie die etwaige offene unicorn 2 Konfigurationsoberfläche<br>"));
                            sbHtml.AppendLine(string.Format(@"2. Fügen Sie das komplette unicorn 2 Programmverzeichnis als Ausnahme in Ihren AntiViren - Programmen hinzu ({0})<br>", UnicornEnvironment.LocalPath));
                            sbHtml.AppendLine(string.Format(@"3. Updaten Sie unicorn 2 nach folgender Anleitung: <a href=""http://hilfe.nordlicht.example/manuellupdaten"">hilfe.nordlicht.example/manuellupdaten</a><br><br>"));
                            sbHtml.AppendLine(string.Format(@"Abschließend starten Sie den betroffenen PC / Server einmal neu, danach sollten die Abgleiche wieder wie gewohnt ausgeführt werden."));
                            mailHtml = sbHtml.ToString();

                            List<string> mailList = new List<string>();
                            if (appSettings != null)
                            {
                                if (appSettings.MailWarningMail.Contains(";"))
                                {
                                    string[] mails = appSettings.MailWarningMail.Split(';');
                                    mailList.AddRange(mails.Where(mailAddy => mailAddy.Contains("@")).Select(mailAddy => mailAddy.Replace(";", string.Empty).Trim()));
                                }
                                else
                                {
                                    if (appSettings.MailWarningMail.Trim().HasContent() && appSettings.MailWarningMail.Contains("@"))
                                        mailList.Add(appSettings.MailWarningMail);
                                    else
                                        mailList.Add(emailaddy);
                                }
                            }
                            else
                            {
                                mailList.Add(emailaddy);
                            }
                            if (mailList.Count > 0)
                            {
                                Mailer mailer = new Mailer
                                {
                                    from = @"noreply@nordlicht.example",
                                    to = mailList,
                                    subject = @"unicorn 2 - Programmdateien fehlerhaft, manuelles Update nötig",
                                    textPlain = mailText,
                                    server = @"mailout.nordlicht.example",
                                    port = 587,
                                    login = @"<SMTP_LOGIN>",
                                    pass = @"<SMTP_PASSWORD>"
                                };
                                mailer.GenerateHtmlFromTemplate(@"Sehr geehrter Anwender, sehr geehrte Anwenderin,", mailHtml);
                                // The save has its own try block, so a database failure after a
                                // successful send leaves the counter at 0 only in memory for this
                                // run.
                                if (mailer.Send())
                                {
                                    appSettings.ClrProblemCounter = 0;
                                    // io stuff
                                    try
                                    {
                                        DatabaseConnector.DoWith(unicorn => { SettingsConnector.SaveSettings(unicorn, "Core", appSettings); }, new UnicornLogin());
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
            }
                catch (Exception ex)
                {
                    // warum sollte hier eine exception fliegen..
                    Log.Warning(ex);
                }
            // io stuff
            try
            {
                // Only when the license holds an e-mail are crash reports tagged, with that
                // e-mail, the licence value as identifier, and a display name built from GetFirma,
                // GetInhaber and GetKdNr. A failed license read leaves the reporter untouched.
                DatabaseConnector.DoWith(licence =>
                {
                    if (Lic.GetEMail(licence).HasContent())
                    {
                        Raygun.EMail = Lic.GetEMail(licence);
                        Raygun.Identifier = Lic.GetLicence(licence);
                        Raygun.FullName = string.Format("{0} ({1}), KdNr: {2}", Lic.GetFirma(licence), Lic.GetInhaber(licence), Lic.GetKdNr(licence));
                    }
                }, new LicenceLogin());
            }
            catch
            {
            }
            // Registered before Run, so it sees unhandled exceptions from any thread in the app
            // domain. Branches are tried in order: exact SocketException, thread abort or
            // interrupt, missing file, invalid operation, and everything else.
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs args)
            {
                // An exact type match, so a subclass of SocketException does not enter this branch
                // and falls through to the final branch.
                if (args.ExceptionObject.GetType() == typeof(SocketException))
                {
                    // Up to four pings of 500 ms each to a public host decide whether the socket
                    // error is logged as an unreachable server or as a lost internet connection.
                    IPStatus ping = IPStatus.Unknown;
                    // test1
                    try
                    {
                        Ping pony = new Ping();
                        // Send can throw, for example when the name cannot be resolved. The empty
                        // catch then keeps ping at its previous value.
                        PingReply pongie = pony.Send("google.de", 500);
                        if (pongie != null)
                        {
                            ping = pongie.Status;
                        }
                    }
                    catch
                    {
                    }
                    // Success on the first try means the internet works, so the failure is logged
                    // as an unreachable server.
                    if (ping == IPStatus.Success)
                    {
                        string broken = "unknown";
                        try
                        {
                            SocketException ex = args.ExceptionObject as SocketException;
                            if (ex != null)
                            {
                                // The regex removes every character except digits, '-', '?', '+',
                                // '.' and ':'. What is left of the message is mostly the numeric
                                // endpoint, plus any other digits or dots it contained. If this
                                // throws, the text stays "unknown".
                                broken = Regex.Replace(ex.Message, @"[^-?\d+\.\:]", string.Empty);
                            }
                        }
                        catch
                        {
                        }
                        Log.Warning("CoreService", "Server was unreachable: " + broken);
                    }
                    else
                    {
                        // test2
                        try
                        {
                            // Second try. A success here goes to the server-unreachable log at the
                            // end of this else block.
                            Ping pony = new Ping();
                            PingReply pongie = pony.Send("google.de", 500);
                            if (pongie != null)
                            {
                                ping = pongie.Status;
                            }
                        }
                        catch
                        {
                        }
                        if (ping != IPStatus.Success)
                        {
                            // test3
                            try
                            {
                                Ping pony = new Ping();
                                PingReply pongie = pony.Send("google.de", 500);
                                if (pongie != null)
                                {
                                    ping = pongie.Status;
                                }
                            }
                            catch
                            {
                            }
                            // A success on the third try logs an unreachable server. A failure
                            // moves on to a fourth and last ping.
                            if (ping != IPStatus.Success)
                            {
                                // test4
                                try
                                {
                                    Ping pony = new Ping();
                                    PingReply pongie = pony.Send("google.de", 500);
                                    if (pongie != null)
                                    {
                                        ping = pongie.Status;
                                    }
                                }
                                catch
                                {
                                }
                                // The lost-connection warning is logged only if all four tries
                                // failed. A success that comes only on the fourth try logs nothing
                                // at all.
                                if (ping != IPStatus.Success)
                                {
                                    Log.Warning("CoreService", "No connection to the Internet is currently available.");
                                }
                            }
                            else
                            {
                                string broken = "unknown";
                                try
                                {
                                    SocketException ex = args.ExceptionObject as SocketException;
                                    if (ex != null)
                                    {
                                        broken = Regex.Replace(ex.Message, @"[^-?\d+\.\:]", string.Empty);
                                    }
                                }
                                catch
                                {
                                }
                                Log.Warning("CoreService", "Server was unreachable: " + broken);
                            }
                        }
                        else
                        {
                            string broken = "unknown";
                            try
                            {
                                SocketException ex = args.ExceptionObject as SocketException;
                                if (ex != null)
                                {
                                    broken = Regex.Replace(ex.Message, @"[^-?\d+\.\:]", string.Empty);
                                }
                            }
                            catch
                            {
                            }
                            Log.Warning("CoreService", "Server was unreachable: " + broken);

                        }
                    }
                }
                else if (args.ExceptionObject is ThreadAbortException || args.ExceptionObject is ThreadInterruptedException)
                    Thread.ResetAbort();
                else if (args.ExceptionObject is FileNotFoundException)
                {
                    // Missing program files: the code logs a warning, reloads the settings, mails
                    // a plain-text request for a manual update and then exits.
                    Log.Warning(@"Some files are missing, please update unicorn 2 manually: hilfe.nordlicht.example/manuellupdaten");
                    // io stuff
                    try
                    {
                        // The settings are read again at the time of the exception. If the load
                        // fails, the captured value from startup stays in place.
                        DatabaseConnector.DoWith(unicorn => { appSettings = SettingsConnector.LoadSettings(unicorn); }, new UnicornLogin());
                    }
                    catch
                    {
                    }
                    if (appSettings != null)
                    {
                        try
                        {
                            string mailText = string.Empty;
                            StringBuilder sbMail = new StringBuilder();
                            sbMail.AppendLine(string.Format(@"Sehr geehrter Anwender, sehr geehrte Anwenderin,"));
                            sbMail.AppendLine(string.Format(string.Empty));
                            sbMail.AppendLine(string.Format(@"unicorn 2 hat festgestellt, dass Programmdateien fehlen oder blockiert wurden, bzw. in Quarantäne verschoben wurden."));
                            sbMail.AppendLine(string.Format(@"Um einen reibungslosen Abgleich mit den angebundenen Marktplätzen sicherstellen zu können, führen Sie bitte folgende"));
                            sbMail.AppendLine(string.Format(@"Anleitung auf dem PC / Server aus, wo unicorn 2 installiert ist / ausgeführt wird:"));
                            sbMail.AppendLine(string.Format(string.Empty));
                            sbMail.AppendLine(string.Format(@"1. Halten Sie beide unicorn 2 Dienste an und schließen Sie die etwaige offene unicorn 2 Konfigurationsoberfläche"));
                            sbMail.AppendLine(string.Format(@"2. Fügen Sie das komplette unicorn 2 Programmverzeichnis als Ausnahme in Ihren AntiViren - Programmen hinzu"));
                            sbMail.AppendLine(string.Format(@"   ({0})", UnicornEnvironment.LocalPath));
                            sbMail.AppendLine(string.Format(@"3. Updaten Sie unicorn 2 nach folgender Anleitung: http://hilfe.nordlicht.example/manuellupdaten"));
                            sbMail.AppendLine(string.Format(string.Empty));
                            sbMail.AppendLine(string.Format(@"Abschließend starten Sie den betroffenen PC / Server einmal neu, danach sollten die Abgleiche wieder wie gewohnt ausgeführt werden."));
                            sbMail.AppendLine(string.Format(string.Empty));
                            sbMail.AppendLine(string.Format(@"Mit freundlichen Grüßen"));
                            sbMail.AppendLine(string.Format(@"und den besten Wünschen,"));
                            sbMail.AppendLine(string.Format(string.Empty));
                            sbMail.AppendLine(string.Format(@"Nordlicht Systeme"));
                            mailText = sbMail.ToString();

                            List<string> mailList = new List<string>();
                            // Here a single value without ';' is used as it is, with no '@' check
                            // and no fallback to the license address, unlike the startup mails.
                            if (appSettings.MailWarningMail.Contains(";"))
                            {
                                foreach (var mailAddy in appSettings.MailWarningMail.Split(';'))
                                {
                                    if (mailAddy.Contains("@"))
                                        mailList.Add(mailAddy.Replace(";", string.Empty).Trim());
                                }
                            }
                            else
                                mailList.Add(appSettings.MailWarningMail);
                            // textHtml is set empty and no template is generated, so this mail
                            // carries only the plain-text body.
                            Mailer mailer = new Mailer
                            {
                                from = @"noreply@nordlicht.example",
                                to = mailList,
                                subject = @"unicorn 2 - bitte manuell updaten!",
                                textHtml = string.Empty,
                                textPlain = mailText,
                                server = @"mailout.nordlicht.example",
                                port = 587,
                                login = @"<SMTP_LOGIN>",
                                pass = @"<SMTP_PASSWORD>"
                            };
                            // Any exception while building or sending the mail is swallowed by the
                            // surrounding catch.
                            mailer.Send();
                        }
                        catch
                        {
                        }
                    }
                    // Reached after the mail attempt, whether it succeeded, failed or threw.
                    ExitEnvironment(0);
                }
                else if (args.ExceptionObject is InvalidOperationException)
                {
                    // io stuff
                    InvalidOperationException ioe = null;
                    // ioe stays null if the wrapped cast does not set it, and the check below then
                    // skips the settings change.
                    ExceptionUtils.DoCatched(() => { ioe = args.ExceptionObject as InvalidOperationException; });
                    try
                    {
                        // Only invalid-operation errors whose message contains "enumeration", in
                        // any casing, turn off SortImages in the stored settings. Other
                        // invalid-operation errors are dropped here without logging.
                        if (ioe != null && ioe.Message.ToLower().Contains("enumeration"))
                        {
                            DatabaseConnector.DoWith(unicorn =>
                            {
                                appSettings = SettingsConnector.LoadSettings(unicorn);
                                if (appSettings != null)
                                {
                                    appSettings.SortImages = false;
                                    // This save passes an extra true argument, unlike the other
                                    // saves under the Core key in this method.
                                    SettingsConnector.SaveSettings(unicorn, "Core", appSettings, true);
                                }
                            }, new UnicornLogin());
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Every other exception is logged and sent to the crash reporter. The as-cast
                    // yields null when the thrown object is not an Exception.
                    Log.Wtf("CoreService", "Unhandled Exception");
                    Log.Wtf(args.ExceptionObject as Exception);
                    Raygun.Send(args.ExceptionObject as Exception);
                }
            };
            // The log identity is set only here, so the warnings logged above during the checks
            // are written before it is set.
            Log.Identity("Core");
            Log.Method();

            try
            {
                Log.Info("Running core service");
                // A new CoreService instance is handed to Run. Any exception that escapes is
                // logged and rethrown with a bare throw, which keeps the original stack trace.
                Run(new CoreService());
            }
            catch (DatabaseException ex)
            {
                // Database errors are logged at Error level and all other exceptions at Wtf level.
                // Both are rethrown, so the process start still fails.
                Log.Error(ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.Wtf(ex);
                throw;
            }
        }

        #endregion
    }
}
