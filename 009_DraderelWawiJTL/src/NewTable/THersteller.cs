/*
 * Maps the manufacturer table tHersteller and turns its rows into Hersteller models. Two static
 * lookups query the table by name or by key and pass the row they find to Convert. Convert copies
 * the key, name, description and homepage; Sort and the three meta columns have accessors but are
 * not copied.
 */
using Draderel.Common.Database;
using Draderel.Common.Exchange;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.NewTable
{
    /// <summary>
    /// Manufacturer row; its key kHersteller is the inherited Id.
    /// </summary>
    public sealed class THersteller : WawiTable, ITransformable<Hersteller>
    {
        public THersteller() : base(typeof(Columns))
        { }
        public override string TableName => "tHersteller";

        public enum Columns
        {
            ID,
            Name,
            Homepage,
            Sort,
            MetaTitle,
            MetaKeywords,
            MetaDescription,
            Beschreibung, 
        }

        public string Name
        {
            get { return (string)this[(int)Columns.Name]; }
            set { this[(int)Columns.Name] = value; }
        }
        public string Homepage
        {
            get { return (string)this[(int)Columns.Homepage]; }
            set { this[(int)Columns.Homepage] = value; }
        }
        public int Sort
        {
            get { return this.GetInt32((int)Columns.Sort); }
            set { this[(int)Columns.Sort] = value; }
        }
        public string MetaTitle
        {
            get { return (string)this[(int)Columns.MetaTitle]; }
            set { this[(int)Columns.MetaTitle] = value; }
        }
        public string MetaKeywords
        {
            get { return (string)this[(int)Columns.MetaKeywords]; }
            set { this[(int)Columns.MetaKeywords] = value; }
        }
        public string MetaDescription
        {
            get { return (string)this[(int)Columns.MetaDescription]; }
            set { this[(int)Columns.MetaDescription] = value; }
        }
        public string Beschreibung
        {
            get { return (string)this[(int)Columns.Beschreibung]; }
            set { this[(int)Columns.Beschreibung] = value; }
        }
        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.ID, "kHersteller");
            this.RegisterColumn((int)Columns.Name, "cName");
            this.RegisterColumn((int)Columns.Homepage, "cHomepage");
            this.RegisterColumn((int)Columns.Sort, "nSort");
            this.RegisterColumn((int)Columns.MetaTitle, "cMetaTitle");
            this.RegisterColumn((int)Columns.MetaKeywords, "cMetaKeywords");
            this.RegisterColumn((int)Columns.MetaDescription, "cMetaDescription");
            this.RegisterColumn((int)Columns.Beschreibung, "cBeschreibung");
        }

        /// <summary>
        /// Never returns null: when no row has the given name, an unsaved instance with Id -1 and
        /// that name is converted instead, so callers see WawiId -1 for an unknown manufacturer.
        /// When several rows share the name, the row ExecuteFirst returns is used.
        /// </summary>
        public static Hersteller GetHersteller(DatabaseConnector wawi, string name)
        {
            var h = wawi.Select<THersteller>().Where(Columns.Name, name).ExecuteFirst();
            if (h == null)
            {
                h = new THersteller();
                h.Id = -1;
                h.Name = name;
            }
            return h.Convert();
        }

        /// <summary>
        /// Returns null when no row has the key, unlike the name lookup.
        /// </summary>
        public static Hersteller GetHersteller(DatabaseConnector wawi, int id)
        { 
            var h = wawi.Select<THersteller>().Where(Columns.ID, id).ExecuteFirst();
            return h?.Convert();
        }

        /// <summary>
        /// Sort, MetaTitle, MetaKeywords and MetaDescription are not carried into the model.
        /// </summary>
        public Hersteller Convert()
        {
            return new Hersteller
            {
                WawiId = this.Id,
                Name = this.Name,
                Beschreibung = this.Beschreibung,
                Homepage = this.Homepage,
            };
        }
    }
}
