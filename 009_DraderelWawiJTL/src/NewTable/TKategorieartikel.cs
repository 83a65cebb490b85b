/*
 * Maps the link rows between articles and categories: each row pairs one kArtikel with one
 * kKategorie, both read as 64-bit ids. TKategorie.GetArtikel looks rows up by Kategorie to list a
 * category's articles. Both AddKategorien overloads look them up by Artikel to find an article's
 * categories.
 */
namespace Draderel.Wawi.JTL.NewTable
{
    /// <summary>
    /// JTL table tKategorieartikel.
    /// </summary>
    public sealed class TKategorieartikel : WawiTable
    {
        /// <summary>
        /// Create columns map.
        /// </summary>
        public enum Columns
        {
            ID, Artikel, Kategorie
        }
        
        /// <summary>
        /// Create WawiTable.
        /// </summary>
        public TKategorieartikel() : base(typeof(Columns))
        {
        }
        
        /// <summary>
        /// Get table name.
        /// </summary>
        public override string TableName
        {
            get { return "tkategorieartikel"; }
        }

        public long Artikel
        {
            get { return GetInt64((int) Columns.Artikel); }
            set { this[(int) Columns.Artikel] = value; }
        }

        public long Kategorie
        {
            get { return GetInt64((int) Columns.Kategorie); }
            set { this[(int) Columns.Kategorie] = value; }
        }

        /// <summary>
        /// Register columns.
        /// </summary>
        protected override void RegisterColumns()
        {
            // kKategorieArtikel is the row's own id column. Unlike Artikel and Kategorie, it has
            // no typed property here.
            RegisterColumn((int) Columns.ID, "kKategorieArtikel");
            RegisterColumn((int) Columns.Artikel, "kArtikel");
            RegisterColumn((int) Columns.Kategorie, "kKategorie");
        }
    }
}
