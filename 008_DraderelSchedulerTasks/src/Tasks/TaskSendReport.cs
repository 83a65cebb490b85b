/*
 * Builds and mails a daily report of products that keep failing to sync, once per run of this
 * scheduled task. DoWork checks the settings and the send interval, then collects flagged UArtikel
 * entries from every active shop into two maps: one keyed by numeric error id and one holding
 * free-text messages. It renders a plain-text and an HTML report through the Generate* helpers,
 * uploads both, and mails a link to the HTML copy. The helpers share those two maps and, one shop
 * at a time, look up product names and numbers in the Wawi database. MailLastSent is updated only
 * after a successful send, so a run that stops early is retried on the next run.
 */
using Draderel.Common.Database;
using Draderel.Common.Database.Licence;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Licence;
using Draderel.Scheduler.Executor;
using Draderel.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Draderel.Common.Settings;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Wawi.JTL.Table;
using Draderel.Common.Upload;
using Draderel.Wawi;

namespace Draderel.Scheduler.Tasks.Tasks
{
	/// <summary>
	/// Scheduled task whose DoWork collects, renders, uploads and mails the error report; the
	/// public static helpers render the per-shop and per-error sections.
	/// </summary>
	public class TaskSendReport : Task
	{
		/// <summary>
		/// Message fragments that mark an error as too generic to report. Matching is a
		/// case-insensitive substring test, so a message such as "Unknown Exception while saving"
		/// is dropped because it contains "unknown".
		/// </summary>
		private static List<string> errorAusschluesse = new List<string>() { "unerwarteter fehler", "unknown error", "unknown exception", "unknown", "unbekannt" };

