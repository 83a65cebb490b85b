/*
 * Common header carrying login, password, language and multiplier id for requests; the access
 * constructor copies the credentials from MeinPaketAccess, and both constructors set the same
 * multiplier id.
 */
using System.Xml.Serialization;
using Draderel.Common.Settings.Access;

namespace Draderel.Marketplace.MeinPaket.Comunication {
    [XmlType(TypeName = "header")]
    public class Header {
        public Header() {
            this.MultiplierId = "YOUR_MULTIPLIER_ID";
        }

        public Header(MeinPaketAccess access) {
            this.Login = access.User;
            this.Password = access.Password;
            this.MultiplierId = "YOUR_MULTIPLIER_ID";
        }

        [XmlElement(ElementName = "login")]
        public string Login { get; set; }

        [XmlElement(ElementName = "password")]
        public string Password { get; set; }

        /// <summary>
        /// No constructor sets Language, so it stays null and XmlSerializer leaves it out unless a
        /// caller assigns it.
        /// </summary>
        [XmlElement(ElementName = "language")]
        public string Language { get; set; }

        [XmlElement(ElementName = "multiplierId")]
        public string MultiplierId { get; set; }
    }
}
