/*
 * Identifies DHL among free-text carrier names and decides from the DHL tracking page whether a
 * shipment is out for delivery today. IsLogistiker reduces a name to its leading letters and
 * compares the result with a fixed alias list, the tracking URL prefix and Name. IsDeliveredToday
 * first fills the tracking URL from a Sending through UrlAufbereiten. It then downloads the page
 * with HttpUtils.Get and tests the lowercased text for keywords.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using Draderel.Common.Properties;
using Draderel.Common.Utils;
using Draderel.Utils;

namespace Draderel.Common.Exchange.Logistiker
{
   public class DHL : ILogistiker
   {
      /// <summary>
      /// Upper-case aliases without spaces, compared by exact equality with the reduced name.
      /// Example: "DHL International" loses its space and becomes "DHLINTERNATIONAL", which is in
      /// the list.
      /// </summary>
      private readonly List<string> notationScope = new List<string> { "DHL", "DHLINTERNATIONAL", "DHLNATIONAL", "DHLGMBH", "DHLAG" };

      public string Name { get { return "DHL"; } }
      public string TrackingUrl { get { return "https://nolp.dhl.de/nextt-online-public/set_identcodes.do?idc=#IdentCode#&lang=de"; } }
      private string between;

      public bool IsLogistiker(string name)
      {
         try
         {
            // Same matching rule as the other carriers. An empty letter prefix matches nothing.
            var tempName = Regex.Match(name.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            if(tempName.Length == 0)
               return false;
            if(notationScope.Contains(tempName))
               return true;
            var url = Regex.Match(TrackingUrl.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            if(url.Contains(tempName))
               return true;
            // This is a substring test, so a shorter prefix such as "DH" is accepted because "DHL"
            // contains it.
            var tempNameV2 = Regex.Match(Name.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            if(tempNameV2.Contains(tempName))
               return true;
         }
         catch
         {
            return false;
         }
         return false;
      }

      private string UrlAufbereiten(Sending sending)
      {
         var oURl = TrackingUrl;
         // Without an IdentCode the "#IdentCode#" placeholder stays in the URL unchanged.
         if(sending.IdentCode != null && sending.IdentCode.HasContent())
            oURl = oURl.Replace("#IdentCode#", sending.IdentCode);

         // This URL has no "#PLZ#", "#Tag#", "#Monat#" or "#Jahr#" placeholder, so these
         // replacements leave it as it is.
         if(sending.Kunde != null && sending.Kunde.Adresse != null && (sending.Kunde.Adresse.PLZ != null && sending.Kunde.Adresse.PLZ.HasContent()))
            oURl = oURl.Replace("#PLZ#", sending.Kunde.Adresse.PLZ);

         if(sending.SendDate != null)
         {
            oURl = oURl.Replace("#Tag#", sending.SendDate.Value.ToString("dd"));
            oURl = oURl.Replace("#Monat#", sending.SendDate.Value.ToString("MM"));
            oURl = oURl.Replace("#Jahr#", sending.SendDate.Value.ToString("yyyy"));
         }
         return oURl;
      }

      public bool IsDeliveredToday(Sending sending)
      {
         var url = UrlAufbereiten(sending);
         var homepageSource = HttpUtils.Get(url);
         if(homepageSource != null && homepageSource.HasContent())
         {
            // Lowercasing makes the keyword tests case-insensitive. A null or empty page skips the
            // tests and ends in false.
            homepageSource = homepageSource.ToLower();
            // True only when "zustellfahrzeug" appears and "zugestellt" appears nowhere on the
            // page.
            if(homepageSource.Contains("zustellfahrzeug") &&
               !homepageSource.Contains("zugestellt"))
            {
               return true;
            }
         }
         return false;
      }

      public Bitmap Logo
      {
         get
         {
            return Resources.dhl;
         }
      }

      public string Between
      {
         get
         {
            return between;
         }
      }

   }
}
