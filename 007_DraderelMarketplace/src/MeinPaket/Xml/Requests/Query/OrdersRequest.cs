using System;
using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Query
{
	/// <summary>
	/// Builds the order query; the values set here decide which of the orderId, date range and
	/// status filters are sent.
	/// </summary>
	public class OrdersRequest : IContentElement
	{
		public Bestellung Bestellung { get; set; }                                    // Optional. Specify the ID of the desired order

		public string     OrderId    { get; set; }                                    // Optional. Indicate the Merchant ID or the 
		                                                                              // Marketplace ID of the order. By submitting 
		                                                                              // an orderId the dateFrom and dateTo parameter
		                                                                              // is not necessary
														   
		public DateTime?  From       { get; set; }                                    // Optional. Indicate the start of the query period.
		public DateTime?  To         { get; set; }                                    // Optional. Indicate the end of the query period

		public bool GetAll { get; set; }                                              // Specify whether you wish to retrieve all orders
		                                                                              // within the specified period, or only orders not 
		                                                                              // scheduled for dispatch. 

		public bool GetEmail { get; set; }

		#region IContentElement

		// <queryRequest xmlns="http://www.meinpaket.de/xsd/dietmar/1.0/orders" xmlns:common="http://www.meinpaket.de/xsd/dietmar/1.0/common">
		//   <orders>
		//     CHOICE:
		//       <orderId/>
		//       <dateFrom/> + <dateTo/>
		//       <orderStatus/>     => "Open" | "All"
		//   </orders>
		// </queryRequest>

		public List<XmlNode> CreateContentNodes(XmlDocument document, DatabaseConnector unicorn, UShop shop)
		{
			var result = new List<XmlNode>();

			var orders = document.CreateElement("orders");

			// The orderId is taken from Bestellung.ShopId, or from OrderId when no Bestellung is set.
			if (Bestellung != null)
			{
				orders.AddSimpleElement(document, "orderId", Bestellung.ShopId);
			}
			else if (!string.IsNullOrEmpty(OrderId))
			{
				orders.AddSimpleElement(document, "orderId", OrderId);
			}

			// dateTo is only sent together with dateFrom; a To value without From is dropped.
			if (From != null)
			{
				// The date is written as local time with no offset, e.g. 2:05 PM on day 3 of month
				// 4 becomes "...-04-03T14:05:00".
				orders.AddSimpleElement(document, "dateFrom", $"{From:yyyy-MM-ddTHH:mm:ss}");

				if (To != null)
				{
					orders.AddSimpleElement(document, "dateTo", $"{To:yyyy-MM-ddTHH:mm:ss}");
				}
			}

			// orderStatus is always sent, even when an orderId or a date range is also given.
			orders.AddSimpleElement(document, "orderStatus", GetAll ? "All" : "Open");

			result.Add(orders);

			return result;
		}

		#endregion IContentElement
	}
}
