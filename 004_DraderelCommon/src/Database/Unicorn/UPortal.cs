/*
 * Stores the portal id and name found for an article on a marketplace, with the article's EAN and
 * a time stamp. Insert always adds a row. Save first looks for a row with the same marketplace and
 * Wawi article id, overwrites it, and creates one only when none exists. Both fill the row through
 * Fill.
 */
using System;
using Draderel.Interface;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// The catalogue (portal) category found for an article on a marketplace: its id and name.
    /// </summary>
    public sealed class UPortal : UnicornTable
    {
        /// <summary>
        /// The declaration order gives the indexes 0 to 6 that RegisterColumns maps to the table's
        /// column names.
        /// </summary>
        public enum Columns
        {
            ID,
            Marketplace,
            WawiArtId,
            Ean,
            PortalId,
            PortalName,
            DateTime
        }

        public UPortal()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tPortal";

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.Marketplace, "cMarketplace");
            RegisterColumn((int)Columns.WawiArtId, "kWawiArtId");
            RegisterColumn((int)Columns.Ean, "cEan");
            RegisterColumn((int)Columns.PortalId, "cPortalId");
            RegisterColumn((int)Columns.PortalName, "cPortalName");
            RegisterColumn((int)Columns.DateTime, "dDateTime");
        }

        /// <summary>
        /// Adds a row for the article's portal found on the marketplace.
        /// </summary>
        public static void Insert(DatabaseConnector unicorn, string marketplace, Artikel artikel, string portalId, string portalName)
        {
            unicorn.Insert(Fill(new UPortal(), marketplace, artikel, portalId, portalName));
        }

        /// <summary>
        /// Stores the article's portal on the marketplace, replacing the one stored before.
        /// </summary>
        public static void Save(DatabaseConnector unicorn, string marketplace, Artikel artikel, string portalId, string portalName)
        {
            // Only the first row matching marketplace and WawiArtId is reused. If Insert has
            // written several rows for that pair, the others stay as they are.
            UPortal portal = unicorn.Select<UPortal>().Where(Columns.Marketplace, marketplace).Where(Columns.WawiArtId, artikel.WawiId).ExecuteFirst() ?? new UPortal();
            unicorn.Save(Fill(portal, marketplace, artikel, portalId, portalName));
        }

        /// <summary>
        /// Sets every column except ID on the given row and returns the same instance, so it works
        /// for new and loaded rows alike.
        /// </summary>
        private static UPortal Fill(UPortal portal, string marketplace, Artikel artikel, string portalId, string portalName)
        {
            portal[(int)Columns.Marketplace] = marketplace;
            portal[(int)Columns.WawiArtId] = artikel.WawiId;
            // The EAN is copied from the article at the time of the write. It is not used to find
            // the row.
            portal[(int)Columns.Ean] = artikel.Ean;
            portal[(int)Columns.PortalId] = portalId;
            portal[(int)Columns.PortalName] = portalName;
            // Local time of the write, renewed on every Insert or Save.
            portal[(int)Columns.DateTime] = DateTime.Now;
            return portal;
        }
    }
}
