/*
 * Identifies Liefery among free-text carrier names and offers no tracking check. IsLogistiker
 * reduces a name to its leading letters and tests the result against an alias list and Name, while
 * IsDeliveredToday always returns false.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using Draderel.Common.Properties;

namespace Draderel.Common.Exchange.Logistiker
{
   public class Liefery : ILogistiker
   {
      private readonly List<string> notationScope = new List<string> { "LIEFERY", "LIEFERFACTORY", "LIEFERFACTORYGMBH" };

      public string Name {     get { return "Liefery"; } }
      /// <summary>
      /// An empty URL reduces to an empty prefix, and an empty string contains no non-empty name,
      /// so the URL test below never succeeds.
      /// </summary>
      public string TrackingUrl { get { return string.Empty; } }
      private string between;

      public bool IsLogistiker(string name)
      {
         try
         {
            // Example: "Liefery GmbH" becomes "LIEFERYGMBH", which is not an alias. "Lief" matches
            // through Name, since "LIEFERY" contains "LIEF".
            var tempName = Regex.Match(name.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            if(string.IsNullOrEmpty(tempName))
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

      /// <summary>
      /// No tracking page is queried, so this result never depends on the Sending.
      /// </summary>
      public bool IsDeliveredToday(Sending sending)
      {
         //Ohne API nicht möglich
         return false;
      }

      public Bitmap Logo
      {
         get
         {
            return Resources.liefery;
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
