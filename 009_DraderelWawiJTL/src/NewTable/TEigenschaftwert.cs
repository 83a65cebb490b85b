/*
 * Maps three tables about property values to row classes and turns a value row into an
 * Eigenschaftswert model. Each class hands its Columns enum to the base constructor and registers
 * one database column name per enum member, so the enum ordinal is the index every property
 * accessor uses. Convert reads the value's language row for its name. ConvertWithImage then lets
 * TEigenschaftWertPict.AddImages attach one ArtikelBild per linked picture, resolving each picture
 * through the picture table, the platform-picture table and a storage URL.
 */
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.NewTable
{
    /// <summary>
    /// Row of the value table; its key is the inherited Id, which RegisterColumns ties to the ID
    /// column kEigenschaftWert.
    /// </summary>
    public sealed class TEigenschaftwert : WawiTable
    {
        public TEigenschaftwert() : base(typeof(Columns))
        { }
        public override string TableName => "teigenschaftwert";

        /// <summary>
        /// Member order fixes the index that each accessor and RegisterColumns use, so a new member
        /// needs both a matching RegisterColumn call and an accessor with the same cast.
        /// </summary>
        public enum Columns
        {
            ID,
            Eigenschaft,
            Aufpreis,
            AufpreisNetto,
            GewichtDiff,
            ArtNr,
            Sort,
            Lagerbestand,
            Packeinheit,
            Barcode,
            Aktiv,
            Inet,
        }

        /// <summary>
        /// Foreign key kEigenschaft of the property this value belongs to.
        /// </summary>
        public int Eigenschaft
        {
            get { return this.GetInt32((int)Columns.Eigenschaft); }
            set { this[(int)Columns.Eigenschaft] = value; }
        }
        public decimal Aufpreis
        {
            get { return this.GetDecimal((int)Columns.Aufpreis); }
            set { this[(int)Columns.Aufpreis] = value; }
        }
        public decimal AufpreisNetto
        {
            get { return this.GetDecimal((int)Columns.AufpreisNetto); }
            set { this[(int)Columns.AufpreisNetto] = value; }
        }
        public decimal GewichtDiff
        {
            get { return this.GetDecimal((int)Columns.GewichtDiff); }
            set { this[(int)Columns.GewichtDiff] = value; }
        }
        public string ArtNr
        {
            get { return (string)this[(int)Columns.ArtNr]; }
            set { this[(int)Columns.ArtNr] = value; }
        }
        public int Sort
        {
            get { return this.GetInt32((int)Columns.Sort); }
            set { this[(int)Columns.Sort] = value; }
        }
        public decimal Lagerbestand
        {
            get { return this.GetDecimal((int)Columns.Lagerbestand); }
            set { this[(int)Columns.Lagerbestand] = value; }
        }
        public decimal Packeinheit
        {
            get { return this.GetDecimal((int)Columns.Packeinheit); }
            set { this[(int)Columns.Packeinheit] = value; }
        }
        public string Barcode
        {
            get { return (string)this[(int)Columns.Barcode]; }
            set { this[(int)Columns.Barcode] = value; }
        }
        /// <summary>
        /// Aktiv and Inet are kept as raw text here; Convert decodes only Aktiv into a bool.
        /// </summary>
        public string Aktiv
        {
            get { return (string)this[(int)Columns.Aktiv]; }
            set { this[(int)Columns.Aktiv] = value; }
        }
        public string Inet
        {
            get { return (string)this[(int)Columns.Inet]; }
            set { this[(int)Columns.Inet] = value; }
        }
        /// <summary>
        /// Pairs each enum member with its column name; all twelve members are registered, one call
        /// each, in enum order.
        /// </summary>
        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.ID, "kEigenschaftWert");
            this.RegisterColumn((int)Columns.Eigenschaft, "kEigenschaft");
            this.RegisterColumn((int)Columns.Aufpreis, "fAufpreis");
            this.RegisterColumn((int)Columns.AufpreisNetto, "fAufpreisNetto");
            this.RegisterColumn((int)Columns.GewichtDiff, "fGewichtDiff");
            this.RegisterColumn((int)Columns.ArtNr, "cArtNr");
            this.RegisterColumn((int)Columns.Sort, "nSort");
            this.RegisterColumn((int)Columns.Lagerbestand, "fLagerbestand");
            this.RegisterColumn((int)Columns.Packeinheit, "fPackeinheit");
            this.RegisterColumn((int)Columns.Barcode, "cBarcode");
            this.RegisterColumn((int)Columns.Aktiv, "cAktiv");
            this.RegisterColumn((int)Columns.Inet, "cInet");
        }

        /// <summary>
        /// Order matters: Convert must run first because AddImages reads the WawiId and Wert it
        /// sets on result, to query the picture rows and to build each image description.
        /// </summary>
        public Eigenschaftswert ConvertWithImage(DatabaseConnector unicorn, DatabaseConnector wawi, UShop shop, EigenschaftBase eigenschaftBase)
        {
            var result = this.Convert(wawi);
            TEigenschaftWertPict.AddImages(unicorn, wawi, shop, eigenschaftBase, result);
            return result;
        }

        /// <summary>
        /// Builds the model from this row plus one lookup by this.Id in the language table. Only
        /// Aktiv, Aufpreis, ArtNr, Lagerbestand and Barcode (as Ean) are copied; AufpreisNetto,
        /// GewichtDiff, Sort, Packeinheit and Inet are not carried over.
        /// </summary>
        public Eigenschaftswert Convert(DatabaseConnector wawi)
        {
            // The lookup filters only on the value key, not on Sprache, so when several language
            // rows exist the name comes from whichever row ExecuteFirst returns.
            var sprache = wawi
                .Select<TEigenschaftWertSprache>()
                .Where(TEigenschaftWertSprache.Columns.EigenschaftWert, this.Id)
                .ExecuteFirst();
            // If no language row exists, sprache is null and the name is left null.
            var name =  sprache?.Name;
            var result = new Eigenschaftswert
            {
                WawiId = this.Id,
                Aktiv = Utils.TextUtils.DecodeBool(this.Aktiv, false),
                Wert = name,
                Aufpreis = this.Aufpreis,
                ArtNr = this.ArtNr,
                Lagerbestand = this.Lagerbestand,
                Ean = this.Barcode,
            };

            return result;
        }
    }

    /// <summary>
    /// Link row between a value and a picture, carrying platform and shop keys as well.
    /// </summary>
    public sealed class TEigenschaftWertPict : WawiTable
    {
        public TEigenschaftWertPict() : base(typeof(Columns))
        { }
        public override string TableName => "tEigenschaftWertPict";

        public enum Columns
        {
            ID,
            EigenschaftWert,
            Bild,
            Inet,
            Plattform,
            Shop,
        }

        public int EigenschaftWert
        {
            get { return this.GetInt32((int)Columns.EigenschaftWert); }
            set { this[(int)Columns.EigenschaftWert] = value; }
        }
        public int Bild
        {
            get { return this.GetInt32((int)Columns.Bild); }
            set { this[(int)Columns.Bild] = value; }
        }
        /// <summary>
        /// Unlike the text Inet of the value table, this flag column is read as a byte.
        /// </summary>
        public byte Inet
        {
            get { return this.GetByte((int)Columns.Inet); }
            set { this[(int)Columns.Inet] = value; }
        }
        public int Plattform
        {
            get { return this.GetInt32((int)Columns.Plattform); }
            set { this[(int)Columns.Plattform] = value; }
        }
        public int Shop
        {
            get { return this.GetInt32((int)Columns.Shop); }
            set { this[(int)Columns.Shop] = value; }
        }
        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.ID, "kEigenschaftWertPict");
            this.RegisterColumn((int)Columns.EigenschaftWert, "kEigenschaftWert");
            this.RegisterColumn((int)Columns.Bild, "kBild");
            this.RegisterColumn((int)Columns.Inet, "nInet");
            this.RegisterColumn((int)Columns.Plattform, "kPlattform");
            this.RegisterColumn((int)Columns.Shop, "kShop");
        }

        /// <summary>
        /// Takes every picture row of the value, without filtering on platform or shop. For each,
        /// it looks up the picture by p.Bild and then the first platform-picture row with the same
        /// picture key; a row missing either lookup is skipped, so fewer images can be added than
        /// there are picture rows.
        /// </summary>
        public static void AddImages(
            DatabaseConnector unicorn, 
            DatabaseConnector wawi, 
            UShop shop, 
            EigenschaftBase eigenschaftBase, 
            Eigenschaftswert eigenschaftswert)
        {
            // Taken once so every image added in one call carries the same TimeStamp.
            var now = System.DateTime.Now;  
            var pict = wawi.Select<TEigenschaftWertPict>()
                .Where(TEigenschaftWertPict.Columns.EigenschaftWert, eigenschaftswert.WawiId).Execute();
            foreach (var p in pict)
            {
                var b = wawi.Select<TBild>().Where(TBild.Columns.Id, p.Bild).ExecuteFirst();
                
                if (b == null)
                {
                    continue;
                }
                
                var pict2 = wawi.Select<TArtikelbildPlattform>().Where(TArtikelbildPlattform.Columns.Bild, p.Bild).ExecuteFirst();

                if (pict2 == null)
                {
                    continue;
                }

                // WawiId comes from the platform-picture row, not from the link row. For a
                // property named Farbe and a value Rot, Beschreibung is "Farbe: Rot"; a null Wert
                // gives "Farbe: ".
                var image = new ArtikelBild
                {
                    WawiId = pict2.Id,
                    Beschreibung = string.Format("{0}: {1}", eigenschaftBase.Name, eigenschaftswert.Wert),
                    TimeStamp = now,
                    AutoVisible = true,
                    LastCheck = p.TimeStamp,
                    Size = b.Dateigroesse,
                    Source = ArtikelBildSource.WawiProduktbild,
                    Hash = b.Hash,
                };
                // A failed URL lookup is only logged as a warning; the image is still added, with
                // Url left unset.
                try
                {
                    image.Url = UStorage.GetUrl(unicorn,b.Hash);
                }
                catch (System.Exception ex)
                {
                    Common.Logging.Log.Warning(ex);
                }

                // Set after the URL step, so LastChange is filled from the picture row even when
                // that step throws.
                image.LastChange = b.Aenderung;
                eigenschaftswert.ArtikelBilder.Add(image);
            }
        }
    }

    /// <summary>
    /// Language row holding a value's name per language; it has no key column of its own, and HasId
    /// returns false accordingly.
    /// </summary>
    public sealed class TEigenschaftWertSprache : WawiTable
    {
        public TEigenschaftWertSprache() : base(typeof(Columns))
        { }
        public override string TableName => "tEigenschaftWertSprache";
        public override bool HasId => false;

        public enum Columns
        {
            EigenschaftWert,
            Sprache,
            Name,
        }

        public int EigenschaftWert
        {
            get { return this.GetInt32((int)Columns.EigenschaftWert); }
            set { this[(int)Columns.EigenschaftWert] = value; }
        }
        public int Sprache
        {
            get { return this.GetInt32((int)Columns.Sprache); }
            set { this[(int)Columns.Sprache] = value; }
        }
        public string Name
        {
            get { return (string)this[(int)Columns.Name]; }
            set { this[(int)Columns.Name] = value; }
        }
        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.EigenschaftWert, "kEigenschaftWert");
            this.RegisterColumn((int)Columns.Sprache, "kSprache");
            this.RegisterColumn((int)Columns.Name, "cName");
        }
    }
}
