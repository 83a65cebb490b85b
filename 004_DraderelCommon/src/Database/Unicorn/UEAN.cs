/*
 * Maps a row of tEAN that holds product data for an EAN: MPN, manufacturer, product name, short
 * and long descriptions, attributes and a sync flag. Each property reads and writes its cell
 * through the base indexer by column index. The exception is Sync, which goes through the base's
 * DecodeStringBool and EncodeStringBool helpers. The class has no query or save methods of its
 * own; it only defines the columns and their access.
 */
namespace Draderel.Common.Database.Unicorn
{
    public sealed class UEAN : UnicornTable
    {
        /// <summary>
        /// Each value is the column index that the properties below use as a literal number, so
        /// renumbering here also means changing those literals.
        /// </summary>
        public enum Columns
        {
            ID = 0,
            EAN = 1,
            Sync = 2,
            MPN = 3,
            Hersteller = 4,
            Produktbezeichnung = 5,
            Kurzbeschreibung = 6,
            Langbeschreibung = 7,
            Attribute = 8
        }

        public UEAN()
            : base(typeof(Columns))
        {

        }

        public override string TableName => "tEAN";

        public string EAN
        {
            // The direct string cast throws if the cell holds a value of another type; null comes
            // back as null.
            get { return (string)this[1]; }
            set { this[1] = value; }
        }

        public bool Sync
        {
            // Sync is the only property that does not use the plain indexer; it relies on the
            // base's string-bool helpers for both reading and writing.
            get { return DecodeStringBool(2); }
            set { EncodeStringBool(2, value); }
        }

        public string MPN
        {
            get { return (string)this[3]; }
            set { this[3] = value; }
        }

        public string Hersteller
        {
            get { return (string)this[4]; }
            set { this[4] = value; }
        }

        public string Produktbezeichnung
        {
            get { return (string)this[5]; }
            set { this[5] = value; }
        }

        public string Kurzbeschreibung
        {
            get { return (string)this[6]; }
            set { this[6] = value; }
        }

        public string Langbeschreibung
        {
            get { return (string)this[7]; }
            set { this[7] = value; }
        }

        public string Attribute
        {
            get { return (string)this[8]; }
            set { this[8] = value; }
        }

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            // The EAN column is registered as kEAN, next to the kId row identifier.
            RegisterColumn((int)Columns.EAN, "kEAN");
            RegisterColumn((int)Columns.Sync, "bSync");
            RegisterColumn((int)Columns.MPN, "cMPN");
            RegisterColumn((int)Columns.Hersteller, "cHersteller");
            RegisterColumn((int)Columns.Produktbezeichnung, "cProduktbezeichnung");
            RegisterColumn((int)Columns.Kurzbeschreibung, "cKurzbeschreibung");
            RegisterColumn((int)Columns.Langbeschreibung, "cLangbeschreibung");
            RegisterColumn((int)Columns.Attribute, "cAttribute");
        }
    }
}
