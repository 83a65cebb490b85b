/*
 * Keeps one exchange-rate row per currency in tKurs, keyed by the currency's ToString() form.
 * SetKurs updates or inserts the row under a static lock and stamps LastCheck, while GetUKurs and
 * GetKurs read it without locking and report a missing currency as a rate of -1.
 */
using System;
using System.Linq;
using Draderel.Common.Settings;
using Draderel.Interface;

namespace Draderel.Common.Database.Unicorn
{
    public sealed class UKurs : UnicornTable
    {
        public UKurs()
            : base(typeof(Columns))
        {
        }
        #region Columns

        public override string TableName => "tKurs";

        /// <summary>
        /// Write-only; lookups compare against Waehrung.ToString(), so SetKurs and GetUKurs must
        /// keep using that same form.
        /// </summary>
        private string Waehrung
        {
            set { this[(int)Columns.Waehrung] = value; }
        }

        private decimal Kurs
        {
            get { return GetDecimal(Columns.Kurs); }
            set { this[(int)Columns.Kurs] = value; }
        }

        private DateTime? LastCheck
        {
            set { this[(int)Columns.LastCheck] = value; }
        }

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.Waehrung, "cWaehrung");
            RegisterColumn((int)Columns.Kurs, "fKurs");
            RegisterColumn((int)Columns.LastCheck, "dLastCheck");
        }

        #endregion Columns

        #region static

        /// <summary>
        /// Serializes SetKurs within this process, so concurrent callers do not both see no row and
        /// each insert one for the same currency.
        /// </summary>
        private static readonly object locker = new object();

        public enum Columns
        {
            ID,
            Waehrung,
            Kurs,
            LastCheck
        }

        public static void SetKurs(DatabaseConnector unicorn, Waehrung waehrung, decimal kurs)
        {
            lock (locker)
            {
                UKurs uKurs = unicorn.Select<UKurs>()
                    .Where(Columns.Waehrung, waehrung.ToString())
                    .ExecuteFirst();
                // A missing currency gets a new row here, which the save below then writes.
                if (uKurs == null)
                {
                    uKurs = new UKurs();
                    uKurs.Waehrung = waehrung.ToString();
                }
                uKurs.Kurs = kurs;
                uKurs.LastCheck = DateTime.Now;
                unicorn.Save(uKurs);
            }
        }

        public static UKurs GetUKurs(DatabaseConnector unicorn, Waehrung waehrung)
        {
            UKurs uKurs = unicorn.Select<UKurs>()
                .Where(Columns.Waehrung, waehrung.ToString())
                .ExecuteFirst();
            // A missing currency returns an unsaved placeholder with Kurs -1, so callers must
            // treat a negative rate as no stored rate rather than use it in a calculation.
            if (uKurs == null)
            {
                uKurs = new UKurs();
                uKurs.Kurs = -1;
            }
            return uKurs;
        }
        
        public static decimal GetKurs(DatabaseConnector unicorn, Waehrung waehrung)
        {
            return GetUKurs(unicorn, waehrung).Kurs;
        }

        #endregion static
    }
}
