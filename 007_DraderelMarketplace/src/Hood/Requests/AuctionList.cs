/*
 * Builds an auctionList request for one page of up to 1000 auctions and keeps the raw reply. ToXml
 * writes the status, list mode and paging window into the container from CreateApiContainer,
 * adding the auction ID and item number only when they have text. ParseResponse stores the server
 * reply in ResponseAuctions. Page, AuctionStatus and the filters must be set before ToXml runs.
 */
using System.Xml;
using Draderel.Utils;

namespace Draderel.Marketplace.Hood.Requests
{
    internal class AuctionList : HoodRequest
    {
        XmlDocument responseAuctions;
        /// <summary>
        /// Page size; it also sets the startAt offset computed in ToXml.
        /// </summary>
        const int perPage = 1000;

        public override string FunctionName
        {
            get { return "auctionList"; }
        }

        public int Page { get; set; }
        public string AuctionStatus { get; set; }
        public string ListMode { get; set; }
        public string AuctionId { get; set; }
        public string ItemNumber { get; set; }
        public XmlDocument ResponseAuctions { get { return responseAuctions; } set { responseAuctions = value; } }

        public AuctionList() : base()
        {
            // Default list mode; ToXml replaces it with "extended" when an auction ID or item
            // number is given.
            ListMode = "itemData";
        }

        /// <summary>
        /// XML-depiction of the request
        /// </summary>
        /// <returns>Valid XML</returns>
        protected override XmlDocument ToXml()
        {
            // A single-auction lookup forces extended mode and shopInventory status by overwriting
            // the properties, so a status the caller chose is lost for this and later calls.
            if (TextUtils.HasContent(AuctionId) || TextUtils.HasContent(ItemNumber))
            {
                ListMode = "extended";
                AuctionStatus = "shopInventory";
            }

            //Request wrapper
            XmlElement request = CreateApiContainer();
            //Create the xml
            XmlElement auctionStatus = basisContainer.CreateElement("auctionStatus");
            auctionStatus.InnerText = AuctionStatus;

            XmlElement listMode = basisContainer.CreateElement("listMode");
            listMode.InnerText = ListMode;

            XmlElement startAt = basisContainer.CreateElement("startAt");
            // One-based offset from a zero-based Page: Page 2 gives 2 * 1000 + 1 = 2001.
            startAt.InnerText = (Page * perPage + 1).ToString();

            XmlElement groupSize = basisContainer.CreateElement("groupSize");
            groupSize.InnerText = perPage.ToString();

            XmlElement auctionId = basisContainer.CreateElement("auctionID");
            if (TextUtils.HasContent(AuctionId))
                auctionId.InnerText = AuctionId;

            XmlElement itemNumber = basisContainer.CreateElement("itemNumber");
            if (TextUtils.HasContent(ItemNumber))
                itemNumber.InnerText = ItemNumber;

            //Build xml
            request.AppendChild(auctionStatus);
            request.AppendChild(listMode);
            request.AppendChild(startAt);
            request.AppendChild(groupSize);
            // Both filter elements are always built above but appended only when non-empty, so an
            // unused filter is left out rather than sent blank.
            if (TextUtils.HasContent(AuctionId))
                request.AppendChild(auctionId);
            if (TextUtils.HasContent(ItemNumber))
                request.AppendChild(itemNumber);
            basisContainer.AppendChild(request);

            //return
            return basisContainer;
        }

        protected override void SetSuccess()
        {
        }

        protected override void ParseResponse(XmlDocument responseFromServer)
        {
            // Stores the whole reply unparsed; callers read the auctions from ResponseAuctions.
            responseAuctions = responseFromServer;
        }

        protected override void OnError(string error, string query)
        {
            //No error for listing auctions
        }
    }
}
