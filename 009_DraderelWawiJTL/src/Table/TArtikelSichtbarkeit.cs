namespace Draderel.Wawi.JTL.Table
{
    /// <summary>
    /// Hier wird die Sichtbarkeit von Artikeln je Shop für Kundengruppen hinterlegt.
    /// </summary>
    public sealed class TArtikelSichtbarkeit : WawiTable
    {
        /// <summary>
        /// Erzeugt eine neue Instanz von TArtikelSichtbarkeit.
        /// </summary>
        public TArtikelSichtbarkeit()
            : base(typeof(Columns))
        {
        }

        /// <summary>
        /// Nummer des Artikels.
        /// </summary>
        public int Artikel { get { return GetInt32((int)Columns.Artikel); } set { this[(int)Columns.Artikel] = value; } }
        /// <summary>Nummer der Kundengruppe.</summary>
        public int KundenGruppe { get { return GetInt32((int)Columns.KundenGruppe); } set { this[(int)Columns.KundenGruppe] = value; } }
        /// <summary>Nummer des Shops</summary>
        public int Shop { get { return GetInt32((int)Columns.Shop); } set { this[(int)Columns.Shop] = value; } }
        
        /// <summary>
        /// Each row grants one customer group visibility of one article in one shop; the table has
        /// no other columns.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.Artikel, "kArtikel");
            RegisterColumn((int)Columns.KundenGruppe, "kKundenGruppe");
            RegisterColumn((int)Columns.Shop, "kShop");
        }
        public override string TableName
        {
            get { return "tArtikelSichtbarkeit"; }
        }
        /// <summary>
        /// Rows have no own key column, so the article, customer group and shop triple identifies a
        /// row.
        /// </summary>
        public override bool HasId
        {
            get { return false; }
        }
        /// <summary>
        /// Order must match RegisterColumns, since the enum values are used as column indices.
        /// </summary>
        public enum Columns
        {
            Artikel,
            KundenGruppe,
            Shop,
        }
        
        
    }
}
