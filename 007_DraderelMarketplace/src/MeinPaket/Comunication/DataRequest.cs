/*
 * Serializable quota query made of a common-namespace header and an empty quotaRequest element; no
 * constructor fills either property, so the caller sets both, and a null one is left out of the
 * XML.
 */
using System.Xml.Serialization;
using Draderel.Common.Settings.Access;

namespace Draderel.Marketplace.MeinPaket.Comunication {
    [XmlRoot(ElementName = "dataRequest", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/data")]
    public class DataRequest {
        [XmlElement(ElementName = "header", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
        public Header Header { get; set; }

        [XmlElement(ElementName = "quotaRequest")]
        public QuotaRequest QuotaRequest { get; set; }
    }

    public class QuotaRequest {}
}
