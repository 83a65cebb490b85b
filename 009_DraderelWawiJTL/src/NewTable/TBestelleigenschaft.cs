namespace Draderel.Wawi.JTL.NewTable
{
    /// <summary>
    /// In der Tabelle tBestellEigenschaft werden die Artikeleigenschaften einer Bestellposition gespeichert.
    /// </summary>
    public sealed class TBestelleigenschaft : WawiTable
    {
        /// <summary>
        /// Erzeugt eine neue Instanz von TBestelleigenschaft.
        /// </summary>
        public TBestelleigenschaft()
            : base(typeof(Columns))
        {
        }

        /// <summary>
        /// Die Nummer des Eigenschaftswerts.
        /// </summary>
        public long EigenschaftWert { get { return GetInt64((int)Columns.EigenschaftWert); } set { this[(int)Columns.EigenschaftWert] = value; } }
        /// <summary>
        /// Die eindeutige Nummer der Bestellposition.
        /// </summary>
        public long BestellPos { get { return GetInt64((int)Columns.BestellPos); } set { this[(int)Columns.BestellPos] = value; } }
        /// <summary>
        /// Die eindeutige Nummer des bestellten Artikels.
        /// </summary>
        public long Artikel { get { return GetInt64((int)Columns.Artikel); } set { this[(int)Columns.Artikel] = value; } }
        /// <summary>
        /// Der Nettopreis der Eigenschaft.
        /// </summary>
        public decimal NettoPreis { get { return GetDecimal((int)Columns.NettoPreis); } set { this[(int)Columns.NettoPreis] = value; } }
        /// <summary>
        /// Der Eigenschaftswert.
        /// </summary>
        public string Wert { get { return (string)this[(int)Columns.Wert]; } set { this[(int)Columns.Wert] = value; } }
        /// <summary>
        /// Der Name der Eigenschaft.
        /// </summary>
        public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
        /// <summary>Die eindeutige Nummer der Artikeleigenschaft.</summary>
        public long Eigenschaft { get { return GetInt64((int)Columns.Eigenschaft); } set { this[(int)Columns.Eigenschaft] = value; } }

        /// <summary>
        /// Unlike the other tables here, the keys are read as 64-bit values; the net price is a decimal
        /// here, as the current connector writes it.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kBestellEigenschaft");
            RegisterColumn((int)Columns.EigenschaftWert, "kEigenschaftWert");
            RegisterColumn((int)Columns.BestellPos, "kBestellPos");
            RegisterColumn((int)Columns.Artikel, "kArtikel");
            // The price column is the same as in the old schema.
            RegisterColumn((int)Columns.NettoPreis, "fNettoPreis");
            RegisterColumn((int)Columns.Wert, "cWert");
            RegisterColumn((int)Columns.Name, "cName");
            RegisterColumn((int)Columns.Eigenschaft, "kEigenschaft");
        }
        public override string TableName
        {
            // The table name is written in lowercase, unlike the "tBestellEigenschaft" spelling in
            // the class comment; a case-sensitive database would need this exact name.
            get { return "tbestelleigenschaft"; }
        }
        /// <summary>
        /// Order must match RegisterColumns, since the enum values are the column indices used by
        /// the properties.
        /// </summary>
        public enum Columns
        {
            ID,
            EigenschaftWert,
            BestellPos,
            Artikel,
            NettoPreis,
            Wert,
            Name,
            Eigenschaft
        }
        
        
    }
}