		/// <summary>
		/// Runs the whole report in one unicorn connection and returns 0 on every path that reaches
		/// a return. Early exits (inactive, too soon, no valid mail, nothing to report, failed
		/// upload) leave MailLastSent unchanged.
		/// </summary>
		protected override int DoWork()
		{
			try
			{
				Log.Method();
				try
				{
					// Everything runs inside this delegate, so a return in it ends the report for
					// this run, not DoWork.
					DatabaseConnector.DoWithUnicorn(delegate (DatabaseConnector unicorn)
					{
						ApplicationSettings appSettings = SettingsConnector.LoadSettings(unicorn);

						// Sends at most about once a day. The window is 23h55m rather than 24h, so
						// a run starting a few minutes early still qualifies. Example: now is
						// 07:56, so the cutoff is 08:01 yesterday; a last send at 08:00 yesterday
						// passes, but at 07:54 the cutoff is 07:59 and it does not.
						if (appSettings.MailWarningActive
							&& (appSettings.MailLastSent < DateTime.Now.AddHours(-23).AddMinutes(-55))
							)
						{
							Log.Info("Error-reporting is active");

							// A separate connection to the licence database supplies the customer
							// number, licence, company and owner shown in the report; the licence
							// value also goes to the uploads.
							var licence = new DatabaseConnector();
							licence.Connect(new LicenceLogin(), false);

							var kdNr = Lic.GetKdNr(licence);
							var lizenz = Lic.GetLicence(licence);
							var firma = Lic.GetFirma(licence);
							var inhaber = Lic.GetInhaber(licence);

							// An empty recipient setting is filled from the licence e-mail and
							// saved at once, so later runs reuse it. Save failures are swallowed
							// by DoCatched.
							if (!appSettings.MailWarningMail.HasContent())
							{
								appSettings.MailWarningMail = Lic.GetEMail(licence);
								ExceptionUtils.DoCatched(delegate ()
								{
									SettingsConnector.SaveSettings(unicorn, "TaskSendReport", appSettings);
								});
							}

							// A recipient is accepted if it contains at least one "@". Otherwise
							// reporting switches itself off and the setting is saved, so it stays
							// off until it is set again.
							if (!appSettings.MailWarningMail.HasContent() || !appSettings.MailWarningMail.Contains("@"))
							{
								Log.Warning("Mail is missing or invalid for error-reporting. Abort action now, please set mail and reactivate error-reporting!");
								appSettings.MailWarningActive = false;

								ExceptionUtils.DoCatched(delegate ()
								{
									SettingsConnector.SaveSettings(unicorn, "TaskSendReport", appSettings);
								});
								return;
							}

							// Per-shop results: known errors group the affected articles by
							// positive error id; unknown errors map each article to its message
							// text. Shops with no entries are never added.
							Dictionary<UShop, Dictionary<long, List<UArtikel>>> globalKnownErrors = new Dictionary<UShop, Dictionary<long, List<UArtikel>>>();
							Dictionary<UShop, Dictionary<UArtikel, string>> globalUnknownErrors = new Dictionary<UShop, Dictionary<UArtikel, string>>();

							// A failure in one shop is logged and the loop moves on to the next
							// shop; an ArgumentException is skipped without a log entry.
							foreach (UShop uShop in UShop.GetShops(unicorn))
							{
								try
								{
									ShopSettings shopSettings = SettingsConnector.LoadSettings(unicorn, uShop);
									// Only shops that are active and sync articles are scanned.
									if (shopSettings.ShopAktiv && shopSettings.SyncArtikel)
									{
										Log.Info("Collecting errors for error-reporting for shop: {0}({1})", uShop.Id, shopSettings.ShopName);

										DatabaseConnector.DoWithWawi(unicorn, uShop, delegate (DatabaseConnector wawi)
										{
											Dictionary<long, List<UArtikel>> uShopKnownErrors = new Dictionary<long, List<UArtikel>>();
											Dictionary<UArtikel, string> uShopUnknownErrors = new Dictionary<UArtikel, string>();

											// Lade/verarbeite alle fehlergeflaggten Artikel
											foreach (List<UArtikel> batch in UArtikel.WithFlag(unicorn, uShop, UArtikel.Flag.UploadReport).Split(200))
											{
												foreach (UArtikel uArtikel in batch)
												{
													// Wenn dieser Artikel schon die Anzahl an Fehlern hatte, die in den Einstellungen definiert wurde...
													if (uArtikel.ErrorCount >= appSettings.MailWarningTreshold)
													{
														// ...betrachte diese Fehler genauer...
														foreach (var errId in uArtikel.ErrorCodes)
														{
															// Positive codes are grouped by id. An article is
															// added once for each occurrence of the code in its
															// ErrorCodes.
															if (errId > 0)
															{
																if (!uShopKnownErrors.ContainsKey(errId))
																{
																	uShopKnownErrors.Add(errId, new List<UArtikel>());
																}
																uShopKnownErrors[errId].Add(uArtikel);
															}
															else
															{
																// Codes of zero or below carry no known id, so the
																// article's message text is used instead. Any
																// exception while checking the message skips only
																// that message.
																try
																{
																	if (uArtikel.Message.HasContent())
																	{
																		if (!errorAusschluesse.Any(ausschluss => uArtikel.Message.ToLower().Contains(ausschluss.ToLower())))
																		{
																			// One entry per article; several non-positive codes
																			// on the same article all write the same message, so
																			// the entry is simply overwritten.
																			if (!uShopUnknownErrors.ContainsKey(uArtikel))
																			{
																				uShopUnknownErrors.Add(uArtikel, string.Empty);
																			}
																			uShopUnknownErrors[uArtikel] = uArtikel.Message;
																		}
																	}
																}
																catch { }
															}
														}

														// ...und setze das Flag zurück und gib der Erkennung Zeit um das richtig anzuzeigen
														UArtikel.ReplaceFlag(unicorn, uShop, new Draderel.Interface.Artikel() { LastCheck = uArtikel.LastCheck, WawiId = uArtikel.WawiArtId }, UArtikel.Flag.UploadReport, UArtikel.Flag.ReportUploaded, null);
													}
												}
											}

											// A shop is added to the global maps only if it
											// produced at least one entry of that kind.
											if (uShopKnownErrors.Count > 0) globalKnownErrors.Add(uShop, uShopKnownErrors);
											if (uShopUnknownErrors.Count > 0) globalUnknownErrors.Add(uShop, uShopUnknownErrors);
										});
									}
								}
								catch (ArgumentException)
								{
								}
								catch (Exception ex)
								{
									Log.Error("Inner error during error-reporting");
									Log.Error(ex);
								}
							}

							// So, zuerst einmal müssen wir alle nichtrelevanten errorKeys aus diesen "Aggregattoren" rauslöschen
							Dictionary<UShop, Dictionary<long, List<UArtikel>>> knownErrorsTmp = new Dictionary<UShop, Dictionary<long, List<UArtikel>>>();
							// Rebuilds the known-error map keeping only positive ids with
							// non-empty lists and drops shops left without any. The same
							// dictionary object is cleared and refilled, so later code sees the
							// filtered content under the same reference.
							foreach (KeyValuePair<UShop, Dictionary<long, List<UArtikel>>> uShopKnownErrors in globalKnownErrors)
							{
								Dictionary<long, List<UArtikel>> dict = new Dictionary<long, List<UArtikel>>();
								foreach (KeyValuePair<long, List<UArtikel>> qtyKnownErrors in uShopKnownErrors.Value)
								{
									if (qtyKnownErrors.Key > 0 && qtyKnownErrors.Value != null && qtyKnownErrors.Value.Count > 0)
									{
										dict.Add(qtyKnownErrors.Key, qtyKnownErrors.Value);
									}
								}
								if (dict.Count > 0) knownErrorsTmp.Add(uShopKnownErrors.Key, dict);
							}
							globalKnownErrors.Clear();

							foreach (KeyValuePair<UShop, Dictionary<long, List<UArtikel>>> knownError in knownErrorsTmp)
							{
								globalKnownErrors.Add(knownError.Key, knownError.Value);
							}

							// The logged number counts shop entries in both maps, not articles.
							// Example: one shop with both known and unknown errors logs 2.
							Log.Info("Error-reporting found {0} errors", globalKnownErrors.Count + globalUnknownErrors.Count);

							if (globalKnownErrors.Count > 0 || globalUnknownErrors.Count > 0)
							{
								Log.Info("Error-reporting is generating report");

								var plainBody = string.Empty;
								var htmlBody = string.Empty;

								// The shop list is loaded again, and its order sets the order of
								// the sections in both reports.
								List<UShop> uShops = UShop.GetShops(unicorn);

								// Plaintext report
								StringBuilder resultPlain = new StringBuilder();

								// The plain-text header lines are written once; each shop's
								// section is appended below them.
								resultPlain.AppendLine(string.Format("unicorn 2 - Fehlerbericht"));
								resultPlain.AppendLine(string.Format("für {0}, KdNr: {1}, Inhaber: {2}", firma, kdNr, inhaber));
								resultPlain.AppendLine(string.Format("Erstelldatum: {0} um {1} Uhr", DateTime.Now.ToString("dd.MM.yyyy"), DateTime.Now.ToString("HH:mm")));
								resultPlain.AppendLine(string.Format(""));

								bool foundErrorsPlain = false;
								foreach (UShop uShop in uShops)
								{
									// A shop's section is empty when it has no entries or when
									// none of its errors resolves to a listable article.
									string errorPlain = GeneratePlainBody(unicorn, uShop, globalKnownErrors, globalUnknownErrors);

									if (errorPlain.HasContent())
									{
										resultPlain.Append(errorPlain);
										foundErrorsPlain = true;
									}
								}

								// Returns without uploading or mailing when no shop produced text,
								// so MailLastSent stays old and the next run tries again.
								if (!foundErrorsPlain)
								{
									Log.Info("No error (with message) were found");
									return;
								}

								plainBody = resultPlain.ToString();
								plainBody = TextUtils.ConvertUmlaute(plainBody);

								var txtUrl = string.Empty;
								// txtUrl is read right after OnCreate returns; the HTML step runs
								// only if the success callback has set it by then. An upload error
								// is logged and leaves txtUrl empty, which ends this run.
								new MediaUploadTask(new MediaFile(MediaFileType.TXT, System.Text.Encoding.UTF8.GetBytes(plainBody)), lizenz, delegate (string url)
								{
									txtUrl = url;

								}, delegate (Exception e)
								{
									Log.Warning("Error on uploading plain report");
									Log.Warning(e);
								}).OnCreate();

								if (txtUrl.HasContent())
								{
									// Html report
									var head = string.Empty;
									var body = string.Empty;
									var foot = string.Empty;

									// Filled by GenerateHtmlBody with the id of each shop that has
									// entries. GenerateHtmlHeader needs it, so the body must be
									// built before the head even though the head comes first in
									// the page.
									List<long> errorShops = new List<long>();
									var first = true;
									foreach (UShop uShop in uShops)
									{
										// first is true until a shop has produced content. Only
										// that shop's tab pane gets the active class.
										string error = GenerateHtmlBody(unicorn, uShop, globalKnownErrors, globalUnknownErrors, errorShops, first);

										if (error.HasContent())
										{
											body += error;
											first = false;
										}
									}

									// Still true means no shop produced HTML content, so the run
									// ends after the text upload but before any mail.
									if (first)
									{
										Log.Info("No error (with message) were found");
										return;
									}

									// Builds the download link for the plain report. The fixed
									// storage prefix is stripped from txtUrl to get the file name
									// on the server, and the download file name carries the date,
									// time and customer number.
									var pswUrl = string.Format("http://storage.telmevik-software.example/download.php?fileFolder=txt&filenameOnServer={0}&filenameOnDownload=unicorn_2_Fehlerbericht_{1}_{2}_Uhr_zu_KdNr_{3}.txt", txtUrl.Replace("http://storage.telmevik-software.example/files/txt/", string.Empty), DateTime.Now.ToString("dd-MM-yyyy"), DateTime.Now.ToString("HH-mm"), kdNr);

									// Closes the five divs opened by the container, row, column,
									// and the tabbable and tab-content wrappers added to head.
									foot = "</div></div></div></div></div></body></html>";

									head += "<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>unicorn 2 Fehlerbericht</title><meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\"><meta name=\"description\" content=\"unicorn 2 Fehlerbericht\"><meta name=\"author\" content=\"unicorn 2 by telmevik software - www.draderel.example\">";
									head += "<!--link rel=\"stylesheet/less\" href=\"less/bootstrap.less\" type=\"text/css\" /--><!--link rel=\"stylesheet/less\" href=\"less/responsive.less\" type=\"text/css\" /--><!--script src=\"js/less-1.3.3.min.js\"></script--><!--append '#!watch' to the browser URL, then refresh the page. -->";
									head += "<link href=\"css/bootstrap.min.css\" rel=\"stylesheet\"><link href=\"css/style.css\" rel=\"stylesheet\">";
									head += "<!-- HTML5 shim, for IE6-8 support of HTML5 elements --><!--[if lt IE 9]><script src=\"js/html5shiv.js\"></script><![endif]-->";
									head += "<script type=\"text/javascript\" src=\"js/jquery.min.js\"></script><script type=\"text/javascript\" src=\"js/bootstrap.min.js\"></script><script type=\"text/javascript\" src=\"js/scripts.js\"></script>";
									head += "<!-- Fav and touch icons -->  <link rel=\"apple-touch-icon-precomposed\" sizes=\"144x144\" href=\"img/apple-touch-icon-144-precomposed.png\">  <link rel=\"apple-touch-icon-precomposed\" sizes=\"114x114\" href=\"img/apple-touch-icon-114-precomposed.png\">  <link rel=\"apple-touch-icon-precomposed\" sizes=\"72x72\" href=\"img/apple-touch-icon-72-precomposed.png\">  <link rel=\"apple-touch-icon-precomposed\" href=\"img/apple-touch-icon-57-precomposed.png\">  <link rel=\"shortcut icon\" href=\"img/favicon.png\">";
									head += "</head><body><div class=\"container\"><div class=\"row clearfix\"><div class=\"col-md-12 column\"><div class=\"jumbotron\">";
									head += "<div class=\"header\"><img src=\"img/safety.png\" alt=\"draderel-Fehlerbericht-Logo\"><h1>unicorn 2 - Fehlerbericht</h1></div>";
									head += string.Format("<br /><p>Sie erhalten wie in den Einstellungen von unicorn 2 angegeben einen Fehlerbericht zu allen Artikeln, die derzeit wiederholt Fehler hatten. Wenn möglich schauen Sie sich die betroffenen Artikel an und versuchen Sie die jeweiligen Fehler zu beheben.</p><br /><p>");
									head += string.Format("<a href=\"{0}\" target=\"_blank\"><button type=\"button\" class=\"btn btn-success btn-default\">Fehlerbericht downloaden</button></a><br /><font size=\"-1\">Erstellt am {1} um {2} Uhr ", pswUrl, DateTime.Now.ToString("dd.MM.yyyy"), DateTime.Now.ToString("HH:mm"));
									// Licence values are HTML-encoded because they come from the
									// database and end up inside markup.
									head += string.Format("<br />für {0}, KdNr: {1}, Inhaber: {2}</font></p></div>", WebUtility.HtmlEncode(Convert.ToString(firma)), WebUtility.HtmlEncode(Convert.ToString(kdNr)), WebUtility.HtmlEncode(Convert.ToString(inhaber)));
									head += "<div class=\"tabbable\" id=\"tabs-fehlerbericht\">";
									// Tab links are generated from errorShops, which is complete
									// only after the body loop above has run.
									head += GenerateHtmlHeader(errorShops, uShops);
									head += "<div class=\"tab-content\">";

									htmlBody = head + body + foot;

									Log.Info("Error-reporting is uploading report");

									var pswHtmlUrl = String.Empty;

									new MediaUploadTask(new MediaFile(MediaFileType.HTML, System.Text.Encoding.UTF8.GetBytes(htmlBody)), lizenz, delegate (string url)
									{
										pswHtmlUrl = url;
									}, delegate (Exception e)
									{
										Log.Warning("Error on uploading html report");
										Log.Warning(e);
									}).OnCreate();

									// The mail is only built and sent if the HTML upload returned
									// a URL; the mail text links to that copy.
									if (pswHtmlUrl.HasContent())
									{
										Log.Info("Error-reporting is sending mail");

										var plainMsg = string.Empty;

										var sbp = new StringBuilder();
										sbp.AppendLine(string.Format("Sehr geehrter Anwender, sehr geehrte Anwenderin,"));
										sbp.AppendLine(string.Format(""));
										sbp.AppendLine(string.Format("(betrifft: {0}, KdNr: {1}, Inhaber: {2})", firma, kdNr, inhaber));
										sbp.AppendLine(string.Format(""));
										sbp.AppendLine(string.Format("Sie erhalten wie in den Einstellungen von unicorn 2 angegeben einen Fehlerbericht zu allen Artikeln, die derzeit wiederholt Fehler hatten."));
										sbp.AppendLine(string.Format("Wenn möglich schauen Sie sich die betroffenen Artikel an und versuchen Sie die jeweiligen Fehler zu beheben."));
										sbp.AppendLine(string.Format(""));
										sbp.AppendLine(string.Format("Sie können den Bericht unter folgender URL abrufen:"));
										sbp.AppendLine(string.Format("{0}", pswHtmlUrl));
										sbp.AppendLine(string.Format(""));
										sbp.AppendLine(string.Format("Hinweis: Der Bericht ist maximal 3 Monate ab Erstelldatum ({0} Uhr) online.", DateTime.Now.ToString("dd.MM.yyyy HH:mm")));
										sbp.AppendLine(string.Format(""));
										sbp.AppendLine(string.Format("Mit freundlichen Grüßen"));
										sbp.AppendLine(string.Format("und den besten Wünschen,"));
										sbp.AppendLine(string.Format(""));
										sbp.AppendLine(string.Format("telmevik software"));
										plainMsg = sbp.ToString();

										var htmlMsg = string.Empty;

										var sbh = new StringBuilder();
										sbh.AppendLine(string.Format("(betrifft: {0}, KdNr: {1}, Inhaber: {2})<br><br>", WebUtility.HtmlEncode(Convert.ToString(firma)), WebUtility.HtmlEncode(Convert.ToString(kdNr)), WebUtility.HtmlEncode(Convert.ToString(inhaber))));
										sbh.AppendLine(string.Format("Sie erhalten wie in den Einstellungen von unicorn 2 angegeben einen Fehlerbericht zu allen Artikeln, die derzeit wiederholt Fehler hatten.<br>"));
										sbh.AppendLine(string.Format("Wenn möglich schauen Sie sich die betroffenen Artikel an und versuchen Sie die jeweiligen Fehler zu beheben.<br>"));
										sbh.AppendLine(string.Format("<br>Sie können den Bericht unter folgender URL abrufen:<br><a href=\"{0}\" target=\"_blank\">{0}</a><br>", pswHtmlUrl));
										sbh.AppendLine(string.Format("<br>Hinweis: Der Bericht ist maximal 3 Monate ab Erstelldatum ({0} Uhr) online.<br>", DateTime.Now.ToString("dd.MM.yyyy HH:mm")));
										htmlMsg = sbh.ToString();

										var recipients = new List<string>();

										if (appSettings.MailWarningMail.Contains(";"))
										{
											var mails = appSettings.MailWarningMail.Split(';');
											foreach (var m in mails)
											{
												if (m.Contains("@"))
												{
													recipients.Add(m.Replace(";", string.Empty).Trim());
												}
											}
										}
										else
										{
											recipients.Add(appSettings.MailWarningMail);
										}

										var mailer = new Utils.Mailer()
										{
											from = "noreply@telmevik-software.example",
											to = recipients,
											subject = string.Format("unicorn 2 - Fehlerbericht zu {0}, KdNr: {1}", firma, kdNr),
											textPlain = plainMsg,
											server = "mailout.telmevik-software.example",
											port = 587,
											login = "<SMTP_LOGIN>",
											pass = "<SMTP_PASSWORD>"
										};

										// The HTML body is produced from a template with the
										// greeting and htmlMsg; the plain text is set above
										// through textPlain.
										mailer.GenerateHtmlFromTemplate("Sehr geehrter Anwender, sehr geehrte Anwenderin,", htmlMsg);

										// MailLastSent is stored only after a successful send,
										// which starts the next 23h55m window. A failure while
										// saving it is ignored; the mail has already gone out.
										if (mailer.Send())
										{
											try
											{
												appSettings.MailLastSent = DateTime.Now;
												SettingsConnector.SaveSettingsWithoutDelete(unicorn, "TaskSendReport", appSettings);
											}
											catch { }

											foreach (string recipient in recipients)
											{
												Log.Info("Error-reporting send mail successfully to {0}", recipient);
											}
										}
										else
										{
											// A failed send leaves MailLastSent unchanged, so the
											// next run that passes the checks tries again.
											Log.Info("Error-reporting has problems on sending mail");
										}
									}
								}
							}
						}
					});
				}
				catch (ArgumentException)
				{}
				catch (Exception ex)
				{
					Log.Error("Outer error during error-reporting");
					Log.Error(ex);
				}

				return 0;
			}
			catch (System.Threading.ThreadAbortException)
			{
				System.Threading.Thread.ResetAbort();
				return 0;
			}
		}

