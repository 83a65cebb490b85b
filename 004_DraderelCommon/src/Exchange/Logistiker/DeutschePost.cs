using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using Draderel.Common.Properties;
using Draderel.Common.Utils;
using Draderel.Utils;

namespace Draderel.Common.Exchange.Logistiker
{
   /// <summary>
   /// Carrier adapter that decides from the public tracking page whether a shipment is out for
   /// delivery today.
   /// </summary>
   public class DeutschePost : ILogistiker
   {
      /// <summary>
      /// Upper-case spellings without spaces, compared against the letters-only prefix of the
      /// carrier name a caller passes in.
      /// </summary>
      private readonly List<string> notationScope = new List<string> { "POST", "POSTDE", "POSTDEUTSCHLAND", "DEUTSCHEPOST", "DP", "DPOST" };

      public string Name     {  get { return "Deutsche Post";} }
      public string TrackingUrl { get { return "https://www.deutschepost.de/sendung/simpleQueryResult.html?form.sendungsnummer=#IdentCode#&form.einlieferungsdatum_tag=#Tag#&form.einlieferungsdatum_monat=#Monat#&form.einlieferungsdatum_jahr=#Jahr#"; } }
      private string between;

      /// <summary>
      /// The name is stripped of spaces and cut to its leading letters, then matched against the
      /// list, the URL prefix and Name. Example: "Deutsche Post AG" becomes "DEUTSCHEPOSTAG", which
      /// is not in the list. A name starting with a digit yields an empty prefix, which equals no
      /// entry, so such a name does not match. A null name throws inside the try and
      /// returns false.
      /// </summary>
      public bool IsLogistiker(string name)
      {
         try
         {
            var tempName = Regex.Match(name.Replace(" ", string.Empty).Trim(),     @"(?i)^[a-z]+").ToString().ToUpper();
            if(tempName.Length == 0)
               return false;
            if(notationScope.Contains(tempName))
               return true;
            // The URL prefix is only the scheme, "HTTPS", so only that exact name matches here.
            var url = Regex.Match(TrackingUrl.Replace(" ", string.Empty).Trim(),   @"(?i)^[a-z]+").ToString().ToUpper();
            if(              url.Equals(tempName))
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

      /// <summary>
      /// Fills the placeholders that have data. Any placeholder left unfilled stays literally in
      /// the URL. This URL needs the send date as well as the ident code.
      /// </summary>
      private string UrlAufbereiten(Sending sending)
      {
         var oURl = TrackingUrl;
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
               // The lower-cased page must show it is in delivery and must not already report it
               // delivered.
               if(homepageSource.Contains("in der zustellung") &&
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
            return Resources.deutschePost;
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
