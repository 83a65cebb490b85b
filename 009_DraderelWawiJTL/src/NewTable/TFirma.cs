/*
 * Maps the company table tfirma to a row class whose properties read and write its columns by enum
 * index. The constructor passes the Columns enum to the base. RegisterColumns gives each of its 26
 * members its database column name, and each accessor casts the stored value found at that
 * member's ordinal. Every column besides the key is handled as a string, including the active flag
 * and the internet flag; no conversion or lookup logic lives here.
 */
namespace Draderel.Wawi.JTL.NewTable
{
    /// <summary>
    /// Company row; the key column kFirma is reached through the inherited Id, since no Id property
    /// is declared here.
    /// </summary>
    public sealed class TFirma : WawiTable
    {
        /// <summary>
        /// Hands the Columns enum type to the base constructor; RegisterColumns supplies the column
        /// names for its members.
        /// </summary>
        public TFirma() : base(typeof(Columns))
        { }
        public override string TableName => "tfirma";

        /// <summary>
        /// Ordinals are the indexes used by both the accessors and RegisterColumns. Inserting a
        /// member shifts every later index in both places at once, so the two stay in step as long
        /// as each member keeps its own RegisterColumn call.
        /// </summary>
        public enum Columns
        {
            ID,
            Name,
            Unternehmer,
            Strasse,
            PLZ,
            Ort,
            Land,
            Tel,
            Fax,
            EMail,
            WWW,
            BLZ,
            KontoNr,
            Bank,
            SteuerNr,
            Inet,
            IntrashipKdNr,
            UPSKdNr,
            IBAN,
            BIC,
            KopfGrafik,
            Fusszeile,
            KontoInhaber,
            Aktiv,
            GlaeubigerID,
            LandISO,
        }

