/*
 * Maps the tBestellungEckDaten table, keyed by kBestellung, onto typed decimal and string
 * properties that read and write row slots by position.
 */
using Draderel.Utils;

namespace Draderel.Wawi.JTL.NewTable
{
    public sealed class TBestellungEckDaten : WawiTable
    {
        public TBestellungEckDaten() : base(typeof(Columns))
        {
        }

        /// <summary>
        /// Ordinal order matches the indices in the properties and the registrations; ID at 0 maps
        /// to kBestellung, the same key column name that TBestellung's ID uses.
        /// </summary>
        public enum Columns
        {
            ID,

            Wert,
            Zahlung,
            Gutschrift,
            Gutschein,
            Faktor,
            Waehrung
        }

        /// <summary>
        /// Unlike TBestellung, this table does not override AutoIncrement, so its key follows the
        /// base class setting.
        /// </summary>
        public override string TableName => "tBestellungEckDaten";

        public decimal Wert
        {
            get { return GetDecimal(1); }
            set { this[1] = value; }
        }

        public decimal Zahlung
        {
            get { return GetDecimal(2); }
            set { this[2] = value; }
        }

        public decimal Gutschrift
        {
            get { return GetDecimal(3); }
            set { this[3] = value; }
        }

        public decimal Gutschein
        {
            get { return GetDecimal(4); }
            set { this[4] = value; }
        }

        public decimal Faktor
        {
            get { return GetDecimal(5); }
            set { this[5] = value; }
        }

        public string Waehrung
        {
            get { return (string) this[6]; }
            set { this[6] = value; }
        }

        /// <summary>
        /// Each enum member is registered once with its SQL column name; positions 1 to 5 are the
        /// decimal values and 6 is the currency string.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn((int) Columns.ID, "kBestellung");
            RegisterColumn((int) Columns.Wert, "fWert");
            RegisterColumn((int) Columns.Zahlung, "fZahlung");
            RegisterColumn((int) Columns.Gutschrift, "fGutschrift");
            RegisterColumn((int) Columns.Gutschein, "fGutschein");
            RegisterColumn((int) Columns.Faktor, "fFaktor");
            RegisterColumn((int) Columns.Waehrung, "cWaehrung");
        }
    }
}
