/*
 * Sends a positive rating with free feedback text for one order and reports the outcome to that
 * order's task. `Feedback` must be set before `ToXml` runs. The orders block is added only when
 * both the order's `ShopId` and `Feedback` pass `HasContent`; otherwise only the empty API
 * container is sent.
 */
using System.Xml;

using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;

namespace Draderel.Marketplace.Hood.Requests
{
    internal class RateBuyer : HoodRequest
    {
        #region Member

        private readonly ResultTask<Bestellung> task;

        #endregion Member

        #region Construtor

        internal RateBuyer(ResultTask<Bestellung> task)
        {
            this.task = task;
        }

        #endregion Construtor

        #region Properties

        public override string FunctionName { get { return "rateBuyer"; } }

        public string Feedback { get; set; }

        #endregion Properties

        #region Methods

        protected override XmlDocument ToXml()
        {
            XmlElement container = CreateApiContainer();

            // If either value is missing, no order element is written.
            if (task.Item.ShopId.HasContent() && Feedback.HasContent())
            {
                XmlElement orders = basisContainer.CreateElement("orders");
                XmlElement order = basisContainer.CreateElement("order");

                XmlElement orderID = basisContainer.CreateElement("orderID");
                orderID.InnerText = task.Item.ShopId;
                order.AppendChild(orderID);

                XmlElement rating = basisContainer.CreateElement("rating");
                // Every rating is sent as positive; only the text varies.
                rating.InnerText = "positiv";
                order.AppendChild(rating);

                XmlElement ratingText = basisContainer.CreateElement("ratingText");
                // Wrapping the feedback in a CDATA section keeps characters such as `<` or `&`
                // from being read as markup.
                XmlNode node = basisContainer.CreateCDataSection(Feedback);
                ratingText.AppendChild(node);
                order.AppendChild(ratingText);

                orders.AppendChild(order);

                container.AppendChild(orders);
            }

            basisContainer.AppendChild(container);

            return basisContainer;
        }

        protected override void SetSuccess()
        {

        }

        protected override void ParseResponse(XmlDocument responseFromServer)
        {
            // A successful response carries no data, so the task receives null.
            if (task != null)
            {
                task.OnSuccess(null);
            }
        }

        protected override void OnError(string error, string query)
        {
            if (task != null)
            {
                // The whole error text becomes a single `ItemError`, unlike the splitting on "|"
                // in `AuctionDelete`.
                task.OnError(new ItemError(error).ToList());
            }
        }

        #endregion Methods
    }
}
