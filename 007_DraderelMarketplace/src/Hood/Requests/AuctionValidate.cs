/*
 * Builds the XML body for an auctionValidate request: ToXml wraps an empty auctions element in the
 * container from CreateApiContainer, attaches it to the shared basisContainer document and returns
 * that document.
 */
using System.Xml;

namespace Draderel.Marketplace.Hood.Requests
{
    class AuctionValidate : HoodRequest
    {
        public override string FunctionName => "auctionValidate";
        protected override XmlDocument ToXml()
        {
            XmlElement apiContainer = CreateApiContainer();
            // The element is created through basisContainer because an XmlDocument only accepts
            // nodes created by that same document.
            XmlElement auctionSet = basisContainer.CreateElement("auctions");

            apiContainer.AppendChild(auctionSet);
            basisContainer.AppendChild(apiContainer);
            return basisContainer;
        }

        protected override void SetSuccess()
        {
            
        }

        protected override void ParseResponse(XmlDocument responseFromServer)
        {
            
        }

        protected override void OnError(string error, string query)
        {
            
        }
    }
}
