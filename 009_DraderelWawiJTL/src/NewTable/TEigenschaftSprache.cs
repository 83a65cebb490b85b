/*
 * Maps tEigenschaftSprache, the per-language property names that TEigenschaft.Convert reads by
 * kEigenschaft.
 */
namespace Draderel.Wawi.JTL.NewTable
{
    public sealed class TEigenschaftSprache : WawiTable
    {
        public TEigenschaftSprache() : base(typeof(Columns))
        {
        }

        /// <summary>
        /// With no ID column, positions start at 0 with Eigenschaft, so the indices below run from
        /// 0 to 2 instead of from 1.
        /// </summary>
        public enum Columns
        {
            Eigenschaft,
            Sprache,
            Name
        }

        public override string TableName => "tEigenschaftSprache";

        /// <summary>
        /// Tells the base table that this row has no key column of its own.
        /// </summary>
        public override bool HasId => false;

        public int Eigenschaft
        {
            get { return GetInt32(0); }
            set { this[0] = value; }
        }

        public int Sprache
        {
            get { return GetInt32(1); }
            set { this[1] = value; }
        }

        public string Name
        {
            get { return (string) this[2]; }
            set { this[2] = value; }
        }

        protected override void RegisterColumns()
        {
            RegisterColumn((int) Columns.Eigenschaft, "kEigenschaft");
            RegisterColumn((int) Columns.Sprache, "kSprache");
            RegisterColumn((int) Columns.Name, "cName");
        }
    }
}
