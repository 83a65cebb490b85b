/*
 * Maps the teigenschaft property table and converts a row into an EigenschaftBase. Convert reads
 * the row's Typ to choose between a free-text variant and a value variant. It takes the display
 * name from the first matching tEigenschaftSprache row.
 */
using System;
using Draderel.Common.Database;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.NewTable
{
    public sealed class TEigenschaft : WawiTable
    {
        public TEigenschaft() : base(typeof(Columns))
        {
        }

        /// <summary>
        /// ID at 0 maps to kEigenschaft, the key that TEigenschaftSprache rows refer to; Artikel at
        /// 1 through Aktiv at 5 match the property indices.
        /// </summary>
        public enum Columns
        {
            ID,

            Artikel,
            Waehlbar,
            Sort,
            Typ,
            Aktiv
        }

        public override string TableName => "teigenschaft";

        public int Artikel
        {
            get { return GetInt32(1); }
            set { this[1] = value; }
        }

        public string Waehlbar
        {
            get { return (string) this[2]; }
            set { this[2] = value; }
        }

        public int Sort
        {
            get { return GetInt32(3); }
            set { this[3] = value; }
        }

        public string Typ
        {
            get { return (string) this[4]; }
            set { this[4] = value; }
        }

        public string Aktiv
        {
            get { return (string) this[5]; }
            set { this[5] = value; }
        }

        protected override void RegisterColumns()
        {
            RegisterColumn((int) Columns.ID, "kEigenschaft");
            RegisterColumn((int) Columns.Artikel, "kArtikel");
            RegisterColumn((int) Columns.Waehlbar, "cWaehlbar");
            RegisterColumn((int) Columns.Sort, "nSort");
            RegisterColumn((int) Columns.Typ, "cTyp");
            RegisterColumn((int) Columns.Aktiv, "cAktiv");
        }

        /// <summary>
        /// The defaults "default" and "unknown" mean an empty Typ or a missing name row still
        /// yields a WertEigenschaft.
        /// </summary>
        public EigenschaftBase Convert(DatabaseConnector wawi)
        {
            var typ = "default";
            var name = "unknown";

            try
            {
                if (Typ.HasContent())
                {
                    // Trims and uppercases, so that e.g. " pflicht-freifeld " becomes
                    // "PFLICHT-FREIFELD" and matches the case below.
                    typ = Typ.Trim().ToUpper();
                }

                // Takes the first name row for this Id without filtering by Sprache, so with
                // several languages the name is whichever row the query returns first.
                var es = wawi.Select<TEigenschaftSprache>().Where(TEigenschaftSprache.Columns.Eigenschaft, Id)
                    .ExecuteFirst();

                if (es != null)
                {
                    name = es.Name;
                }

                switch (typ)
                {
                    case "FREIFELD":
                        return new FreitextEigenschaft
                        {
                            WawiId = Id,
                            Name = name,
                            Pflicht = false
                        };

                    case "PFLICHT-FREIFELD":
                        return new FreitextEigenschaft
                        {
                            WawiId = Id,
                            Name = name,
                            Pflicht = true
                        };

                    // Any other typ, including the "default" placeholder, gives a WertEigenschaft.
                    default:
                        return new WertEigenschaft
                        {
                            WawiId = Id,
                            Name = name
                        };
                }
            }
            catch (Exception e)
            {
                // Errors from the query or the conversion are logged as warnings and turned into a
                // WertEigenschaft carrying whatever name was found before the failure.
                Common.Logging.Log.Warning(e);

                return new WertEigenschaft
                {
                    WawiId = Id,
                    Name = name
                };
            }
        }
    }
}
