namespace Draderel.Wawi.JTL.Table
{
    /// <summary>
    /// In der Tabelle tMedienDateiShop wird hinterlegt, welcher Shop welche MedienDatei im Inet darf. 
    /// </summary>
    public sealed class TMedienDateiShop : WawiTable
    {
        /// <summary>
        /// Erzeugt eine neue Instanz von TMedienDateiShop.
        /// </summary>
        public TMedienDateiShop()
            : base(typeof(Columns))
        {
        }

        /// <summary>
        /// Die Nummer der Mediendatei aus tMedienDatei (Schlüssel). 
        /// </summary>
        public int MedienDatei { get { return GetInt32((int)Columns.MedienDatei); } set { this[(int)Columns.MedienDatei] = value; } }
        /// <summary>
        /// Die Nummer des Shops aus tShop (Schlüssel).
        /// </summary>
        public int Shop { get { return GetInt32((int)Columns.Shop); } set { this[(int)Columns.Shop] = value; } }
        /// <summary>y, wenn die Datei im Inet anzeigbar ist.</summary>
        public string Inet { get { return (string)this[(int)Columns.Inet]; } set { this[(int)Columns.Inet] = value; } }
        /// <summary>
        /// Read and written as a plain string; nothing shown here interprets its value.
        /// </summary>
        public string DelInet { get { return (string)this[(int)Columns.DelInet]; } set { this[(int)Columns.DelInet] = value; } }

        /// <summary>
        /// Only this shop-release table decides per shop whether a media file may appear online.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.MedienDatei, "kMedienDatei");
            RegisterColumn((int)Columns.Shop, "kShop");
            RegisterColumn((int)Columns.Inet, "cInet");
            RegisterColumn((int)Columns.DelInet, "cDelInet");
        }
        public override string TableName
        {
            get { return "tMedienDateiShop"; }
        }
        /// <summary>
        /// Rows have no own key column; a row is identified by the media file and shop pair.
        /// </summary>
        public override bool HasId
        {
            get { return false; }
        }

        /// <summary>
        /// Order must match RegisterColumns, since the enum values are the column indices.
        /// </summary>
        public enum Columns
        {
            MedienDatei,
            Shop,
            Inet,
            DelInet
        }

    }
}
