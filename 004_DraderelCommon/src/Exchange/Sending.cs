/*
 * Plain data holder with no behaviour: marketplace, shop id, two order ids, optional order and
 * send dates, an ident code, contact strings, a Kunde and a Lieferanschrift; the reference and
 * nullable properties may stay null.
 */
using System;
using Draderel.Interface;

namespace Draderel.Common.Exchange
{
	public class Sending
	{
		public string Marketplace { get; set; }
		public int ShopId { get; set; }
		public string WawiOrderId { get; set; }
		public string MarketplaceOrderId { get; set; }
		public DateTime? OrderDate { get; set; }
		public string IdentCode { get; set; }
		public string Logistikparter { get; set; }
		public string SMS { get; set; }
		public string EMail { get; set; }
		public DateTime? SendDate { get; set; }
		public Kunde Kunde { get; set; }
		public Anschrift Lieferanschrift { get; set; }

		public string Between { get; set; }
	}
}
