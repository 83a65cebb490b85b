/*
 * Maps tAttributSprache rows, which hold an attribute's name and value list under kAttribut and
 * kSprache keys. HasId is false, as the table has no key column of its own.
 * TAttribut.CreateNewWawiAttribute joins this table on Attribut to find an attribute by cName.
 */
using Draderel.Common.Database;

namespace Draderel.Wawi.JTL.NewTable
{
    public sealed class TAttributSprache : WawiTable
    {
        public TAttributSprache() : base(typeof (Columns))
        {
        }

        public enum Columns
        {
            Attribut,
            Sprache,
            Name,
            WertListe
        }


        public override string TableName => "tAttributSprache";

        public override bool HasId => false;


        public int Attribut
        {
            get { return GetInt32((int) Columns.Attribut); }
            set { this[(int) Columns.Attribut] = value; }
        }

        public int Sprache
        {
            get { return GetInt32((int) Columns.Sprache); }
            set { this[(int) Columns.Sprache] = value; }
        }

        public string Name
        {
            get { return (string) this[(int) Columns.Name]; }
            set { this[(int) Columns.Name] = value; }
        }

        public string WertListe
        {
            get { return (string) this[(int) Columns.WertListe]; }
            set { this[(int) Columns.WertListe] = value; }
        }


        protected override sealed void RegisterColumns()
        {
            RegisterColumn((int) Columns.Attribut, "kAttribut");
            RegisterColumn((int) Columns.Sprache, "kSprache");
            RegisterColumn((int) Columns.Name, "cName");
            RegisterColumn((int) Columns.WertListe, "cWertListe");
        }
    }
}