		/// <summary>
		/// Builds the tab bar from the shop ids in errorShops, in the order they were added. Ids
		/// not found in uShops are skipped. The first listed shop gets the active class, and each
		/// link targets the pane id "shopid-{id}" created by GenerateHtmlBody.
		/// </summary>
		public static string GenerateHtmlHeader(List<long> errorShops, List<UShop> uShops)
		{
			string result = string.Empty;

			result = "<ul class=\"nav nav-tabs\">";

			bool first = true;
			foreach (long shopId in errorShops)
			{
				UShop item = uShops.Find(u => u.Id == shopId);
				if (item != null)
				{
					result += string.Format("<li{0}><a href=\"#shopid-{1}\" data-toggle=\"tab\">{2}: {3}</a></li>", first ? " class=\"active\"" : string.Empty, shopId, WebUtility.HtmlEncode(Convert.ToString(item.Marketplace)), WebUtility.HtmlEncode(Convert.ToString(item.Name)));
					first = false;
				}
			}

			result += "</ul>";
			return result;
		}

		/// <summary>
		/// Returns one shop's tab pane, or an empty string. The shop id goes into errorShops as
		/// soon as the shop has entries in either map, before its sections are built. Known errors
		/// come first, then one collapsible "Unbekannte Fehler" panel that groups articles by
		/// identical message.
		/// </summary>
		public static string GenerateHtmlBody(DatabaseConnector unicorn, UShop uShop, Dictionary<UShop, Dictionary<long, List<UArtikel>>> globalKnownErrors, Dictionary<UShop, Dictionary<UArtikel, string>> globalUnknownErrors, List<long> errorShops, bool first)
		{
			string result = string.Empty;
			if ((globalKnownErrors.ContainsKey(uShop) && globalKnownErrors[uShop].Count > 0) || (globalUnknownErrors.ContainsKey(uShop) && globalUnknownErrors[uShop].Count > 0))
			{
				errorShops.Add(uShop.Id);
			}
			else
			{
				return result;
			}

			result = string.Format("<div class=\"tab-pane{1}\" id=\"shopid-{0}\"><p><div class=\"panel-group\" id=\"shopid-{0}-collapse\">", uShop.Id, first ? " active" : string.Empty);

			bool foundErrors = false;

			// Zuerst kommen wir zu den bekannten Fehlern...
			if (globalKnownErrors.ContainsKey(uShop))
			{
				// Only the first known-error panel is passed first2 = true, which renders it
				// expanded.
				Dictionary<long, List<UArtikel>> uShopKnownErrors = globalKnownErrors[uShop];

				bool first2 = true;
				foreach (KeyValuePair<long, List<UArtikel>> kvp in uShopKnownErrors)
				{
					result += GenerateHtmlKnownError(unicorn, uShop, kvp.Key, kvp.Value, first2);
					first2 = false;
					// foundErrors is set for every known-error entry, whether or not its section
					// came back empty.
					foundErrors = true;
				}
			}

			// ... kümmern uns dann um die Unbekannten
			if (globalUnknownErrors.ContainsKey(uShop))
			{
				Dictionary<UShop, Dictionary<UArtikel, string>> uShopUnknownErrors = globalUnknownErrors;
				// Groups articles by identical message. Example: A and B with "Timeout" and C with
				// "Bad EAN" give two groups, {Timeout: A, B} and {Bad EAN: C}, each rendered once.
				Dictionary<string, List<UArtikel>> sameText = new Dictionary<string, List<UArtikel>>();
				foreach (KeyValuePair<UArtikel, string> kvp in uShopUnknownErrors[uShop])
				{
					if (!sameText.ContainsKey(kvp.Value)) sameText.Add(kvp.Value, new List<UArtikel>());
					sameText[kvp.Value].Add(kvp.Key);
				}

				var sb2 = string.Empty;
				sb2 = string.Format("<div class=\"panel panel-default\"><div class=\"panel-heading\"><a class=\"panel-title\" data-toggle=\"collapse\" data-parent=\"#shopid-{0}-collapse\" href=\"#shopid-{0}-collapse-unbekannt\">Unbekannte Fehler</a></div>", uShop.Id);
				sb2 += string.Format("<div id=\"shopid-{0}-collapse-unbekannt\" class=\"panel-collapse collapse\"><div class=\"panel-body\"><div class=\"panel panel-default\">", uShop.Id);

				bool foundError = false;
				int errorCounter = 0;

				foreach (KeyValuePair<string, List<UArtikel>> kvp in sameText)
				{
					// The running counter alternates the panel class between footer (odd) and body
					// (even) in GenerateHtmlUnknownError.
					errorCounter++;
					string sb3 = GenerateHtmlUnknownError(unicorn, uShop, kvp.Key, kvp.Value, errorCounter);

					if (sb3.HasContent())
					{
						foundError = true;
						sb2 += sb3;
						foundErrors = true;
					}
				}

				sb2 += "</div></div></div></div>";

				// The unknown-errors panel is added only if at least one group listed an article.
				if (foundError) result += sb2;
			}

			result += "</div></p></div>";

			if (!foundErrors)
			{
				return string.Empty;
			}

			return result;
		}

