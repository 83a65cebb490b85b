/*
 * Identifies DPD among free-text carrier names, decides from the DPD tracking page whether a
 * shipment is out for delivery today, and extracts the announced delivery window. IsLogistiker
 * reduces a name to its leading letters and compares the result with an alias list, the URL prefix
 * and Name. IsDeliveredToday builds the URL through UrlAufbereiten, downloads the page with
 * HttpUtils.Get and lowercases it. It then parses a time window into the between field, which
 * Between exposes. Separately, it runs the keyword tests that produce the result.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using Draderel.Common.Logging;
using Draderel.Common.Properties;
using Draderel.Common.Utils;
using Draderel.Utils;

namespace Draderel.Common.Exchange.Logistiker
{
   public class DPD : ILogistiker
   {
      private readonly List<string> notationScope = new List<string> { "DPD", "DEUTSCHERPAKETDIENST", "DYNAMICPARCELDISTRIBUTION" };

      public string Name     {  get { return "DPD";} }
      public string TrackingUrl { get { return "http://extranet.dpd.de/cgi-bin/delistrack?typ=1&lang=de&pknr=#IdentCode#"; } }
      private string between;

      public bool IsLogistiker(string name)
      {
         try
         {
            // Example: "DPD Express" becomes "DPDEXPRESS", which no test accepts. A null name
            // throws here and is caught, returning false.
            var tempName = Regex.Match(name.Replace(" ", string.Empty).Trim(),     @"(?i)^[a-z]+").ToString().ToUpper();
            if(tempName.Length == 0)
               return false;
            if(notationScope.Contains(tempName))
               return true;
            var url = Regex.Match(TrackingUrl.Replace(" ", string.Empty).Trim(),   @"(?i)^[a-z]+").ToString().ToUpper();
            if(              url.Contains(tempName))
               return true;
            var tempNameV2 = Regex.Match(Name.Replace(" ", string.Empty).Trim(),   @"(?i)^[a-z]+").ToString().ToUpper();
            if(         tempNameV2.Contains(tempName))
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

            // The window is parsed whenever this marker exists, before and independent of the
            // delivery decision. Between can therefore change even when the method returns false.
            // Between is never cleared, so a page without the marker keeps the value from an
            // earlier call.
            if(homepageSource.Contains("erwartete zustellung: heute,"))
            {
               var timeString = string.Empty;
               // Takes 80 characters starting at the 28-character marker, which leaves 52
               // characters of time text. Substring throws if fewer than 80 characters remain
               // after the marker.
               ExceptionUtils.DoCatched(() => { timeString = homepageSource.Substring(homepageSource.IndexOf(@"erwartete zustellung: heute,"), 80); }, false, Log.LogLevel.Warning);
               ExceptionUtils.DoCatched(() => { timeString = timeString.Replace(@"erwartete zustellung: heute,", string.Empty); }, false, Log.LogLevel.Warning);
               // Turning "&nbsp;" into a space before the character filter keeps the spacing.
               // Example: "10:30&nbsp;-&nbsp;12:30" becomes "10:30 - 12:30" rather than
               // "10:30-12:30".
               ExceptionUtils.DoCatched(() => { timeString = timeString.Replace(@"&nbsp;", @" "); }, false, Log.LogLevel.Warning);
               // The page was lowercased earlier, so the lowercase "uhr" is what gets removed.
               ExceptionUtils.DoCatched(() => { timeString = timeString.Replace(@"uhr", string.Empty); }, false, Log.LogLevel.Warning);
               ExceptionUtils.DoCatched(() => { timeString = timeString.Replace(@"</td>", string.Empty); }, false, Log.LogLevel.Warning);
               ExceptionUtils.DoCatched(() => { timeString = timeString.Replace(@"</tr>", string.Empty); }, false, Log.LogLevel.Warning);
               ExceptionUtils.DoCatched(() => { timeString = timeString.Replace(@"</table>", string.Empty); }, false, Log.LogLevel.Warning);
               ExceptionUtils.DoCatched(() => { timeString = timeString.Replace(@"</div>", string.Empty); }, false, Log.LogLevel.Warning);
               ExceptionUtils.DoCatched(() => { timeString = timeString.Replace(@"<br>", string.Empty); }, false, Log.LogLevel.Warning);
               ExceptionUtils.DoCatched(() => { timeString = timeString.Replace(@"<div>", string.Empty); }, false, Log.LogLevel.Warning);
               // Keeps only digits, colons, hyphens and spaces. Example: " 10:30&nbsp;- 12:30
               // uhr</td>" becomes "10:30 - 12:30" after the earlier replacements and Trim.
               ExceptionUtils.DoCatched(() => { timeString = Regex.Replace(timeString, @"[^0-9:\- ]", string.Empty); }, false, Log.LogLevel.Warning);

               ExceptionUtils.DoCatched(() => { timeString = timeString.Trim(); }, false, Log.LogLevel.Warning);
               // Example: "10:30 - 12:30" is stored as "10:30 - 12:30 Uhr". An empty result leaves
               // between unchanged.
               if(timeString.HasContent())
               {
                  timeString = timeString + " Uhr";
                  between = timeString;
               }
            }
            
            // Requires "ausrollung" and none of the nine excluded phrases that follow.
            if(homepageSource.Contains("ausrollung") &&
               !homepageSource.Contains("zustellbenachrichtigung") &&
               !homepageSource.Contains("abstellung") &&
               !homepageSource.Contains("abteilungsbelieferung") &&
               !homepageSource.Contains("verweigert") &&
               !homepageSource.Contains("ausrollretoure") &&
               !homepageSource.Contains("2nd time") &&
               !homepageSource.Contains("nicht erfolgreich") &&
               !homepageSource.Contains("urlaub") &&
               !homepageSource.Contains("zeitmangel"))
            {
               // "zustellung" also matches inside "erwartete zustellung", so such pages always
               // reach the inner test. Pages with "ausrollung" but no "zustellung" return true.
               if(homepageSource.Contains("zustellung"))
               {
                  // "heute" may occur anywhere on the page. Example: "ausrollung" plus "erwartete
                  // zustellung: heute, 10:30" gives true, while "erwartete zustellung" without
                  // "heute" gives false.
                  if(homepageSource.Contains("erwartete zustellung") && homepageSource.Contains("heute"))
                     return true;
                  return false;
               }
               return true;
            }
         }
         return false;
      }

      public Bitmap Logo
      {
         get
         {
            return Resources.dpd;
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
