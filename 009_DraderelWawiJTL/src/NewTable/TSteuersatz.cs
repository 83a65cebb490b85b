/*
 * Maps rows of the tSteuersatz table onto typed properties, with one tax rate per tax zone and tax
 * class plus a priority and tax key columns; it has no query methods of its own.
 */
namespace Draderel.Wawi.JTL.NewTable
{
    using Draderel.Common.Database;

    public sealed class TSteuersatz : WawiTable
    {
        /// <summary>
        /// Each value is the slot index that RegisterColumns pairs with a column. Id maps to
        /// kSteuersatz and has no property here.
        /// </summary>
        public enum Columns
        {
            Id,
            Steuerzone,
            Steuerklasse,
            Steuersatz,
            Prio,
            StSchl,
            StSchlIGL,
            StSchlUStIGL
        }

        public TSteuersatz()
            : base(typeof(Columns))
        {
        }

        public override string TableName
        {
            get { return "tSteuersatz"; }
        }

        public int Steuerzone
        {
            get { return this.GetInt32((int)Columns.Steuerzone); }
            set { this[(int)Columns.Steuerzone] = value; }
        }

        public int Steuerklasse
        {
            get { return this.GetInt32((int)Columns.Steuerklasse); }
            set { this[(int)Columns.Steuerklasse] = value; }
        }

        public decimal Steuersatz
        {
            // Read through GetDecimal from fSteuersatz, so the rate keeps decimal precision
            // instead of passing through a float.
            get { return this.GetDecimal((int)Columns.Steuersatz); }
            set { this[(int)Columns.Steuersatz] = value; }
        }

        public byte Prio
        {
            // Stored and read as a single byte, so values are limited to 0 to 255.
            get { return this.GetByte((int)Columns.Prio); }
            set { this[(int)Columns.Prio] = value; }
        }

        public int StSchl
        {
            get { return this.GetInt32((int)Columns.StSchl); }
            set { this[(int)Columns.StSchl] = value; }
        }

        public int StSchlIGL
        {
            get { return this.GetInt32((int)Columns.StSchlIGL); }
            set { this[(int)Columns.StSchlIGL] = value; }
        }

        public int StSchlUStIGL
        {
            get { return this.GetInt32((int)Columns.StSchlUStIGL); }
            set { this[(int)Columns.StSchlUStIGL] = value; }
        }

        /// <summary>
        /// Pairs each Columns slot with its column name. The properties above read the k-prefixed
        /// columns as int, the f-prefixed one as decimal and the n-prefixed one as byte.
        /// </summary>
        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.Id, "kSteuersatz");
            this.RegisterColumn((int)Columns.Steuerzone, "kSteuerzone");
            this.RegisterColumn((int)Columns.Steuerklasse, "kSteuerklasse");
            this.RegisterColumn((int)Columns.Steuersatz, "fSteuersatz");
            this.RegisterColumn((int)Columns.Prio, "nPrio");
            this.RegisterColumn((int)Columns.StSchl, "kStSchl");
            this.RegisterColumn((int)Columns.StSchlIGL, "kStSchlIGL");
            this.RegisterColumn((int)Columns.StSchlUStIGL, "kStSchlUStIGL");
        }
    }
}
