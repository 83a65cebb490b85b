/*
 * Copies an article's catalogue data into the unicorn UEAN table when its EAN is not stored yet,
 * then records portal assignments for the article. A new UEAN row is filled from the article's
 * fields and a URL-encoded attribute string, and is saved with Sync false. The portal from the
 * "portal" function attribute and the primary category of a matching TEbayItem are then passed to
 * UPortal.Save. Articles without an EAN are left untouched.
 */
using System;
using System.Text;
using System.Web;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Utils;
using Draderel.Wawi.JTL.Table;

namespace Draderel.Addon.Katalogdaten.unicornEAN
{
    public class EanPortalCollector : AddonConnector
    {
        public EanPortalCollector(UShop shop, ShopSettings shopSettings) : base(shop, shopSettings)
        {
            Name = "EanPortalCollector";
        }

        public override void Apply(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel)
        {
            // Everything depends on the EAN, so an empty one ends Apply without any database
            // access.
            if (TextUtils.HasContent(artikel.Ean))
            {
                UEAN eanprod =
                    unicorn.Select<UEAN>().Where(UEAN.Columns.EAN, artikel.Ean).ExecuteFirst();
                // An existing row is never overwritten; only unknown EANs produce a new record.
                if (eanprod == null)
                {
                    UEAN newimportEAN = new UEAN();

                    newimportEAN.EAN = artikel.Ean;
                    newimportEAN.Sync = false;
                    if (TextUtils.HasContent(artikel.Mpn)) newimportEAN.MPN = artikel.Mpn;
                    if (artikel.Hersteller != null && TextUtils.HasContent(artikel.Hersteller.Name)) newimportEAN.Hersteller = artikel.Hersteller.Name;
                    if (TextUtils.HasContent(artikel.Name)) newimportEAN.Produktbezeichnung = artikel.Name;
                    if (TextUtils.HasContent(artikel.KurzBeschreibung))
                        newimportEAN.Kurzbeschreibung = artikel.KurzBeschreibung;
                    if (TextUtils.HasContent(artikel.Beschreibung)) newimportEAN.Langbeschreibung = artikel.Beschreibung;

                    // Attributes with both a title and a value become key=value pairs joined by
                    // '&'. Each part is stripped of control characters and URL-encoded with the
                    // system default encoding, so a space becomes '+', and then goes through
                    // HtmlUtils.FixEncode. The '&' is added only once the builder holds text, so
                    // two attributes give k1=v1&k2=v2 with no leading separator.
                    StringBuilder attributeStringBuilder = new StringBuilder();
                    foreach (ArtikelAttribut attribut in artikel.ArtikelAttribute)
                    {
                        if (TextUtils.HasContent(attribut.Titel) && TextUtils.HasContent(attribut.Wert))
                        {
                            string key = HtmlUtils.FixEncode(HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters(attribut.Titel), Encoding.Default));
                            string value = HtmlUtils.FixEncode(HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters(attribut.Wert), Encoding.Default));
                            attributeStringBuilder.Append((attributeStringBuilder.Length > 0 ? "&" : string.Empty) + key + "=" + value);
                        }
                    }

                    if (attributeStringBuilder.Length > 0)
                        newimportEAN.Attribute = attributeStringBuilder.ToString();

                    // The row is saved only if at least one descriptive field received data; an
                    // EAN with nothing else to store is skipped.
                    if (TextUtils.HasContent(newimportEAN.MPN) || TextUtils.HasContent(newimportEAN.Hersteller) ||
                        TextUtils.HasContent(newimportEAN.Produktbezeichnung) ||
                        TextUtils.HasContent(newimportEAN.Kurzbeschreibung) ||
                        TextUtils.HasContent(newimportEAN.Langbeschreibung) ||
                        TextUtils.HasContent(newimportEAN.Attribute))
                    {
                        unicorn.Save(newimportEAN);
                    }
                }

                // A null Suchbegriffe becomes an empty string even when no UEAN row was written.
                if (artikel.Suchbegriffe == null)
                    artikel.Suchbegriffe = string.Empty;

                // Jetzt gehts um das Ebaycore Thema
                try
                {
                    TEbayItem ebaydata;
                    // Any exception in the portal steps is logged as a warning and does not end
                    // the run; the UEAN steps above are not covered by this try.
                    if (artikel.FunktionsAttribute.ContainsKey("portal"))
                    {
                        string portalName = artikel.PortalName ?? string.Empty;
                        // The portal is keyed by the shop's marketplace, and a missing PortalName
                        // is passed as an empty string.
                        UPortal.Save(unicorn, shop.Marketplace.ToString(), artikel, artikel.FunktionsAttribute["portal"], portalName);
                    }

                    ebaydata = wawi.Select<TEbayItem>().Where(TEbayItem.Columns.ItemId, artikel.WawiId).ExecuteFirst();
                    if (ebaydata != null)
                    {
                        if (TextUtils.HasContent(ebaydata.PrimaryCategoryId.ToString()))
                        {
                            // The category id is stored trimmed under the fixed key "ebay", with
                            // no portal name.
                            UPortal.Save(unicorn, "ebay", artikel, ebaydata.PrimaryCategoryId.ToString().Trim(), null);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Warning(e);
                }
            }
        }
    }
}
