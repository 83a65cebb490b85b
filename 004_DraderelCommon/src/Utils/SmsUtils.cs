using System;
using System.Configuration;
using Draderel.Addon.de.smstrade.gateway;
using Draderel.Common.Logging;
using Draderel.Utils;

namespace Draderel.Common.Utils
{
    /// <summary>
    /// Alerts for whoever runs the service, by SMS through the smstrade gateway (the host) to the
    /// phone number in the appSettings key SmsPhone of the program's .config.
    /// </summary>
    public static class SmsUtils
    {
        private const string ApiKey = "YOUR_SMSTRADE_API_KEY";
        private const string From = "Unicorn 2";

        /// <summary>
        /// Sends the text; without a phone number, or when the gateway fails, only a warning is
        /// logged.
        /// </summary>
        public static void Send(string text)
        {
            string phone = ConfigurationManager.AppSettings["SmsPhone"];
            if (!phone.HasContent(true))
            {
                Log.Warning("No SmsPhone set, SMS not sent: {0}", text);
                return;
            }
            try
            {
                using (var gateway = new Smstrade())
                {
                    string[] answer = gateway.sendSMS(ApiKey, phone.Trim(), text, "gold", From);
                    if (answer == null || answer.Length == 0 || answer[0] != "100")
                    {
                        Log.Warning("SMS gateway answered {0}", answer == null ? "nothing" : string.Join(" ", answer));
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
