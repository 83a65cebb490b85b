using System;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.Table
{
    /// <summary>
    /// Row mapping for the currency table. Properties index columns by the position of each Columns
    /// member.
    /// </summary>
    public sealed class TWaehrung
        : WawiTable
    {

        #region Column-Counts
        /// <summary>
        /// Positions must line up with RegisterColumns. Reordering members changes which column
        /// each property reads.
        /// </summary>
        public enum Columns
            : int
        {
            /// <summary>
            /// column kWaehrung, type int(11), php TPID3
            /// </summary>
            ID,
            /// <summary>
            /// column cName, type varchar(255), php TPTEXT
            /// </summary>
            Name,
            /// <summary>
            /// column cNameHTML, type varchar(255), php TPTEXT
            /// </summary>
            NameHTML,
            /// <summary>
            /// column fFaktor, type double(16,6), php TPTEXT
            /// </summary>
            Faktor,
            /// <summary>
            /// column cEAMapping, type varchar(3), php TPID
            /// </summary>
            EAMapping,
            /// <summary>
            /// column nStandard, type tinyint(3), php TPINT
            /// </summary>
            Standard,
            /// <summary>
            /// column nVorBetrag, type tinyint(3), php TPINT
            /// </summary>
            VorBetrag,
            /// <summary>
            /// column cTrennzeichenCent, type char(1), php TPTEXT
            /// </summary>
            TrennzeichenCent,
            /// <summary>
            /// column cTrennzeichenTausend, type char(1), php TPTEXT
            /// </summary>
            TrennzeichenTausend,
            /// <summary>
            /// column dAktualisiert, type datetime, php TPDATETIME
            /// </summary>
            Aktualisiert,
        }
        #endregion


        public TWaehrung()
            : base(typeof(Columns))
        { }

        public override string TableName
        {
            // The casing differs from tversandart. Whether the database matches it
            // case-sensitively depends on the server.
            get { return "tWaehrung"; }
        }

        #region Property-Access
        public String Name
        {
            get { return (string)base[(int)Columns.Name]; }
            set { base[(int)Columns.Name] = value; }
        }

        public String NameHTML
        {
            get { return (string)base[(int)Columns.NameHTML]; }
            set { base[(int)Columns.NameHTML] = value; }
        }

        /// <summary>
        /// Exchange factor stored as double(16,6) and read as decimal. GetKurs turns it back into
        /// double.
        /// </summary>
        public decimal Faktor
        {
            get { return base.GetDecimal((int)Columns.Faktor); }
            set { base[(int)Columns.Faktor] = value; }
        }

        public String EAMapping
        {
            get { return (string)base[(int)Columns.EAMapping]; }
            set { base[(int)Columns.EAMapping] = value; }
        }

        public byte Standard
        {
            get { return base.GetByte((int)Columns.Standard); }
            set { base[(int)Columns.Standard] = value; }
        }

        public byte VorBetrag
        {
            get { return base.GetByte((int)Columns.VorBetrag); }
            set { base[(int)Columns.VorBetrag] = value; }
        }

        public String TrennzeichenCent
        {
            get { return (string)base[(int)Columns.TrennzeichenCent]; }
            set { base[(int)Columns.TrennzeichenCent] = value; }
        }

        public String TrennzeichenTausend
        {
            get { return (string)base[(int)Columns.TrennzeichenTausend]; }
            set { base[(int)Columns.TrennzeichenTausend] = value; }
        }

        public DateTime? Aktualisiert
        {
            get { return (DateTime?)base[(int)Columns.Aktualisiert]; }
            set { base[(int)Columns.Aktualisiert] = value; }
        }
        #endregion

        protected override void RegisterColumns()
        {
            base.RegisterColumn((int)Columns.ID, "kWaehrung");
            base.RegisterColumn((int)Columns.Name, "cName");
            base.RegisterColumn((int)Columns.NameHTML, "cNameHTML");
            base.RegisterColumn((int)Columns.Faktor, "fFaktor");
            base.RegisterColumn((int)Columns.EAMapping, "cEAMapping");
            base.RegisterColumn((int)Columns.Standard, "nStandard");
            base.RegisterColumn((int)Columns.VorBetrag, "nVorBetrag");
            base.RegisterColumn((int)Columns.TrennzeichenCent, "cTrennzeichenCent");
            base.RegisterColumn((int)Columns.TrennzeichenTausend, "cTrennzeichenTausend");
            base.RegisterColumn((int)Columns.Aktualisiert, "dAktualisiert");
        }

        /// <summary>
        /// The currency whose Standard column is 1. If none is marked, the result is null. If
        /// several are, the first returned wins.
        /// </summary>
        public static TWaehrung GetDefault(DatabaseConnector wawi)
        {
            return wawi.Select<TWaehrung>()
                .Where(Columns.Standard, 1)
                .ExecuteFirst();
        }

        /// <summary>
        /// Looks up the currency by its EAMapping code, a three-character code from
        /// WaehrungsUtil.ToIso.
        /// </summary>
        public static double GetKurs(DatabaseConnector wawi, Draderel.Interface.Waehrung waehrung)
        {
            TWaehrung w = wawi.Select<TWaehrung>()
                .Where(Columns.EAMapping, WaehrungsUtil.ToIso(waehrung))
                .ExecuteFirst();
            // An unknown currency yields a factor of 1, so amounts pass through unconverted
            // instead of failing.
            if (w == null)
                return 1;
            return (double)w.Faktor;
        }

    }
}
