/*
 * Maps the per-language value rows of category attributes. Each row is tied to one
 * tKategorieAttribut row through kKategorieAttribut and to one language through kSprache, with
 * separate typed columns for text, integer, decimal and date values.
 * TKategorieAttribut.GetAttributes reads the first such row for an attribute and uses only
 * WertVarchar, treating null as an empty string.
 */
using System;

namespace Draderel.Wawi.JTL.NewTable
{
    /// <summary>
    /// JTL table tKategorieAttributSprache.
    /// </summary>
    public sealed class TKategorieAttributSprache : WawiTable
    {
        /// <summary>
        /// Create columns map.
        /// </summary>
        public enum Columns
        {
            KategorieAttribut, Sprache, WertVarchar, WertInt, WertDecimal, WertDateTime
        }

        /// <summary>
        /// Rows have no id column of their own: no enum member is an ID, and lookups go through
        /// KategorieAttribut.
        /// </summary>
        public override bool HasId
        {
            get { return false; }
        }

        /// <summary>
        /// Create WawiTable.
        /// </summary>
        public TKategorieAttributSprache() : base(typeof(Columns))
        {
        }
        
        /// <summary>
        /// Get table name.
        /// </summary>
        public override string TableName
        {
            get { return "tKategorieAttributSprache"; }
        }

        public int KategorieAttribut
        {
            get { return GetInt32((int) Columns.KategorieAttribut); }
            set { this[(int) Columns.KategorieAttribut] = value; }
        }

        public int Sprache
        {
            get { return GetInt32((int) Columns.Sprache); }
            set { this[(int) Columns.Sprache] = value; }
        }

        /// <summary>
        /// Returned by a direct cast without conversion. GetAttributes treats a null result as an
        /// empty string.
        /// </summary>
        public string WertVarchar
        {
            get { return (string) this[(int) Columns.WertVarchar]; }
            set { this[(int) Columns.WertVarchar] = value; }
        }

        public int WertInt
        {
            get { return GetInt32((int) Columns.WertInt); }
            set { this[(int) Columns.WertInt] = value; }
        }

        public decimal WertDecimal
        {
            get { return GetDecimal((int) Columns.WertDecimal); }
            set { this[(int) Columns.WertDecimal] = value; }
        }

        public DateTime? WertDateTime
        {
            // Nullable, unlike the int and decimal getters, which go through GetInt32 and
            // GetDecimal.
            get { return (DateTime?) this[(int) Columns.WertDateTime]; }
            set { this[(int) Columns.WertDateTime] = value; }
        }

        /// <summary>
        /// Register columns.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn((int) Columns.KategorieAttribut, "kKategorieAttribut");
            RegisterColumn((int) Columns.Sprache, "kSprache");
            RegisterColumn((int) Columns.WertVarchar, "cWertVarchar");
            RegisterColumn((int) Columns.WertInt, "nWertInt");
            RegisterColumn((int) Columns.WertDecimal, "fWertDecimal");
            RegisterColumn((int) Columns.WertDateTime, "dWertDateTime");
        }
    }
}