		/// <summary>
		/// Plain-text counterpart of GenerateHtmlBody. It returns an empty string when the shop has
		/// no entries or when no section resolves to an article; otherwise it returns a header with
		/// marketplace and shop name followed by the known-error sections and then the grouped
		/// unknown ones.
		/// </summary>
		public static string GeneratePlainBody(DatabaseConnector unicorn, UShop uShop, Dictionary<UShop, Dictionary<long, List<UArtikel>>> globalKnownErrors, Dictionary<UShop, Dictionary<UArtikel, string>> globalUnknownErrors)
		{
			StringBuilder result = new StringBuilder();
			if ((!globalKnownErrors.ContainsKey(uShop) || globalKnownErrors[uShop].Count <= 0)
				&& (!globalUnknownErrors.ContainsKey(uShop) || globalUnknownErrors[uShop].Count <= 0))
			{
				return string.Empty;
			}

			result.AppendLine(string.Format("#####"));
			result.AppendLine(string.Format(""));
			result.AppendLine(string.Format("Marktplatz: {0} - Shop: {1}", uShop.Marketplace, uShop.Name));
			result.AppendLine(string.Format(""));
			result.AppendLine(string.Format(""));

			bool foundErrors = false;

			// Zuerst kommen wir zu den bekannten Fehlern...
			if (globalKnownErrors.ContainsKey(uShop))
			{
				Dictionary<long, List<UArtikel>> uShopKnownErrors = globalKnownErrors[uShop];

				foreach (KeyValuePair<long, List<UArtikel>> kvp in uShopKnownErrors)
				{
					string errorPlain = GeneratePlainKnownError(unicorn, uShop, kvp.Key, kvp.Value);
					// Here, unlike the HTML path, foundErrors is set only when the section
					// actually has text.
					if (errorPlain.HasContent())
					{
						result.Append(errorPlain);
						foundErrors = true;
					}
				}
			}

			// ... kümmern uns dann um die Unbekannten
			if (globalUnknownErrors.ContainsKey(uShop))
			{
				Dictionary<UShop, Dictionary<UArtikel, string>> uShopUnknownErrors = globalUnknownErrors;

				// Same grouping by message text as in GenerateHtmlBody, so both reports list the
				// same groups.
				Dictionary<string, List<UArtikel>> sameText = new Dictionary<string, List<UArtikel>>();
				foreach (KeyValuePair<UArtikel, string> kvp in uShopUnknownErrors[uShop])
				{
					if (!sameText.ContainsKey(kvp.Value)) sameText.Add(kvp.Value, new List<UArtikel>());
					sameText[kvp.Value].Add(kvp.Key);
				}

				StringBuilder errorSum = new StringBuilder();
				errorSum.AppendLine(string.Format(""));
				errorSum.AppendLine(string.Format("---"));
				errorSum.AppendLine(string.Format(""));
				errorSum.AppendLine(string.Format("Unbekannte Fehler:"));

				bool foundError = false;
				foreach (KeyValuePair<string, List<UArtikel>> kvp in sameText)
				{
					string sb3 = GeneratePlainUnknownError(unicorn, uShop, kvp.Key, kvp.Value);

					if (sb3.HasContent())
					{
						foundError = true;
						errorSum.Append(sb3);
						foundErrors = true;
					}
				}

				if (foundError) result.Append(errorSum);
			}

			if (!foundErrors)
			{
				return string.Empty;
			}

			return result.ToString();
		}

