/*
 * Identifies iloxx among free-text carrier names and decides from the iloxx tracking page whether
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
   public class ILoxx : ILogistiker
   {
      /// <summary>
      /// Includes combined forms such as "DPDILOXX", so "DPD iloxx" matches here. The DPD class
      /// does not accept that reduced name, since it is neither a DPD alias nor contained in "HTTP"
      /// or "DPD".
      /// </summary>
      private readonly List<string> notationScope = new List<string> { "ILOXX", "ILOX", "DPDILOXX", "DPDILOX", "DPDMYBUSINESS", "MYBUSINESS" };

      public string Name     {  get { return "Iloxx";} }
      public string TrackingUrl { get { return "http://www.iloxx.de/net/einzelversand/tracking.aspx?ix=#IdentCode#"; } }
      private string between;

      public bool IsLogistiker(string name)
      {
         try
         {
            var tempName = Regex.Match(name.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            if(tempName.Length == 0)
               return false;
            if(notationScope.Contains(tempName))
               return true;
            var url = Regex.Match(TrackingUrl.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            // The URL prefix is "HTTP". This is a substring test, so any name reducing to a part
            // of that word passes.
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
            // The result is true when "in zustellung" appears and "zugestellt" appears nowhere on
            // the page. An empty or null page gives false.
            if(homepageSource.Contains("in zustellung") &&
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
            return Resources.iloxx;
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
