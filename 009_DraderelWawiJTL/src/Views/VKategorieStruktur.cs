/*
 * Maps the draderel_vKategorieStruktur view, with one row per category holding its parent, sort
 * value, name, path, level and active flag. ToTKategorie copies the fields a TKategorie receives
 * from such a row.
 */
namespace Draderel.Wawi.JTL.Views
{
    using Draderel.Common.Database;
    using Draderel.Wawi.JTL.NewTable;

    /**
     * Klasse VKategorieStruktur
     */
    public class VKategorieStruktur : WawiTable
    {
        public VKategorieStruktur() : base(typeof(Columns))
        {
        }

        public override string TableName
        {
            get { return "draderel_vKategorieStruktur"; }
        }

        public int OberKategorie
        {
            get { return base.GetInt32((int)Columns.OberKategorie); }
            set { base[(int)Columns.OberKategorie] = value; }
        }

        public int UnicornSort
        {
            get { return base.GetInt32((int)Columns.UnicornSort); }
            set { base[(int)Columns.UnicornSort] = value; }
        }

        public string Name
        {
            get { return (string)base[(int)Columns.Name]; }
            set { base[(int)Columns.Name] = value; }
        }

        public string Pfad
        {
            get { return (string)base[(int)Columns.Pfad]; }
            set { base[(int)Columns.Pfad] = value; }
        }

        public int Ebene
        {
            get { return base.GetInt32((int)Columns.Ebene); }
            set { base[(int)Columns.Ebene] = value; }
        }

        /// <summary>
        /// The active flag is kept as the view's text value and is not converted to a bool.
        /// </summary>
        public string Aktiv
        {
            get { return (string)base[(int)Columns.Aktiv]; }
            set { base[(int)Columns.Aktiv] = value; }
        }

        protected override void RegisterColumns()
        {
            // Each index is tied to a view column here; the properties above read through the same
            // indices, so these calls and the Columns enum must stay in step.
            this.RegisterColumn((int)Columns.ID, "kKategorie");
            this.RegisterColumn((int)Columns.OberKategorie, "kOberKategorie");
            this.RegisterColumn((int)Columns.UnicornSort, "kUnicornSort");
            this.RegisterColumn((int)Columns.Name, "cName");
            this.RegisterColumn((int)Columns.Pfad, "cPfad");
            this.RegisterColumn((int)Columns.Ebene, "kEbene");
            this.RegisterColumn((int)Columns.Aktiv, "cAktiv");
        }

        /// <summary>
        /// Copies Id, Aktiv, OberKategorie, UnicornSort and TimeStamp; Name, Pfad and Ebene are not
        /// carried over, so a TKategorie built here lacks them.
        /// </summary>
        public TKategorie ToTKategorie()
        {
            return new TKategorie()
                   {
                       Id = this.Id,
                       Aktiv = this.Aktiv,
                       OberKategorie = this.OberKategorie,
                       UnicornSort = this.UnicornSort,
                       TimeStamp = this.TimeStamp
                   };
        }

        public enum Columns
        {
            ID = 0,
            OberKategorie = 1,
            UnicornSort = 2,
            Name = 3,
            Pfad = 4,
            Ebene = 5,
            Aktiv = 6
        }
    }
}