		/// <summary>
		/// Renders one known-error panel with its description, optional help link and affected
		/// articles. It returns an empty string if the error id does not resolve to an entry with a
		/// positive code and LookUp set, or if no article could be loaded.
		/// </summary>
		public static string GenerateHtmlKnownError(DatabaseConnector unicorn, UShop uShop, long errorId, List<UArtikel> uArtikelList, bool first)
		{
			var result = string.Empty;

			List<Draderel.Interface.Artikel> artikelList = new List<Draderel.Interface.Artikel>();

			if (uArtikelList.Count > 0)
			{
				// Convert.ToInt32 throws OverflowException for ids outside the Int32 range.
				var err = ItemError.GetFromId(Convert.ToInt32(errorId));

				if (err == null || err.Code <= 0 || !err.LookUp)
				{
					return string.Empty;
				}

				result = string.Format("<div class=\"panel panel-default\"><div class=\"panel-heading\"><span class=\"label label-danger\">ID: {0}</span> &nbsp; <a class=\"panel-title\" data-toggle=\"collapse\" data-parent=\"#shopid-{1}-collapse\" href=\"#shopid-{1}-collapse-bekannt-{0}\">{2}</a></div>", err.Code, uShop.Id, err.Message);
				result += string.Format("<div id=\"shopid-{1}-collapse-bekannt-{0}\" class=\"panel-collapse collapse{2}\">", err.Code, uShop.Id, first ? " in" : string.Empty);
				result += string.Format("<div class=\"panel-body\"><div class=\"alert alert-dismissable alert-danger\">{0}</div>", err.Description.HasContent() ? err.Description : "Momentan ist keine detaillierte Fehlerbeschreibung verfügbar.");

				if (err.Link != null && err.Link.Url.HasContent()) result += string.Format("<a href=\"{0}\" target=\"_blank\"><button type=\"button\" class=\"btn btn-success btn-default\">Online Hilfe zu diesem Fehler</button></a><br /><br />", err.Link.Url);
				result += "Folgende Artikel sind betroffen:";
				result += "<ul>";

				// Product data is read from the shop's Wawi database. The version decides the
				// table: versions up to the literal below use TArtikel2, newer ones use TArtikel.
				DatabaseConnector.DoWithWawi(unicorn, uShop, delegate (DatabaseConnector wawi)
				{
					var version = TVersion.GetVersion(wawi, uShop);

					if (version <= new Version("0.9.9923"))
					{
						try
						{
							// Takes the first row per article id and drops entries for which
							// CreateArtikel returned null. The list is assigned only after the
							// whole query completes, so one exception leaves artikelList empty and
							// the panel is dropped.
							artikelList = uArtikelList.Select(uArtikel => wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, uArtikel.WawiArtId).ExecuteFirst()).Select(tArtikel => CreateArtikel(wawi, unicorn, uShop, tArtikel)).Where(artikel => artikel != null).ToList();
						}
						catch (Exception ex)
						{
							Log.Warning(ex);
						}
					}
					else
					{
						try
						{
							artikelList = uArtikelList.Select(uArtikel => wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, uArtikel.WawiArtId).ExecuteFirst()).Select(tArtikel => CreateArtikel(wawi, unicorn, uShop, tArtikel)).Where(artikel => artikel != null).ToList();
						}
						catch (Exception ex)
						{
							Log.Warning(ex);
						}
					}
				});

