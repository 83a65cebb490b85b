/*
 * Maps rows of the tVersandLabel table, which hold a shipping label and an export document as
 * binary data together with a hash string and an optional timestamp; there is no logic beyond
 * column access.
 */
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
    using System;

    public sealed class TVersandLabel : WawiTable
    {
        public enum Columns
        {
            ID,
            Label,
            Hash,
            Zeitstempel,
            ExportDoc
        }

        public TVersandLabel()
            : base(typeof(Columns))
        {
        }

        public override string TableName
        {
            get { return "tVersandLabel"; }
        }

        public byte[] Label
        {
            // Returns the stored byte array by direct cast, so a null slot gives null.
            get { return (byte[])this[(int)Columns.Label]; }
            set { this[(int)Columns.Label] = value; }
        }

        public string Hash
        {
            get { return (string)this[(int)Columns.Hash]; }
            set { this[(int)Columns.Hash] = value; }
        }

        public DateTime? Zeitstempel
        {
            // Nullable cast, so a null slot reads as null rather than as a default date.
            get { return (DateTime?)this[(int)Columns.Zeitstempel]; }
            set { this[(int)Columns.Zeitstempel] = value; }
        }

        public byte[] ExportDoc
        {
            get { return (byte[])this[(int)Columns.ExportDoc]; }
            set { this[(int)Columns.ExportDoc] = value; }
        }

        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.ID, "kVersandLabel");
            this.RegisterColumn((int)Columns.Label, "bLabel");
            this.RegisterColumn((int)Columns.Hash, "cHash");
            this.RegisterColumn((int)Columns.Zeitstempel, "dZeitstempel");
            this.RegisterColumn((int)Columns.ExportDoc, "bExportDoc");
        }
    }
}
