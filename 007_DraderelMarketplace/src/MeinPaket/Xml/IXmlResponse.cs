/*
 * Contract for types that parse an XML string with a database connector and shop, and expose an
 * Xml string.
 */
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;

// ReSharper disable UnusedTypeParameter

namespace Draderel.Marketplace.MeinPaket.Xml
{
    public interface IXmlResponse
    {
        void Parse(DatabaseConnector unicorn, UShop shop, string xml);
        string Xml { get; }
    }
}
