/*
 * Holds the per-language values of one article attribute assignment, keyed by assignment and
 * language, with the value spread over typed columns (text, integer, decimal, date). Readers pick
 * the column according to the attribute's FeldTyp. Property indexes, column registrations and the
 * Columns enum share one layout.
 */
using System;

namespace Draderel.Wawi.JTL.NewTable
{
    public sealed class TArtikelAttributSprache : WawiTable
    {
        public TArtikelAttributSprache()
            : base(typeof(Columns))
        {
        }

        public override string TableName { get { return "tArtikelAttributSprache"; } }

        /// <summary>
        /// Reports no own id column. Index 0 is the assignment key, and rows are found by filtering
        /// on it together with the language.
        /// </summary>
        public override bool HasId { get { return false; } }

        public int ArtikelAttribut
        {
            get { return GetInt32(0); }
            set { this[0] = value; }
        }

        public int Sprache
        {
            get { return GetInt32(1); }
            set { this[1] = value; }
        }


        public string WertVarchar
        {
            get { return (string)this[2]; }
            set { this[2] = value; }
        }

        public int WertInt
        {
            get { return GetInt32(3); }
            set { this[3] = value; }
        }

        public decimal WertDecimal
        {
            get { return GetDecimal(4); }
            set { this[4] = value; }
        }

        public DateTime? WertDateTime
        {
            // The column is cast to a nullable DateTime, so callers must handle a null value
            // themselves.
            get { return (DateTime?)this[5]; }
            set { this[5] = value; }
        }

        protected override void RegisterColumns()
        {
            RegisterColumn(0, "kArtikelAttribut");
            RegisterColumn(1, "kSprache");
            RegisterColumn(2, "cWertVarchar");
            RegisterColumn(3, "nWertInt");
            RegisterColumn(4, "fWertDecimal");
            RegisterColumn(5, "dWertDateTime");
        }

        /// <summary>
        /// Enum values double as column indexes and must match the RegisterColumn calls above.
        /// </summary>
        public enum Columns { ArtikelAttribut = 0, Sprache, WertVarchar, WertInt, WertDecimal, WertDateTime };
    }
}
