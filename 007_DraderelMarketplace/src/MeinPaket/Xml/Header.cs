/*
 * Builds the credential header for request documents. The constructor copies user and password
 * from the access settings, and CreateXmlNode creates a header element in the caller's document
 * with login, password and multiplierId children in that order. It leaves the element unattached
 * for the caller to append.
 */
using System.Xml;
using Draderel.Common.Settings.Access;

namespace Draderel.Marketplace.MeinPaket.Xml
{
	public class Header
	{
		private string login;
		private string password;
		private const string multiplierId = "YOUR_MULTIPLIER_ID";

		public Header(MeinPaketAccess access)
		{
			login = access.User;
			password = access.Password;
		}

		public XmlNode CreateXmlNode(XmlDocument document)
		{
			var header = document.CreateElement("header");
			header.SetAttribute("xmlns", "http://www.meinpaket.de/xsd/dietmar/1.0/common");
			XmlNode loginNode = document.CreateElement("login");
			// The text node's content is escaped when the document is written, so characters such
			// as & or < in a login or password come out as entities.
			loginNode.AppendChild(document.CreateTextNode(login));
			header.AppendChild(loginNode);
			XmlNode passwordNode = document.CreateElement("password");
			passwordNode.AppendChild(document.CreateTextNode(password));
			header.AppendChild(passwordNode);
			XmlNode multiplierIdNode = document.CreateElement("multiplierId");
			multiplierIdNode.AppendChild(document.CreateTextNode(multiplierId));
			header.AppendChild(multiplierIdNode);
			return header;
		}
	}
}
