/*
 * Builds the queryRequest root element for order queries, declaring the orders namespace as
 * default and the common namespace under the common prefix; the header goes to Request.
 */
using System.Xml;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Query
{
	public class QueryAction : Request
	{
		public QueryAction(Header header) : base(header)
		{
		}

		#region Request

		protected override XmlNode CreateRequestNode(XmlDocument document)
		{
			var action = document.CreateElement("queryRequest");

			action.SetAttribute("xmlns",        "http://www.meinpaket.de/xsd/dietmar/1.0/orders");
			action.SetAttribute("xmlns:common", "http://www.meinpaket.de/xsd/dietmar/1.0/common");

			return action;
		}

		#endregion Request
	}
}
