/*
 * Applies a cancellation reported by a shop to the matching order in the Wawi and records it in
 * the unicorn database. SetStorno finds the stored order by its shop id and loads the Wawi order,
 * falling back to a replacement order id. It then either sets the order's cancel flag or, when the
 * order is already on a pick list, logs that and mails the licence address instead. Afterwards the
 * order is marked cancelled in unicorn, an optional workflow event is fired and cancellation
 * statistics are sent.
 */
namespace Draderel.Wawi.JTL
{
    using System;
    using System.IO;
    using System.Text;
    using System.Collections.Generic;
    using Draderel.Common.Database;
    using Draderel.Common.Database.Unicorn;
    using Draderel.Common.Logging;
    using Draderel.Common.Settings;
    using Draderel.Common.Utils;
    using Draderel.Interface;
    using Draderel.Utils;
    using Draderel.Wawi.JTL.NewTable;
    
    using Draderel.Wawi.JTL.Table;
    using Draderel.Wawi.JTL.Workflow;
    using TBestellung = Draderel.Wawi.JTL.NewTable.TBestellung;

    public partial class JtlConnector
    {
        #region Constants and Static Members

        public static Version MinVersion = new Version("0.9.9924");

        #endregion

        #region Public Methods

        #region Stornos
        
        /// <summary>
        /// Every failure inside the main block is logged as a warning and never rethrown to the
        /// caller.
        /// </summary>
        public virtual void SetStorno(DatabaseConnector wawi, DatabaseConnector unicorn, Storno storno, string licence, ShopSettings shopSettings, string licenceMail)
        {
            var ubestellung = UBestellung.GetByShopId(unicorn, Shop, storno.Bestellung);
            // Without a stored order for this shop and shop order there is nothing to cancel, and
            // the call ends silently.
            if (ubestellung == null)
            {
                return;
            }

            // Statuses other than Storniert are ignored, and the Canceled flag set further down
            // makes later calls for the same order do nothing.
            if (!ubestellung.Canceled && (storno.Bestellung.BestellStatus == Status.Storniert))
            {
                try
                {
                    var tbestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, ubestellung.WawiOrderId).ExecuteFirst();
                    if (tbestellung == null)
                    {
                        try
                        {
                            // Failures in the fallback lookup are passed on to the outer handler,
                            // so the order is not marked cancelled and is handled again later.
                            var newWawiOrderId = TBestellungAlt.GetNewWawiOrderId(wawi, ubestellung.WawiOrderId);
                            // A result of 0 or less means no replacement id was found, and
                            // tbestellung stays null.
                            if (newWawiOrderId > 0)
                            {
                                tbestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, newWawiOrderId).ExecuteFirst();
                            }
                        }
                        catch
                        {
                            throw;
                        }   
                    }
                    // If no Wawi order was found by either id, nothing is changed in the Wawi, but
                    // the order is still marked cancelled in unicorn below.
                    if (tbestellung != null)
                    {
                        // An order already on a pick list is not flagged as cancelled in the Wawi;
                        // a log entry and a mail ask the user to stop its delivery instead.
                        if (!TPicklistePos.BestellungAufPickliste(wawi, storno.Bestellung))
                        {
                            // set Storno in Wawi
                            tbestellung.Storno = 1;
                            // The flag set on the loaded object reaches the Wawi only through this
                            // procedure call.
                            JTL.Procedures.Wawi.BestellungAendern(wawi, tbestellung);
                            #region Log
                            TLog.OrderChanged(wawi, storno.Bestellung, "Bestellung vom Kunden storniert");
                            #endregion
                        }
                        else
                        {
                            #region Log
                            TLog.OrderChanged(wawi, storno.Bestellung, "Bestellung vom Kunden storniert, ACHTUNG: Bestellung war bereits auf Pickliste, ein Storno in der Wawi konnte daher nicht gesetzt werden!");
                            #endregion
                            #region Mail

                            try
                            {
                                // The plain-text body holds the full letter with greeting and
                                // closing; the HTML body below holds only the core message, and
                                // the greeting is passed to the template separately.
                                string textPlain = string.Empty;
                                var textSb = new StringBuilder();
                                textSb.AppendLine(string.Format("Sehr geehrter Anwender, sehr geehrte Anwenderin,"));
                                textSb.AppendLine(string.Format(""));
                                textSb.AppendLine(string.Format("die Bestellung {0} vom {1} (Marktplatz: {2})", ubestellung.MarketplaceOrderId, ubestellung.OrderDate, ubestellung.Marketplace));
                                textSb.AppendLine(string.Format("wurde storniert."));
                                textSb.AppendLine(string.Format("In der Wawi existiert jedoch bereits eine Pickliste, auf der diese Bestellung aufgeführt ist,"));
                                textSb.AppendLine(string.Format("weshalb ein Storno daher nicht automatisch in der Wawi gesetzt werden kann."));
                                textSb.AppendLine(string.Format("Bitte achten Sie daher darauf, die stornierte Bestellung nicht auszuliefern."));
                                textSb.AppendLine(string.Format(""));
                                textSb.AppendLine(string.Format("Mit freundlichen Grüßen"));
                                textSb.AppendLine(string.Format("und den besten Wünschen,"));
                                textSb.AppendLine(string.Format(""));
                                textSb.AppendLine(string.Format("Fabrikam Labs"));

                                textPlain = textSb.ToString();

                                var textHtml = string.Empty;
                                var sbHtml = new StringBuilder();
                                sbHtml.AppendLine(string.Format("die Bestellung {0} vom {1} (Marktplatz: {2})<br>", ubestellung.MarketplaceOrderId, ubestellung.OrderDate, ubestellung.Marketplace));
                                sbHtml.AppendLine(string.Format("wurde storniert.<br>"));
                                sbHtml.AppendLine(string.Format("In der Wawi existiert jedoch bereits eine Pickliste, auf der diese Bestellung aufgeführt ist, weshalb ein Storno daher nicht automatisch in der Wawi gesetzt werden kann.<br>"));
                                sbHtml.AppendLine(string.Format("<b>Bitte achten Sie daher darauf, die stornierte Bestellung nicht auszuliefern.</b><br>"));

                                textHtml = sbHtml.ToString();

                                try
                                {
                                    // Sender, mail server, port and login are fixed here; only the
                                    // recipient comes from the licenceMail argument.
                                    var mail = new Mailer()
                                    {
                                        from = "noreply@fabrikam-labs.example",
                                        to = new List<string>() { licenceMail },
                                        subject = "unicorn 2 - Bestellung storniert die bereits auf Pickliste war!",
                                        textPlain = textPlain,
                                        server = "mailout.fabrikam-labs.example",
                                        port = 587,
                                        login = "<SMTP_LOGIN>",
                                        pass = "<SMTP_PASSWORD>"
                                    };

                                    mail.GenerateHtmlFromTemplate("Sehr geehrter Anwender, sehr geehrte Anwenderin,", textHtml);
                                    mail.Send();
                                }
                                catch (Exception ex)
                                {
                                    // A failed send is only logged, so the cancellation is still
                                    // recorded in unicorn afterwards.
                                    Log.Warning(ex);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex);
                            }
                            #endregion
                        }                    
                    }

                    var bestellung = ubestellung.ToBestellung(unicorn);

                    // Once this succeeds, the Canceled check above skips every later call for this
                    // order; an exception before this line leaves the order unmarked.
                    UBestellung.SetCanceled(unicorn, Shop, bestellung, true);

                    // The pick-list check is queried again rather than reused; the workflow event
                    // fires only for orders not on a pick list and only when UseJTLWorkflow is
                    // set.
                    if (!TPicklistePos.BestellungAufPickliste(wawi, storno.Bestellung) && shopSettings.UseJTLWorkflow)
                    {
                        try
                        {
                            // A missing workflow assembly skips the event without a log entry;
                            // errors from creating or running the workflow are logged and do not
                            // undo the cancellation.
                            if (File.Exists(shopSettings.JTLWorkflowAssemblyPath))
                            {
                                var jtlWorkflow = new JTLWorkflow(wawi, unicorn, Shop, shopSettings);
                                jtlWorkflow.Auftrag(bestellung, JTLWorkflow.AuftragEvent.AuftragStorniert);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex);
                        }                    
                    }

                    // The statistic flag is set only when SendCancelled reports success, so a
                    // failed send leaves it unset.
                    if (Common.Statistic.SendCancelled(bestellung, licence))
                    {
                        UBestellung.SetStatistic(unicorn, Shop, bestellung, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }
            }
        }

        #endregion
        

        #endregion
    }
}
