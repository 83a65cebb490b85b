using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database.Unicorn;

// ReSharper disable UnusedTypeParameter

namespace Draderel.Marketplace.MeinPaket.Xml
{
    /// <summary>
    /// Create every node from the given document, because appending a node owned by another
    /// XmlDocument throws.
    /// </summary>
    public interface IContentElement
    {
        /// <summary>
        /// Liefert eine Liste von Root XML Elementen
        /// </summary>
        /// <param name="document">XML Dokument welches die Liste anheften wird</param>
        /// <returns>Liste aller root Elementen die an das Dokument angehängt werden sollen</returns>
        List<XmlNode> CreateContentNodes(XmlDocument document, Common.Database.DatabaseConnector unicorn, UShop shop);
    }
}
