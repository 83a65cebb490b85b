/*
 * Sends a request holding only the API container and reads the account's product limit from the
 * reply. When `/response/account/maxProducts` is present, its text goes to the callback given at
 * construction.
 */
using System;
using System.Xml;

namespace Draderel.Marketplace.Hood.Requests
{
    internal class AccountValidate : HoodRequest
    {
        private Action<string> onSuccess;

        public override string FunctionName { get { return "accountValidate"; } }

        public AccountValidate(Action<string> onSuccess)
        {
            this.onSuccess = onSuccess;
        }

        protected override XmlDocument ToXml()
        {
            XmlElement shop = CreateApiContainer();

            basisContainer.AppendChild(shop);

            return basisContainer;
        }

        protected override void SetSuccess()
        {

        }

        protected override void ParseResponse(XmlDocument responseFromServer)
        {
            try
            {
                // If the node is missing, `SelectSingleNode` returns null and reading `InnerText`
                // throws, so the callback is not invoked.
                string max_articles = responseFromServer.SelectSingleNode("/response/account/maxProducts").InnerText;
                onSuccess(max_articles);
            }
            catch
            {

            }
            
        }

        protected override void OnError(string error, string query)
        {
            
        }
    }
}
