/*
 * Builds an auctionStatus request for one article, placing its ShopId as the auctionID inside an
 * auctions element. The success, response and error hooks are all empty, so nothing from the
 * server reply is read or kept.
 */
using System.Xml;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Marketplace.Hood.Requests
{
    internal class AuctionStatus : HoodRequest
    {
        /// <summary>
        /// Must be set before ToXml runs, because ToXml reads its ShopId without a null check.
        /// </summary>
        Artikel statusArtikel;
        
        public Artikel StatusArtikel { get { return statusArtikel; } set { statusArtikel = value; } }

        public override string FunctionName
        {
            get { return "auctionStatus"; }
        }

        /// <summary>
        /// XML-depiction of the request
        /// </summary>
        /// <returns>Valid XML</returns>
        protected override XmlDocument ToXml()
        {
            //Request wrapper
            XmlElement request = CreateApiContainer();
            //Create the xml
            XmlElement auctions = basisContainer.CreateElement("auctions");

            // An empty ShopId leaves the auctions element with no children, but the request is
            // still built.
            if (statusArtikel.ShopId != string.Empty)
            {
                XmlElement id = basisContainer.CreateElement("auctionID");
                id.InnerText = statusArtikel.ShopId;
                auctions.AppendChild(id);
            }

            //Build xml
            request.AppendChild(auctions);
            basisContainer.AppendChild(request);

            //return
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
