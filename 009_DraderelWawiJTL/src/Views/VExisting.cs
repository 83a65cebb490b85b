/*
 * Maps two views that list existing Wawi articles by kWawiId. VExistingShopArtikel pairs each
 * article with a shop id from kShop, while VExistingArtikel holds only the article id.
 */
namespace Draderel.Wawi.JTL.Views
{
    using Draderel.Common.Database;
    using Draderel.Wawi.JTL.Table;

    /**
     * Klasse VExistingShopArtikel
     */
    public class VExistingShopArtikel : WawiTable
    {
        public VExistingShopArtikel() : base(typeof(Columns))
        {
        }
        public override string TableName
        {
            get { return "draderel_vExistingShopArtikel"; }
        }

        public long Shop
        {
            get { return base.GetInt64((int)Columns.Shop); }
            set { base[(int)Columns.Shop] = value; }
        }
        
        protected override void RegisterColumns()
        {
            // Indices must line up with the Columns enum below, since Shop reads and writes index
            // 1.
            this.RegisterColumn((int)Columns.ID, "kWawiId");
            this.RegisterColumn((int)Columns.Shop, "kShop");
        }

        public enum Columns
        {
            ID = 0,
            Shop = 1
        }
    }

    public class VExistingArtikel : WawiTable
    {
        public VExistingArtikel() : base(typeof(Columns))
        {
        }
        public override string TableName
        {
            get { return "draderel_vExistingArtikel"; }
        }
        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.ID, "kWawiId");
        }

        public enum Columns
        {
            ID = 0
        }
    }
}
