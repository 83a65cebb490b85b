namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// A shop: one marketplace account synced with the Wawi. Only the Id that the settings tables
    /// are keyed by is mapped here so far.
    /// </summary>
    public sealed class UShop : UnicornTable
    {
        public enum Columns
        {
            ID = 0,
        }

        public UShop()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tShop";

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
        }
    }
}