				foreach (Draderel.Interface.Artikel artikel in artikelList)
				{
					result += string.Format("<li>{0} (ArtNr: {1})</li>", WebUtility.HtmlEncode(Convert.ToString(artikel.Name)), WebUtility.HtmlEncode(Convert.ToString(artikel.ArtikelNummer)));
				}

				result += "</ul></div></div></div>";
			}

			// Having no listed articles, or an empty input list, results in an empty string, so
			// callers treat the error as absent.
			if (artikelList.Count <= 0)
			{
				return string.Empty;
			}

			return result;
		}

		/// <summary>
		/// Plain-text counterpart of GenerateHtmlKnownError with the same lookup, skip rules and
		/// article loading.
		/// </summary>
		public static string GeneratePlainKnownError(DatabaseConnector unicorn, UShop uShop, long errorId, List<UArtikel> uArtikelList)
		{
			StringBuilder result = new StringBuilder();
			List<Draderel.Interface.Artikel> artikelList = new List<Draderel.Interface.Artikel>();

			if (uArtikelList.Count > 0)
			{
				var err = ItemError.GetFromId(Convert.ToInt32(errorId));

				if (err == null || err.Code <= 0 || !err.LookUp)
				{
					return string.Empty;
				}

				result.AppendLine(string.Format(""));
				result.AppendLine(string.Format("---"));
				result.AppendLine(string.Format(""));
				result.AppendLine(string.Format("Error ID: {0} - {1}", err.Code, err.Message));
				result.AppendLine(string.Format(""));
				// Line-break tags in the description become spaces, then each non-overlapping
				// double space is replaced once. Example: "A<br />B" becomes "A B", and four
				// spaces become two.
				result.AppendLine(string.Format("{0}", err.Description.HasContent() ? err.Description.Replace("<br>", " ").Replace("<br >", " ").Replace("<br/>", " ").Replace("<br />", " ").Replace("  ", " ") : "Momentan ist keine detaillierte Fehlerbeschreibung verfügbar."));

				if (err.Link != null && err.Link.Url.HasContent()) result.AppendLine(string.Format("Online Hilfe zu diesem Fehler: {0}", err.Link.Url));

				result.AppendLine(string.Format(""));
				result.AppendLine(string.Format("Folgende Artikel sind betroffen:"));

				// Same version-dependent table choice and all-or-nothing article loading as in
				// GenerateHtmlKnownError.
				DatabaseConnector.DoWithWawi(unicorn, uShop, delegate (DatabaseConnector wawi)
				{
					var version = TVersion.GetVersion(wawi, uShop);

					if (version <= new Version("0.9.9923"))
					{
						try
						{
							artikelList = uArtikelList.Select(uArtikel => wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, uArtikel.WawiArtId).ExecuteFirst()).Select(tArtikel => CreateArtikel(wawi, unicorn, uShop, tArtikel)).Where(artikel => artikel != null).ToList();
						}
						catch (Exception ex)
						{
							Log.Warning(ex);
						}
					}
					else
					{
						try
						{
							artikelList = uArtikelList.Select(uArtikel => wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, uArtikel.WawiArtId).ExecuteFirst()).Select(tArtikel => CreateArtikel(wawi, unicorn, uShop, tArtikel)).Where(artikel => artikel != null).ToList();
						}
						catch (Exception ex)
						{
							Log.Warning(ex);
						}
					}
				});

				foreach (Draderel.Interface.Artikel artikel in artikelList)
				{
					result.AppendLine(string.Format("- {0} (ArtNr: {1})", artikel.Name, artikel.ArtikelNummer));
				}
			}

			if (artikelList.Count <= 0)
			{
				return string.Empty;
			}

			return result.ToString();
		}

		/// <summary>
		/// Renders one group of articles that share the same unknown message. The message is
		/// HTML-encoded, and i chooses the panel class: odd values give panel-footer and even
		/// values give panel-body. It returns an empty string if no article could be loaded.
		/// </summary>
		public static string GenerateHtmlUnknownError(DatabaseConnector unicorn, UShop uShop, string errorText, List<UArtikel> uArtikelList, int i)
		{
			var result = string.Empty;

			List<Draderel.Interface.Artikel> artikelList = new List<Draderel.Interface.Artikel>();

			if (uArtikelList.Count > 0)
			{
				result = string.Format("<div class=\"panel-{1}\"><div class=\"alert alert-dismissable alert-danger\">{0}</div>", WebUtility.HtmlEncode(errorText), i % 2 != 0 ? "footer" : "body");
				result += "Folgende Artikel sind betroffen:";
				result += "<ul>";
				// The article lookup matches the known-error helpers: table chosen by Wawi
				// version, and any exception leaves the list empty.
				DatabaseConnector.DoWithWawi(unicorn, uShop, delegate (DatabaseConnector wawi)
				{
					var version = TVersion.GetVersion(wawi, uShop);

					if (version <= new Version("0.9.9923"))
					{
						try
						{
							artikelList = uArtikelList.Select(uArtikel => wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, uArtikel.WawiArtId).ExecuteFirst()).Select(tArtikel => CreateArtikel(wawi, unicorn, uShop, tArtikel)).Where(artikel => artikel != null).ToList();
						}
						catch (Exception ex)
						{
							Log.Warning(ex);
						}
					}
					else
					{
						try
						{
							artikelList = uArtikelList.Select(uArtikel => wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, uArtikel.WawiArtId).ExecuteFirst()).Select(tArtikel => CreateArtikel(wawi, unicorn, uShop, tArtikel)).Where(artikel => artikel != null).ToList();
						}
						catch (Exception ex)
						{
							Log.Warning(ex);
						}
					}
				});

				foreach (Draderel.Interface.Artikel artikel in artikelList)
				{
					result += string.Format("<li>{0} (ArtNr: {1})</li>", WebUtility.HtmlEncode(Convert.ToString(artikel.Name)), WebUtility.HtmlEncode(Convert.ToString(artikel.ArtikelNummer)));
				}

				result += "</ul></div>";
			}

			if (artikelList.Count <= 0)
			{
				return string.Empty;
			}

			return result;
		}

		/// <summary>
		/// Plain-text counterpart of GenerateHtmlUnknownError. It writes the raw message followed
		/// by a "- name (ArtNr: number)" line per loaded article, or returns an empty string if
		/// none loaded.
		/// </summary>
		public static string GeneratePlainUnknownError(DatabaseConnector unicorn, UShop uShop, string errorText, List<UArtikel> uArtikelList)
		{
			StringBuilder result = new StringBuilder();
			List<Draderel.Interface.Artikel> artikelList = new List<Draderel.Interface.Artikel>();

			if (uArtikelList.Count > 0)
			{
				result.AppendLine(string.Format(""));
				result.AppendLine(string.Format("---"));
				result.AppendLine(string.Format(""));
				result.AppendLine(string.Format("{0}", errorText));
				result.AppendLine(string.Format(""));
				result.AppendLine(string.Format("Folgende Artikel sind betroffen:"));

				// The article lookup matches the other helpers: table chosen by Wawi version, and
				// any exception leaves the list empty.
				DatabaseConnector.DoWithWawi(unicorn, uShop, delegate (DatabaseConnector wawi)
				{
					var version = TVersion.GetVersion(wawi, uShop);

					if (version <= new Version("0.9.9923"))
					{
						try
						{
							artikelList = uArtikelList.Select(uArtikel => wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, uArtikel.WawiArtId).ExecuteFirst()).Select(tArtikel => CreateArtikel(wawi, unicorn, uShop, tArtikel)).Where(artikel => artikel != null).ToList();
						}
						catch (Exception ex)
						{
							Log.Warning(ex);
						}
					}
					else
					{
						try
						{
							artikelList = uArtikelList.Select(uArtikel => wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, uArtikel.WawiArtId).ExecuteFirst()).Select(tArtikel => CreateArtikel(wawi, unicorn, uShop, tArtikel)).Where(artikel => artikel != null).ToList();
						}
						catch (Exception ex)
						{
							Log.Warning(ex);
						}
					}
				});

				foreach (Draderel.Interface.Artikel artikel in artikelList)
				{
					result.AppendLine(string.Format("- {0} (ArtNr: {1})", artikel.Name, artikel.ArtikelNummer));
				}
			}

			if (artikelList.Count <= 0)
			{
				return string.Empty;
			}

			return result.ToString();
		}

		/// <summary>
		/// Builds the minimal article from a TArtikel row with empty language and feature lists. An
		/// ArgumentException yields null, which the callers filter out; other exceptions reach the
		/// caller's try block.
		/// </summary>
		public static Draderel.Interface.Artikel CreateArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, TArtikel tArtikel)
		{
			try
			{
				return TArtikel.CreateMinimumArtikel(wawi, unicorn, shop, tArtikel, new List<Sprache>(), new List<Features>(), 1);
			}
			catch (ArgumentException)
			{
			}
			return null;
		}

		/// <summary>
		/// TArtikel2 overload used for Wawi versions up to the threshold; it behaves like the
		/// TArtikel version, with null on ArgumentException.
		/// </summary>
		public static Draderel.Interface.Artikel CreateArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, TArtikel2 tArtikel)
		{
			try
			{
				return TArtikel2.CreateMinimumArtikel(wawi, unicorn, shop, tArtikel, new List<Sprache>(), new List<Features>(), 1);
			}
			catch (ArgumentException)
			{
			}
			return null;
		}
	}
}
