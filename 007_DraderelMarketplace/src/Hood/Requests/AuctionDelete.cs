/*
 * Deletes a batch of articles by their shop ids and reports each result to that article's task.
 * `ToXml` writes one auction element per task and counts it in `AuctionsCount`. `ParseResponse`
 * gives every pending task `OnSuccess(null)` and clears the list, while `SetSuccess` instead
 * reports each task's `ShopId`. `OnError` maps the server's error text to `ItemError` lists and
 * gives one to every task.
 */
using System.Collections.Generic;
using System.Xml;

using Draderel.Interface;
using Draderel.Interface.Exceptions;

namespace Draderel.Marketplace.Hood.Requests
{
    internal class AuctionDelete : HoodRequest
    {
        #region Member

        /// <summary>
        /// Pending tasks shared by all four overrides; they are cleared only after success has been
        /// reported, so `OnError` still sees every task added.
        /// </summary>
        private readonly List<ResultTask<Artikel>> artikelIds = new List<ResultTask<Artikel>>();

        #endregion Member

        #region Properties

        public override string FunctionName { get { return "auctionDelete"; } }

        #endregion Properties

        #region Methods

        public void AddArtikel(ResultTask<Artikel> artikel)
        {
            artikelIds.Add(artikel);
        }

        protected override XmlDocument ToXml()
        {
            XmlElement container = CreateApiContainer();
            XmlElement auctions = basisContainer.CreateElement("auctions");

            // Each task becomes an `<auction><auctionID>ShopId</auctionID></auction>` entry, so
            // three added articles give three auction elements.
            foreach (ResultTask<Artikel> task in artikelIds)
            {
                Artikel x = task.Item;

                XmlElement auction = basisContainer.CreateElement("auction");

                XmlElement auctionID = basisContainer.CreateElement("auctionID");
                auctionID.InnerText = x.ShopId;
                auction.AppendChild(auctionID);

                auctions.AppendChild(auction);
                // The count is incremented once per auction written on each `ToXml` call and is
                // not reset here.
                AuctionsCount++;
            }

            container.AppendChild(auctions);
            basisContainer.AppendChild(container);

            return basisContainer;
        }

        protected override void SetSuccess()
        {
            try
            {
                foreach (ResultTask<Artikel> task in artikelIds)
                {
                    // A failing task is caught on its own, so the remaining tasks are still
                    // reported before the list is cleared.
                    try
                    {
                        Artikel x = task.Item;

                        task.OnSuccess(x.ShopId);
                    }
                    catch
                    {

                    }
                }
                artikelIds.Clear();
            }
            catch
            {

            }
        }

        protected override void ParseResponse(XmlDocument responseFromServer)
        {
            foreach (ResultTask<Artikel> task in artikelIds)
            {
                task.OnSuccess(null);
            }
            artikelIds.Clear();
        }

        protected override void OnError(string error, string query)
        {
            foreach (ResultTask<Artikel> task in artikelIds)
            {
                // The checks run in order and the first match wins, so a message that contains
                // both "wurde nicht gefunden" and "|" maps to `ArticleNotFound` rather than being
                // split.
                if (error.Contains("No auctions found in Request"))
                {
                    task.OnError(ItemError.Sonstiges.Kommunikation.NoProductsInRequest.ToList());
                }
                else if (error.Contains("wurde bereits gelöscht") || error.Contains("wurde nicht gefunden") || error.Contains("exestiert nicht") || error.Contains("#xf6;scht"))
                {
                    task.OnError(ItemError.Artikel.Allgemeines.ArticleNotFound.ToList());
                }
                else if (error.Contains("auctionID not numeric"))
                {
                    task.OnError(ItemError.Artikel.Allgemeines.ShopIdIsInvalid.ToList());
                }
                else if (error.Contains("|"))
                {
                    try
                    {
                        List<ItemError> itemError = new List<ItemError>();
                        // For example, "a|b" yields two `ItemError`s, "a" and "b"; if building
                        // them throws, the whole text becomes a single error.
                        string[] error_list = error.Split('|');
                        foreach (string x in error_list)
                        {
                            itemError.Add(new ItemError(x));
                        }
                        task.OnError(itemError);
                    }
                    catch
                    {
                        task.OnError(new ItemError(error).ToList());
                    }
                }
                else
                {
                    task.OnError(new ItemError(error).ToList());
                }
            }
        }

        #endregion Methods
    }
}
