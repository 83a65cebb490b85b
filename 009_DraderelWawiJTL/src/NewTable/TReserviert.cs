/*
 * Maps tReserviert stock reservation rows and adds quantities to them. AddReserviert looks up the
 * row for an article, an order position key and the connector's fixed platform constant. It
 * inserts the row when it is missing and then raises its Anzahl by the article's Menge. The table
 * has no id column, so every write is addressed by those three columns.
 */
namespace Draderel.Wawi.JTL.NewTable
{
    using Draderel.Common.Database;
    using Draderel.Interface;

    public sealed class TReserviert : WawiTable
    {
        public enum Columns
        {
            Artikel,
            Anzahl,
            Key,
            Plattform,
            Bestellung,
            BestandReserviert,
            BestandReserviertEigen
        }

        public TReserviert()
            : base(typeof(Columns))
        {
        }

        public override string TableName
        {
            get { return "tReserviert"; }
        }

        /// <summary>
        /// No single key column is registered, so rows are identified by their column values rather
        /// than by an Id.
        /// </summary>
        public override bool HasId
        {
            get { return false; }
        }

        public int Artikel
        {
            get { return this.GetInt32((int)Columns.Artikel); }
            set { this[(int)Columns.Artikel] = value; }
        }

        public decimal Anzahl
        {
            get { return this.GetDecimal((int)Columns.Anzahl); }
            set { this[(int)Columns.Anzahl] = value; }
        }

        public int Key
        {
            get { return this.GetInt32((int)Columns.Key); }
            set { this[(int)Columns.Key] = value; }
        }

        public int Plattform
        {
            get { return this.GetInt32((int)Columns.Plattform); }
            set { this[(int)Columns.Plattform] = value; }
        }

        public int Bestellung
        {
            get { return this.GetInt32((int)Columns.Bestellung); }
            set { this[(int)Columns.Bestellung] = value; }
        }

        public decimal BestandReserviert
        {
            get { return this.GetDecimal((int)Columns.BestandReserviert); }
            set { this[(int)Columns.BestandReserviert] = value; }
        }

        public decimal BestandReserviertEigen
        {
            get { return this.GetDecimal((int)Columns.BestandReserviertEigen); }
            set { this[(int)Columns.BestandReserviertEigen] = value; }
        }

        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.Artikel, "kArtikel");
            this.RegisterColumn((int)Columns.Anzahl, "fAnzahl");
            this.RegisterColumn((int)Columns.Key, "kKey");
            this.RegisterColumn((int)Columns.Plattform, "kPlattform");
            this.RegisterColumn((int)Columns.Bestellung, "kBestellung");
            this.RegisterColumn((int)Columns.BestandReserviert, "fBestandReserviert");
            this.RegisterColumn((int)Columns.BestandReserviertEigen, "fBestandReserviertEigen");
        }

        /// <summary>
        /// Adapter for the Table.TBestellpos type. Only its Id is copied into a NewTable
        /// TBestellpos before the main overload runs.
        /// </summary>
        public static void AddReserviert(DatabaseConnector wawi, Artikel artikel, Table.TBestellpos tBestellpos)
        {
            AddReserviert(wawi, artikel, new TBestellpos { Id = tBestellpos.Id });
        }

        public static void AddReserviert(DatabaseConnector wawi, Artikel artikel, TBestellpos tBestellpos)
        {
            TReserviert reserviert = wawi.Select<TReserviert>()
                .Where(Columns.Artikel, artikel.WawiId)
                .Where(Columns.Key, (int)tBestellpos.Id)
                .Where(Columns.Plattform, JtlConnector.PlatformDraderel)
                .ExecuteFirst();

            // A new row is inserted before its quantity is set. The increment below therefore
            // starts from whatever Anzahl the new object holds, and the update that follows writes
            // the sum.
            if (reserviert == null)
            {
                reserviert = new TReserviert();
                reserviert.Artikel = (int)artikel.WawiId;
                reserviert.Key = (int)tBestellpos.Id;
                reserviert.Plattform = JtlConnector.PlatformDraderel;
                wawi.Insert(reserviert);
            }

            // Reservations accumulate: an existing 2 plus a Menge of 3 stores 5. The update
            // filters on the same three columns as the lookup because, without an id, that triple
            // is what selects the row.
            reserviert.Anzahl += (decimal)artikel.Menge;
            wawi.Update(reserviert)
                .Where(Columns.Artikel, artikel.WawiId)
                .Where(Columns.Key, (int)tBestellpos.Id)
                .Where(Columns.Plattform, JtlConnector.PlatformDraderel)
                .Execute();
        }
    }
}
