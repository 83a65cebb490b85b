using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using Draderel.Common.Logging;
using Draderel.Utils;

namespace Draderel.Marketplace.Hood.Requests
{
    /// <summary>
    /// One call of the Hood API. The request builds its XML in basisContainer, under the api
    /// element of CreateApiContainer; Send posts it and hands the reply on: the reply's
    /// globalErrors (joined by '|'), a failed post or an unreadable reply go to OnError, an empty
    /// reply to SetSuccess, any other reply to ParseResponse.
    /// </summary>
    internal abstract class HoodRequest
    {
        protected readonly XmlDocument basisContainer = new XmlDocument();

        private HoodConnector connector;

        /// <summary>
        /// Auctions in the request, counted by the requests as they add them.
        /// </summary>
        protected int AuctionsCount { get; set; }

        public abstract string FunctionName { get; }

        protected abstract XmlDocument ToXml();

        protected abstract void SetSuccess();

        protected abstract void ParseResponse(XmlDocument responseFromServer);

        protected abstract void OnError(string error, string query);

        /// <summary>
        /// The api element with the function called and the login of the shop's account (the
        /// password as its MD5 hash).
        /// </summary>
        protected XmlElement CreateApiContainer()
        {
            var access = connector.Access;
            var password = (access.Password ?? string.Empty).CalculateMd5Hash();
            XmlElement api = basisContainer.CreateElement("api");
            api.SetAttribute("type", "public");
            api.SetAttribute("version", "2.0");
            api.SetAttribute("user", access.User);
            api.SetAttribute("password", password);
            api.AddSimpleElement(basisContainer, "function", FunctionName, false);
            api.AddSimpleElement(basisContainer, "accountName", access.User, false);
            api.AddSimpleElement(basisContainer, "accountPass", password, false);
            return api;
        }

        internal void Send(HoodConnector connector)
        {
            this.connector = connector;
            string query = ToXml().OuterXml;
            Log.Verbose("{0} with {1} auctions", FunctionName, AuctionsCount);

            var response = new XmlDocument();
            try
            {
                using (var client = new WebClient { Proxy = ProxyUtils.DefaultProxy, Encoding = Encoding.UTF8 })
                {
                    client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                    string answer = client.UploadString(HoodConnector.ApiUrl, query);
                    if (!answer.HasContent())
                    {
                        SetSuccess();
                        return;
                    }
                    response.LoadXml(answer);
                }
            }
            catch (Exception e) when (e is WebException || e is XmlException)
            {
                Log.Warning(e);
                OnError(e.Message, query);
                return;
            }

            var errors = response.SelectNodes("/response/globalError").Cast<XmlNode>().Select(node => node.InnerText).ToList();
            if (errors.Count > 0)
                OnError(string.Join("|", errors), query);
            else
                ParseResponse(response);
        }
    }
}
