/*
 * Maps rows of the trechnungsadresse table to typed properties and converts one into the Kunde
 * exchange object. GetKunde fetches the row for an order and hands it to Convert. Convert copies
 * names, contact data, customer number and address into a new Kunde with a nested Adresse. Each
 * property reads and writes a slot through the base indexer, and the slot is chosen by the Columns
 * value that RegisterColumns binds to a column name.
 */
namespace Draderel.Wawi.JTL.NewTable
{
    using Draderel.Common.Database;
    using Draderel.Common.Exchange;
    using Draderel.Interface;

    public sealed class TRechnungsadresse : WawiTable, ITransformable<Kunde>
    {
        /// <summary>
        /// Each value is a slot index that RegisterColumns pairs with a column name. A new column
        /// needs an entry here and a registration there.
        /// </summary>
        public enum Columns
        {
            ID,
            Kunde,
            Firma,
            Anrede,
            Titel,
            Vorname,
            Name,
            Strasse,
            PLZ,
            Ort,
            Land,
            Tel,
            Zusatz,
            AdressZusatz,
            PostID,
            Mobil,
            Mail,
            Fax,
            Bundesland,
            ISO,
            KundenNr,
            ZHaenden
        }

        public TRechnungsadresse()
            : base(typeof(TRechnungsadresse.Columns))
        {
        }

        public override string TableName
        {
            get { return "trechnungsadresse"; }
        }

        /// <summary>
        /// The customer key is read through GetInt32, not by the direct cast the string properties
        /// use.
        /// </summary>
        public int Kunde
        {
            get { return this.GetInt32((int)Columns.Kunde); }
            set { this[(int)Columns.Kunde] = value; }
        }

        public string Firma
        {
            // The string properties cast the stored slot value directly, so a slot that holds a
            // non-string object makes the getter throw InvalidCastException.
            get { return (string)this[(int)Columns.Firma]; }
            set { this[(int)Columns.Firma] = value; }
        }

        public string Anrede
        {
            get { return (string)this[(int)Columns.Anrede]; }
            set { this[(int)Columns.Anrede] = value; }
        }

        public string Titel
        {
            get { return (string)this[(int)Columns.Titel]; }
            set { this[(int)Columns.Titel] = value; }
        }

        public string Vorname
        {
            get { return (string)this[(int)Columns.Vorname]; }
            set { this[(int)Columns.Vorname] = value; }
        }

        public string Name
        {
            // Convert copies this column to Kunde.Nachname.
            get { return (string)this[(int)Columns.Name]; }
            set { this[(int)Columns.Name] = value; }
        }

        public string Strasse
        {
            get { return (string)this[(int)Columns.Strasse]; }
            set { this[(int)Columns.Strasse] = value; }
        }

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

        public string Zusatz
        {
            get { return (string)this[(int)Columns.Zusatz]; }
            set { this[(int)Columns.Zusatz] = value; }
        }

        public string AdressZusatz
        {
            // Convert puts this column, not Zusatz, into Adresse.Anmerkung.
            get { return (string)this[(int)Columns.AdressZusatz]; }
            set { this[(int)Columns.AdressZusatz] = value; }
        }

        public string PostID
        {
            get { return (string)this[(int)Columns.PostID]; }
            set { this[(int)Columns.PostID] = value; }
        }

        public string Mobil
        {
            get { return (string)this[(int)Columns.Mobil]; }
            set { this[(int)Columns.Mobil] = value; }
        }

        public string Mail
        {
            get { return (string)this[(int)Columns.Mail]; }
            set { this[(int)Columns.Mail] = value; }
        }

        public string Fax
        {
            get { return (string)this[(int)Columns.Fax]; }
            set { this[(int)Columns.Fax] = value; }
        }

        public string Bundesland
        {
            get { return (string)this[(int)Columns.Bundesland]; }
            set { this[(int)Columns.Bundesland] = value; }
        }

        public string ISO
        {
            // Kept on the row but not used by Convert, which derives the country from Land
            // instead.
            get { return (string)this[(int)Columns.ISO]; }
            set { this[(int)Columns.ISO] = value; }
        }

        public string KundenNr
        {
            get { return (string)this[(int)Columns.KundenNr]; }
            set { this[(int)Columns.KundenNr] = value; }
        }

        public string ZHaenden
        {
            get { return (string)this[(int)Columns.ZHaenden]; }
            set { this[(int)Columns.ZHaenden] = value; }
        }

        /// <summary>
        /// Pairs each Columns slot with its column name; the key column is kRechnungsAdresse.
        /// </summary>
        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.ID, "kRechnungsAdresse");
            this.RegisterColumn((int)Columns.Kunde, "kKunde");
            this.RegisterColumn((int)Columns.Firma, "cFirma");
            this.RegisterColumn((int)Columns.Anrede, "cAnrede");
            this.RegisterColumn((int)Columns.Titel, "cTitel");
            this.RegisterColumn((int)Columns.Vorname, "cVorname");
            this.RegisterColumn((int)Columns.Name, "cName");
            this.RegisterColumn((int)Columns.Strasse, "cStrasse");
            this.RegisterColumn((int)Columns.PLZ, "cPLZ");
            this.RegisterColumn((int)Columns.Ort, "cOrt");
            this.RegisterColumn((int)Columns.Land, "cLand");
            this.RegisterColumn((int)Columns.Tel, "cTel");
            this.RegisterColumn((int)Columns.Zusatz, "cZusatz");
            this.RegisterColumn((int)Columns.AdressZusatz, "cAdressZusatz");
            this.RegisterColumn((int)Columns.PostID, "cPostID");
            this.RegisterColumn((int)Columns.Mobil, "cMobil");
            this.RegisterColumn((int)Columns.Mail, "cMail");
            this.RegisterColumn((int)Columns.Fax, "cFax");
            this.RegisterColumn((int)Columns.Bundesland, "cBundesland");
            this.RegisterColumn((int)Columns.ISO, "cISO");
            this.RegisterColumn((int)Columns.KundenNr, "cKundenNr");
            this.RegisterColumn((int)Columns.ZHaenden, "cZHaenden");
        }

        /// <summary>
        /// Matches the address key column against the order's WawiId, so the billing address row is
        /// found only when it shares its key with the order. With no match, an empty row is
        /// converted, so a Kunde built from that row's default values is returned rather than null.
        /// </summary>
        public static Kunde GetKunde(DatabaseConnector wawi, Bestellung bestellung)
        {
            TRechnungsadresse tRechnungsadresse = wawi.Select<TRechnungsadresse>()
                .Where(Columns.ID, bestellung.WawiId)
                .ExecuteFirst() ?? new TRechnungsadresse();

            return tRechnungsadresse.Convert();
        }

        /// <summary>
        /// Titel, Zusatz, PostID, Fax, ISO, ZHaenden and the Kunde key are not carried over. The
        /// country text goes through Land.GetLand and becomes a Land object.
        /// </summary>
        public Kunde Convert()
        {
            return new Kunde()
            {
                Firma = this.Firma,
                Anrede = this.Anrede,
                Vorname = this.Vorname,
                Nachname = this.Name,
                Telefon = this.Tel,
                Email = this.Mail,
                Kundennummer = this.KundenNr,
                Mobil = this.Mobil,
                Adresse = new Adresse()
                {
                    Anmerkung = this.AdressZusatz,
                    Straße = this.Strasse,
                    Ort = this.Ort,
                    PLZ = this.PLZ,
                    Bundesland = this.Bundesland,
                    Land = Draderel.Interface.Land.GetLand(this.Land)
                }
            };
        }
    }
}
