/*
 * Fills in a missing portal for an article by asking a remote catalogue service. GetPortal returns
 * at once when a PortalId exists. It contacts the service only when checkOnline is set and the
 * shop's PortalWizard setting is on. A returned PortalID, plus its name if one is given, is
 * written to the article's MultiPortal filters, saved in the article settings and inserted through
 * UPortal.Insert. Every exception is swallowed, so callers get no signal whether a portal was
 * found.
 */
using System.Collections.Generic;
using Draderel.Addon.Katalogdaten.unicornEAN.Communication;
using Draderel.Addon.Katalogdaten.unicornEAN.Response;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Addon.Katalogdaten.unicornEAN
{
    /// <summary>
    /// Sucht nach dem passenden Portal, wenn die Portal-ID leer ist
    /// </summary>
    public static class EanPortalQuery
    {
        public static void GetPortal(DatabaseConnector unicorn, UShop shop, Artikel artikel, bool checkOnline)
        {
            try
            {
                // An article that already carries a portal id is never queried.
                if (TextUtils.HasContent(artikel.PortalId, false))
                    return;

                if (checkOnline)
                {
                    try
                    {
                        if (SettingsConnector.LoadSettings(unicorn, shop, false).PortalWizard)
                        {
                            string serverUrl = "http://storage.shopvendor.example";
                            Request request = new Request("YOUR_API_KEY", serverUrl, "POST");
                            Dictionary<string, string> parameterListe = new Dictionary<string, string>();
                            // Each parameter is added only when it has content, so the request
                            // carries just the identifiers that are known.
                            if (TextUtils.HasContent(artikel.Ean, false))
                                parameterListe.Add("ean", artikel.Ean);

                            // MPN and article number are sent only together with a manufacturer
                            // name; without one they are left out even if they are set.
                            if (artikel.Hersteller != null && TextUtils.HasContent(artikel.Hersteller.Name, false))
                            {
                                parameterListe.Add("hersteller", artikel.Hersteller.Name);
                                if (TextUtils.HasContent(artikel.Mpn, false))
                                    parameterListe.Add("mpn", artikel.Mpn);
                                if (TextUtils.HasContent(artikel.ArtikelNummer, false))
                                    parameterListe.Add("artnr", artikel.ArtikelNummer);
                            }

                            if (TextUtils.HasContent(artikel.Name, false))
                                parameterListe.Add("artikelname", artikel.Name);

                            if (TextUtils.HasContent(artikel.Suchbegriffe, false))
                                parameterListe.Add("suchbegriffe", artikel.Suchbegriffe);

                            // marketplace is added last and only when another parameter exists, so
                            // an article with no EAN, manufacturer, name or search terms sends no
                            // request.
                            if (parameterListe.Count > 0)
                            {
                                parameterListe.Add("marketplace", shop.Marketplace.ToString());
                                Answer answer = request.Send("getKatalog", parameterListe);
                                if (answer != null && answer.answer != null)
                                {
                                    Answers antwort = answer.answer;
                                    string portalId = antwort.PortalID;
                                    if (TextUtils.HasContent(portalId, false))
                                    {
                                        // The portal id from the answer becomes the article's
                                        // MultiPortalId filter value. The name is set only when
                                        // the answer has one; otherwise null reaches
                                        // UPortal.Insert.
                                        artikel.MultiPortalId.ValueFilter = portalId;
                                        string portalName = null;
                                        if (TextUtils.HasContent(antwort.PortalName, false))
                                        {
                                            portalName = antwort.PortalName;
                                            artikel.MultiPortalName.ValueFilter = portalName;
                                        }

                                        // The article settings are loaded, updated through Set
                                        // with the modified article and saved under the source
                                        // name "EanPortalQuery" before the portal row is inserted.
                                        ArtikelSettings artikelSettings = SettingsConnector.LoadSettings(unicorn, shop, artikel);
                                        artikelSettings.Set(artikel);
                                        SettingsConnector.SaveSettings(unicorn, "EanPortalQuery", shop, artikel, artikelSettings, false);
                                        UPortal.Insert(unicorn, shop.Marketplace.ToString(), artikel, portalId, portalName);
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    catch (DatabaseException)
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }
}
