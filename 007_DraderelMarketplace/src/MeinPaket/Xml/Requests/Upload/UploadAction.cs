/*
 * Builds the uploadRequest root element for upload requests, declaring the products namespace as
 * default and the common namespace under the common prefix; the header goes to Request.
 */
using System.Xml;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Upload
{
	public class UploadAction : Request
	{
		public UploadAction(Header header) : base(header)
		{
		}

		#region Request

		protected override XmlNode CreateRequestNode(XmlDocument document)
		{
			var action = document.CreateElement("uploadRequest");

			action.SetAttribute("xmlns", "http://www.meinpaket.de/xsd/dietmar/1.0/products");
			action.SetAttribute("xmlns:common", "http://www.meinpaket.de/xsd/dietmar/1.0/common");

			return action;
		}

		#endregion Request
	}
}
