/*
 * Identifies FedEx among free-text carrier names and decides from the FedEx tracking page whether
 * a shipment is out for delivery today. IsLogistiker reduces a name to its leading letters and
 * compares the result with an alias list, the URL prefix and Name. IsDeliveredToday fills the URL
 * through UrlAufbereiten, downloads it with HttpUtils.Get and runs one keyword test on the
 * lowercased page.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using Draderel.Common.Properties;
using Draderel.Common.Utils;
using Draderel.Utils;

namespace Draderel.Common.Exchange.Logistiker
{
   public class FedEx : ILogistiker
   {
      private readonly List<string> notationScope = new List<string> { "FEDEX", "FEDERALEXPRESS", "FEDEXCORPORATION", "FED", "FDX" };

      public string Name { get { return "FedEx"; } }
      public string TrackingUrl { get { return "https://www.fedex.com/fedextrack/?tracknumbers=#IdentCode#&locale=de_DE&cntry_code=de"; } }
      private string between;

      public bool IsLogistiker(string name)
      {
         try
         {
            // Example: "Federal Express" becomes "FEDERALEXPRESS", an alias. "FedEx Ground"
            // becomes "FEDEXGROUND", which is neither an alias nor contained in "HTTPS" or
            // "FEDEX", so the result is false.
            var tempName = Regex.Match(name.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            if(tempName.Length == 0)
               return false;
            if(notationScope.Contains(tempName))
               return true;
            var url = Regex.Match(TrackingUrl.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            if(url.Contains(tempName))
               return true;
            var tempNameV2 = Regex.Match(Name.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            // This is a substring test, so "FE" is accepted because "FEDEX" contains it.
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
         // Only "#IdentCode#" occurs in this URL, so the later replacements change nothing.
         if(sending.IdentCode != null && sending.IdentCode.HasContent())
            oURl = oURl.Replace("#IdentCode#", sending.IdentCode);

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
               homepageSource = homepageSource.ToLower();
               // Any occurrence of "zustellung" counts, even inside a longer word, unless
               // "zugestellt" appears anywhere on the page.
               if(homepageSource.Contains("zustellung") &&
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
            return Resources.fedEx;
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
