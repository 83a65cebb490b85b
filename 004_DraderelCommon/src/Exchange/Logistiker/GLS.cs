/*
 * Identifies GLS among free-text carrier names and decides from the GLS tracking page whether a
 * shipment is out for delivery today. IsLogistiker reduces a name to its leading letters and tests
 * the result against an alias list, the URL prefix and Name. IsDeliveredToday fills the URL
 * through UrlAufbereiten and downloads it with HttpUtils.Get. It then checks the lowercased page
 * for one required phrase and a list of excluded ones.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using Draderel.Common.Properties;
using Draderel.Common.Utils;
using Draderel.Utils;

namespace Draderel.Common.Exchange.Logistiker
{
   public class GLS : ILogistiker
   {
      private readonly List<string> notationScope = new List<string> { "GLS", "GENERALLOGISTICSSYSTEMS", "GENERALLOGISTICSYSTEM" };

      public string Name { get { return "GLS"; } }
      public string TrackingUrl { get { return "https://gls-group.eu/DE/de/paketverfolgung?match=#IdentCode#&txtAction=71000"; } }
      private string between;

      public bool IsLogistiker(string name)
      {
         try
         {
            // Example: "General Logistics Systems" becomes "GENERALLOGISTICSSYSTEMS", an alias.
            // "GLS-Paket" stops at the hyphen and yields "GLS".
            var tempName = Regex.Match(name.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            if(tempName.Length == 0)
               return false;
            if(notationScope.Contains(tempName))
               return true;
            var url = Regex.Match(TrackingUrl.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            if(url.Contains(tempName))
               return true;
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
         // Only "#IdentCode#" occurs in this URL, so the PLZ and date replacements leave it
         // unchanged.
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
            // Requires "in zustellung auf" and none of the nine excluded phrases below. Any
            // excluded phrase anywhere on the page forces false.
            if(homepageSource.Contains("in zustellung auf") &&
               !homepageSource.Contains("nicht in zustellung") &&
               !homepageSource.Contains("zugestellt") &&
               !homepageSource.Contains("verweigert") &&
               !homepageSource.Contains("aufbewahrung") &&
               !homepageSource.Contains("urlaub") &&
               !homepageSource.Contains("benachrichtigungskarte") &&
               !homepageSource.Contains("fehlleitung") &&
               !homepageSource.Contains("zeitmangel") &&
               !homepageSource.Contains("retourniert"))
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
            return Resources.gls;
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
