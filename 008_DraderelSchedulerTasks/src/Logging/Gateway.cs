namespace Draderel.Scheduler.Logging
{
    using System;
    using System.Net;
    using System.Net.NetworkInformation;
    using Draderel.Common.Logging;

    /// <summary>
    /// Checks the connection of the service to the vendor's server (the api host that licence,
    /// statistics and updates go to).
    /// </summary>
    public static class Gateway
    {
        private const string Server = "http://storage.telmevik-software.example/";

        /// <summary>
        /// Offline without a network connection, Firewalled when there is one but the server does
        /// not answer, else Online. Any HTTP answer of the server counts as reached.
        /// </summary>
        public static OnlineState CheckCommunication()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
                return OnlineState.Offline;

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(Server);
                request.Method = "HEAD";
                request.Timeout = 15000;
                using (request.GetResponse())
                {
                }
            }
            catch (WebException e)
            {
                if (e.Response == null)
                {
                    Log.Warning("{0} not reachable: {1}", Server, e.Message);
                    return OnlineState.Firewalled;
                }
                e.Response.Close();
            }
            return OnlineState.Online;
        }
    }
}
