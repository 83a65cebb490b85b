using System;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;

namespace Draderel.Common.Database.Sex
{
    /// <summary>
    /// First names with their gender in the Unicorn database (tSex): a salutation is guessed from
    /// the first name when a marketplace sends none.
    /// </summary>
    public sealed class Sex : UnicornTable
    {
        public enum Columns
        {
            ID = 0,
            Vorname = 1,
            Geschlecht = 2
        }

        public Sex()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tSex";

        public string Vorname
        {
            get { return (string)this[1]; }
            set { this[1] = value; }
        }

        public Geschlecht Geschlecht
        {
            get { return GetEnum<Geschlecht>(2); }
            set { SetEnum(2, value); }
        }

        protected override void RegisterColumns()
        {
            RegisterColumn(Columns.ID, "kId");
            RegisterColumn(Columns.Vorname, "cVorname");
            RegisterColumn(Columns.Geschlecht, "cGeschlecht");
        }

        /// <summary>
        /// The gender of the first name (the first word of it, case as the database compares);
        /// Unknown for an empty or unknown name.
        /// </summary>
        public static Geschlecht GetSex(DatabaseConnector unicorn, string vorname)
        {
            var name = (vorname ?? string.Empty).Trim().Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (name.Length == 0)
            {
                return Geschlecht.Unknown;
            }
            var sex = unicorn.Select<Sex>().Where(Columns.Vorname, name[0]).ExecuteFirst();
            return sex == null ? Geschlecht.Unknown : sex.Geschlecht;
        }
    }
}
