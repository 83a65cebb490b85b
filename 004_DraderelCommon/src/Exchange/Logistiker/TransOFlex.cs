/*
 * Identifies trans-o-flex among free-text carrier names and offers no tracking check. IsLogistiker
 * reduces a name to its leading letters and tests the result against an alias list and Name.
 * IsDeliveredToday always returns false.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using Draderel.Common.Properties;

namespace Draderel.Common.Exchange.Logistiker
{
   public class TransOFlex : ILogistiker
   {
      private readonly List<string> notationScope = new List<string> { "TOF", "TRANS-O-FLEX", "TRANSOFLEX", "TRANSO", "TRANS", "TOFLEX", "FLEX", "TRANSOF", "T-O-F" };

      public string Name {     get { return "trans-o-flex"; } }
      /// <summary>
      /// An empty URL reduces to an empty prefix that contains no non-empty name, so the URL test
      /// below never succeeds.
      /// </summary>
      public string TrackingUrl { get { return string.Empty; } }
      private string between;

      public bool IsLogistiker(string name)
      {
         try
         {
            // Hyphens end the letter prefix. "trans-o-flex" yields "TRANS", an alias, and "trans o
            // flex" loses its spaces and yields "TRANSOFLEX".
            var tempName = Regex.Match(name.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            if(string.IsNullOrEmpty(tempName))
               return false;
            if(notationScope.Contains(tempName))
               return true;
            var url = Regex.Match(TrackingUrl.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            if(url.Contains(tempName))
               return true;
            var tempNameV2 = Regex.Match(Name.Replace(" ", string.Empty).Trim(), @"(?i)^[a-z]+").ToString().ToUpper();
            // Name reduces to "TRANS", so this accepts letter runs inside it, such as "TRA" or
            // "RAN".
            if(tempNameV2.Contains(tempName))
               return true;
         }
         catch
         {
            return false;
         }
         return false;
      }

      public bool IsDeliveredToday(Sending sending)
      {
         //Ohne API nicht möglich
         return false;
      }

      public Bitmap Logo
      {
         get
         {
            return Resources.transOFlex;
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
