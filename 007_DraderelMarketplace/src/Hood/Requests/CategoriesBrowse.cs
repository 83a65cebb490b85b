/*
 * Builds the XML body for a categoriesBrowse request by nesting an element named auctions in the
 * container from CreateApiContainer, made the root of basisContainer.
 */
using System.Xml;

namespace Draderel.Marketplace.Hood.Requests
{
    class CategoriesBrowse : HoodRequest
    {
        public override string FunctionName => "categoriesBrowse";
        protected override XmlDocument ToXml()
        {
            var apiContainer = CreateApiContainer();
            var categorySet = basisContainer.CreateElement("auctions");

            apiContainer.AppendChild(categorySet);
            // An XmlDocument holds a single root element, so a second ToXml call on the same
            // instance would throw here.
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
