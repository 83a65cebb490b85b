using Draderel.Common.Database.Unicorn;

namespace Draderel.Common.Database.Views
{
    /// <summary>
    /// The view vSonderpreisDatum of the Unicorn database: the uploaded article rows whose
    /// special-price date (dLatestNextCheck) has come, so their price must be sent again.
    /// </summary>
    public sealed class VSonderpreisDatum : TableObject
    {
        public enum Columns
        {
            ID,
            ShopId,
            WawiArtId,
            Type,
            Action,
            Status
        }

        public VSonderpreisDatum()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "vSonderpreisDatum";

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.WawiArtId, "kWawiArtId");
            RegisterColumn((int)Columns.Type, "cType");
            RegisterColumn((int)Columns.Action, "cAction");
            RegisterColumn((int)Columns.Status, "cStatus");
        }

        /// <summary>
        /// The tArtikel row the view row stands for, with the values the view carries.
        /// </summary>
        public UArtikel ToUArtikel()
        {
            UArtikel uArtikel = new UArtikel();
            uArtikel[(int)UArtikel.Columns.ID] = this[(int)Columns.ID];
            uArtikel[(int)UArtikel.Columns.ShopId] = this[(int)Columns.ShopId];
            uArtikel[(int)UArtikel.Columns.WawiArtId] = this[(int)Columns.WawiArtId];
            uArtikel[(int)UArtikel.Columns.Type] = this[(int)Columns.Type];
            uArtikel[(int)UArtikel.Columns.Action] = this[(int)Columns.Action];
            uArtikel[(int)UArtikel.Columns.Status] = this[(int)Columns.Status];
            return uArtikel;
        }
    }
}