        /// <summary>
        /// Each string accessor casts the stored value directly, with no trimming or conversion.
        /// </summary>
        public string Name
        {
            get { return (string)this[(int)Columns.Name]; }
            set { this[(int)Columns.Name] = value; }
        }
        public string Unternehmer
        {
            get { return (string)this[(int)Columns.Unternehmer]; }
            set { this[(int)Columns.Unternehmer] = value; }
        }
        public string Strasse
        {
            get { return (string)this[(int)Columns.Strasse]; }
            set { this[(int)Columns.Strasse] = value; }
        }
        /// <summary>
        /// Postal code is kept as text, which keeps leading zeros that a number type would drop.
        /// </summary>
        public string PLZ
        {
            get { return (string)this[(int)Columns.PLZ]; }
            set { this[(int)Columns.PLZ] = value; }
        }
        public string Ort
        {
            get { return (string)this[(int)Columns.Ort]; }
            set { this[(int)Columns.Ort] = value; }
        }
        /// <summary>
        /// Land and LandISO are two separate columns, cLand and cLandISO, each with its own
        /// accessor.
        /// </summary>
        public string Land
        {
            get { return (string)this[(int)Columns.Land]; }
            set { this[(int)Columns.Land] = value; }
        }
        public string Tel
        {
            get { return (string)this[(int)Columns.Tel]; }
            set { this[(int)Columns.Tel] = value; }
        }
        public string Fax
        {
            get { return (string)this[(int)Columns.Fax]; }
            set { this[(int)Columns.Fax] = value; }
        }
        public string EMail
        {
            get { return (string)this[(int)Columns.EMail]; }
            set { this[(int)Columns.EMail] = value; }
        }
        public string WWW
        {
            get { return (string)this[(int)Columns.WWW]; }
            set { this[(int)Columns.WWW] = value; }
        }
        /// <summary>
        /// Bank details BLZ, KontoNr, Bank, IBAN, BIC and KontoInhaber are all plain text columns.
        /// </summary>
        public string BLZ
        {
            get { return (string)this[(int)Columns.BLZ]; }
            set { this[(int)Columns.BLZ] = value; }
        }
        public string KontoNr
        {
            get { return (string)this[(int)Columns.KontoNr]; }
            set { this[(int)Columns.KontoNr] = value; }
        }
        public string Bank
        {
            get { return (string)this[(int)Columns.Bank]; }
            set { this[(int)Columns.Bank] = value; }
        }
        public string SteuerNr
        {
            get { return (string)this[(int)Columns.SteuerNr]; }
            set { this[(int)Columns.SteuerNr] = value; }
        }
        /// <summary>
        /// Inet and Aktiv are text columns here, not bool or byte, and are passed through
        /// unchanged.
        /// </summary>
        public string Inet
        {
            get { return (string)this[(int)Columns.Inet]; }
            set { this[(int)Columns.Inet] = value; }
        }
        public string IntrashipKdNr
        {
            get { return (string)this[(int)Columns.IntrashipKdNr]; }
            set { this[(int)Columns.IntrashipKdNr] = value; }
        }
        public string UPSKdNr
        {
            get { return (string)this[(int)Columns.UPSKdNr]; }
            set { this[(int)Columns.UPSKdNr] = value; }
        }
        public string IBAN
        {
            get { return (string)this[(int)Columns.IBAN]; }
            set { this[(int)Columns.IBAN] = value; }
        }
        public string BIC
        {
            get { return (string)this[(int)Columns.BIC]; }
            set { this[(int)Columns.BIC] = value; }
        }
        public string KopfGrafik
        {
            get { return (string)this[(int)Columns.KopfGrafik]; }
            set { this[(int)Columns.KopfGrafik] = value; }
        }
        public string Fusszeile
        {
            get { return (string)this[(int)Columns.Fusszeile]; }
            set { this[(int)Columns.Fusszeile] = value; }
        }
        public string KontoInhaber
        {
            get { return (string)this[(int)Columns.KontoInhaber]; }
            set { this[(int)Columns.KontoInhaber] = value; }
        }
        public string Aktiv
        {
            get { return (string)this[(int)Columns.Aktiv]; }
            set { this[(int)Columns.Aktiv] = value; }
        }
        public string GlaeubigerID
        {
            get { return (string)this[(int)Columns.GlaeubigerID]; }
            set { this[(int)Columns.GlaeubigerID] = value; }
        }
        public string LandISO
        {
            get { return (string)this[(int)Columns.LandISO]; }
            set { this[(int)Columns.LandISO] = value; }
        }
        /// <summary>
        /// Registers all 26 members in enum order, one call per column.
        /// </summary>
        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.ID, "kFirma");
            this.RegisterColumn((int)Columns.Name, "cName");
            this.RegisterColumn((int)Columns.Unternehmer, "cUnternehmer");
            this.RegisterColumn((int)Columns.Strasse, "cStrasse");
            this.RegisterColumn((int)Columns.PLZ, "cPLZ");
            this.RegisterColumn((int)Columns.Ort, "cOrt");
            this.RegisterColumn((int)Columns.Land, "cLand");
            this.RegisterColumn((int)Columns.Tel, "cTel");
            this.RegisterColumn((int)Columns.Fax, "cFax");
            this.RegisterColumn((int)Columns.EMail, "cEMail");
            this.RegisterColumn((int)Columns.WWW, "cWWW");
            this.RegisterColumn((int)Columns.BLZ, "cBLZ");
            this.RegisterColumn((int)Columns.KontoNr, "cKontoNr");
            this.RegisterColumn((int)Columns.Bank, "cBank");
            this.RegisterColumn((int)Columns.SteuerNr, "cSteuerNr");
            this.RegisterColumn((int)Columns.Inet, "cInet");
            this.RegisterColumn((int)Columns.IntrashipKdNr, "cIntrashipKdNr");
            this.RegisterColumn((int)Columns.UPSKdNr, "cUPSKdNr");
            this.RegisterColumn((int)Columns.IBAN, "cIBAN");
            this.RegisterColumn((int)Columns.BIC, "cBIC");
            this.RegisterColumn((int)Columns.KopfGrafik, "cKopfGrafik");
            this.RegisterColumn((int)Columns.Fusszeile, "cFusszeile");
            this.RegisterColumn((int)Columns.KontoInhaber, "cKontoInhaber");
            this.RegisterColumn((int)Columns.Aktiv, "cAktiv");
            this.RegisterColumn((int)Columns.GlaeubigerID, "cGlaeubigerID");
            this.RegisterColumn((int)Columns.LandISO, "cLandISO");
        }
    }
}
