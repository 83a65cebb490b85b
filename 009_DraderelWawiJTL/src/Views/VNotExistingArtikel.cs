namespace Draderel.Wawi.JTL.Views
{
    using Draderel.Common.Database;
    using Draderel.Wawi.JTL.Table;

    /// <summary>
    /// Articles of the Wawi that the shop does not track yet (not in draderel_tExistingArtikel).
    /// </summary>
    public class VNotExistingArtikel : WawiTable
    {
        public VNotExistingArtikel() : base(typeof(Columns))
        {
        }
        public override string TableName
        {
            get { return "draderel_vNotExistingArtikel"; }
        }
        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.ArtikelNr, "kWawiId");
        }

        public enum Columns
        {
            ArtikelNr = 0
        }
    }
}
