/*
 * Maps rows of the tBild image table onto typed properties: source, file size, dimensions, two
 * hash strings, a second set of size and dimension columns, and created and changed timestamps.
 * Properties address row slots by position, and RegisterColumns binds those positions to SQL
 * names. The enum, the literal indices and the registrations must therefore stay aligned.
 */
using System;

namespace Draderel.Wawi.JTL.NewTable
{
    public sealed class TBild : WawiTable
    {
        public TBild() : base(typeof(Columns))
        {
        }

        /// <summary>
        /// Id at ordinal 0 is the key kBild and has no typed property here; the others run from 1
        /// (Quelle) to 11 (Aenderung), matching the indices used below.
        /// </summary>
        public enum Columns
        {
            Id,

            Quelle,
            Dateigroesse,
            Breite,
            Hoehe,
            Hash,
            Checksum,
            /// <summary>
            /// The three Vorschau members mirror Dateigroesse, Breite and Hoehe as separate integer
            /// columns at positions 7 to 9.
            /// </summary>
            VorschauDateigroesse,
            VorschauBreite,
            VorschauHoehe,
            Erstellt,
            Aenderung
        }

        public override string TableName => "tBild";

        public string Quelle
        {
            get { return (string) this[1]; }
            set { this[1] = value; }
        }

        public int Dateigroesse
        {
            get { return GetInt32(2); }
            set { this[2] = value; }
        }

        public int Breite
        {
            get { return GetInt32(3); }
            set { this[3] = value; }
        }

        public int Hoehe
        {
            get { return GetInt32(4); }
            set { this[4] = value; }
        }

        public string Hash
        {
            get { return (string) this[5]; }
            set { this[5] = value; }
        }

        public string Checksum
        {
            get { return (string) this[6]; }
            set { this[6] = value; }
        }

        public int VorschauDateigroesse
        {
            get { return GetInt32(7); }
            set { this[7] = value; }
        }

        public int VorschauBreite
        {
            get { return GetInt32(8); }
            set { this[8] = value; }
        }

        public int VorschauHoehe
        {
            get { return GetInt32(9); }
            set { this[9] = value; }
        }

        /// <summary>
        /// Both timestamps are typed DateTime?, so either property can carry null.
        /// </summary>
        public DateTime? Erstellt
        {
            get { return (DateTime?) this[10]; }
            set { this[10] = value; }
        }

        public DateTime? Aenderung
        {
            get { return (DateTime?) this[11]; }
            set { this[11] = value; }
        }

        /// <summary>
        /// Registration is positional: inserting a member before Aenderung would shift every
        /// following index, and both the properties and these registrations would need updating.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn((int) Columns.Id, "kBild");
            RegisterColumn((int) Columns.Quelle, "cQuelle");
            RegisterColumn((int) Columns.Dateigroesse, "nDateigroesse");
            RegisterColumn((int) Columns.Breite, "nBreite");
            RegisterColumn((int) Columns.Hoehe, "nHoehe");
            RegisterColumn((int) Columns.Hash, "cHash");
            RegisterColumn((int) Columns.Checksum, "cChecksum");
            RegisterColumn((int) Columns.VorschauDateigroesse, "nVorschauDateigroesse");
            RegisterColumn((int) Columns.VorschauBreite, "nVorschauBreite");
            RegisterColumn((int) Columns.VorschauHoehe, "nVorschauHoehe");
            RegisterColumn((int) Columns.Erstellt, "dErstellt");
            RegisterColumn((int) Columns.Aenderung, "dAenderung");
        }
    }
}
