/*
 * Maps the table tinetzahlungsinfo, which holds the payment details of an order. These are the
 * bank name, BLZ, account number, IBAN and BIC, plus the card number, validity, CVV, card type and
 * holder. The row links to its order through InetBestellung and Bestellung and to a shop through
 * Shop, all int keys. As with the other tables, the Columns enum ordinal is the index that both
 * RegisterColumns and every accessor use; the class holds no lookup or conversion logic.
 */
namespace Draderel.Wawi.JTL.NewTable
{
    /// <summary>
    /// Payment info row; its key kInetZahlungsInfo is the inherited Id.
    /// </summary>
    public sealed class TInetzahlungsinfo : WawiTable
    {
        public TInetzahlungsinfo() : base(typeof(Columns))
        { }
        public override string TableName => "tinetzahlungsinfo";

        /// <summary>
        /// Fourteen members; each needs its own RegisterColumn call, and accessors cast by the same
        /// ordinal.
        /// </summary>
        public enum Columns
        {
            ID,
            InetBestellung,
            BankName,
            BLZ,
            KontoNr,
            KartenNr,
            /// <summary>
            /// Gueltigkeit and CVV are text, so their format is whatever the stored string holds;
            /// nothing here parses them.
            /// </summary>
            Gueltigkeit,
            CVV,
            KartenTyp,
            Inhaber,
            Bestellung,
            Shop,
            IBAN,
            BIC,
        }

        /// <summary>
        /// InetBestellung and Bestellung are separate keys, mapped to kInetBestellung and
        /// kBestellung.
        /// </summary>
        public int InetBestellung
        {
            get { return this.GetInt32((int)Columns.InetBestellung); }
            set { this[(int)Columns.InetBestellung] = value; }
        }
        public string BankName
        {
            get { return (string)this[(int)Columns.BankName]; }
            set { this[(int)Columns.BankName] = value; }
        }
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
        public string KartenNr
        {
            get { return (string)this[(int)Columns.KartenNr]; }
            set { this[(int)Columns.KartenNr] = value; }
        }
        public string Gueltigkeit
        {
            get { return (string)this[(int)Columns.Gueltigkeit]; }
            set { this[(int)Columns.Gueltigkeit] = value; }
        }
        public string CVV
        {
            get { return (string)this[(int)Columns.CVV]; }
            set { this[(int)Columns.CVV] = value; }
        }
        public string KartenTyp
        {
            get { return (string)this[(int)Columns.KartenTyp]; }
            set { this[(int)Columns.KartenTyp] = value; }
        }
        public string Inhaber
        {
            get { return (string)this[(int)Columns.Inhaber]; }
            set { this[(int)Columns.Inhaber] = value; }
        }
        public int Bestellung
        {
            get { return this.GetInt32((int)Columns.Bestellung); }
            set { this[(int)Columns.Bestellung] = value; }
        }
        public int Shop
        {
            get { return this.GetInt32((int)Columns.Shop); }
            set { this[(int)Columns.Shop] = value; }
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
        /// <summary>
        /// Registers all fourteen members in enum order, one call per column.
        /// </summary>
        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.ID, "kInetZahlungsInfo");
            this.RegisterColumn((int)Columns.InetBestellung, "kInetBestellung");
            this.RegisterColumn((int)Columns.BankName, "cBankName");
            this.RegisterColumn((int)Columns.BLZ, "cBLZ");
            this.RegisterColumn((int)Columns.KontoNr, "cKontoNr");
            this.RegisterColumn((int)Columns.KartenNr, "cKartenNr");
            this.RegisterColumn((int)Columns.Gueltigkeit, "cGueltigkeit");
            this.RegisterColumn((int)Columns.CVV, "cCVV");
            this.RegisterColumn((int)Columns.KartenTyp, "cKartenTyp");
            this.RegisterColumn((int)Columns.Inhaber, "cInhaber");
            this.RegisterColumn((int)Columns.Bestellung, "kBestellung");
            this.RegisterColumn((int)Columns.Shop, "kShop");
            this.RegisterColumn((int)Columns.IBAN, "cIBAN");
            this.RegisterColumn((int)Columns.BIC, "cBIC");
        }
    }
}
