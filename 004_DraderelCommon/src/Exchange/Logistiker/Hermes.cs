/*
 * Identifies Hermes among free-text carrier names and decides from the Hermes tracking page
 * whether a shipment is out for delivery today. IsLogistiker reduces a name to its leading letters
 * and checks the result against an alias list, the URL prefix and Name. IsDeliveredToday fills the
 * URL through UrlAufbereiten, downloads it with HttpUtils.Get and tests the lowercased page
 * against two accepted and seven excluded phrases.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using Draderel.Common.Properties;
using Draderel.Common.Utils;
using Draderel.Utils;

namespace Draderel.Common.Exchange.Logistiker
{
   public class Hermes : ILogistiker
   {
      private readonly List<string> notationScope = new List<string> { "HERMES", "HERMESEUROPE", "HERMESEUROPA", "HERMESVERSAND", "HERMESLOGISTIKGRUPPE" };

      public string Name {     get { return "Hermes"; } }
      public string TrackingUrl { get { return "http://tracking.hlg.de/Tracking.jsp?TrackID=#IdentCode#"; } }
      private string between;

      public bool IsLogistiker(string name)
      {
         try
         {
            
            // Example: "Hermes Versand" becomes "HERMESVERSAND", an alias. "Hermes24" stops at the
            // digits and yields "HERMES".
            var tempName = Regex.Match(name.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            if(string.IsNullOrEmpty(tempName))
               return false;
            if(notationScope.Contains(tempName))
               return true;
            var url = Regex.Match(TrackingUrl.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            // Exact comparison with the URL prefix "HTTP", so only that whole word matches here.
            // The test against Name below is a substring test.
            if(url.Equals(tempName))
               return true;
            var tempNameV2 = Regex.Match(Name.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            // "HERMES" contains the prefix, so a shortened name such as "HER" is accepted too.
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
         // Only "#IdentCode#" occurs in this URL, so the other replacements change nothing.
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
            // Either "zustellung" or "tour" is enough. Any of the seven excluded phrases, such as
            // "zugestellt" or "zustellversuch", forces false.
            if((homepageSource.Contains("zustellung") || homepageSource.Contains("tour")) &&
               !homepageSource.Contains("zugestellt") &&
               !homepageSource.Contains("angetroffen") &&
               !homepageSource.Contains("verweigert") &&
               !homepageSource.Contains("zur abholung") &&
               !homepageSource.Contains("aufbewahrt") &&
               !homepageSource.Contains("zurückgeführt") &&
               !homepageSource.Contains("zustellversuch"))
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
            return Resources.hermes;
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
