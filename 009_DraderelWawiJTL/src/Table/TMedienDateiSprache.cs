/*
 * Maps rows of tMedienDateiSprache, the per-language name and description of a media file, and
 * selects the text to show for one shop. GetLanguage first tries the language from the shop's
 * settings and then falls back to the Wawi standard language.
 */
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.Table
{
    /// <summary>
    /// Die Tabelle tMedienDateiSprache enthält die sprachabhängigen Informationen einer Mediendatei. 
    /// </summary>
    public sealed class TMedienDateiSprache : WawiTable
    {
        /// <summary>
        /// Erzeugt eine neue Instanz von TMedienDateiSprache.
        /// </summary>
        public TMedienDateiSprache()
            : base(typeof(Columns))
        {
        }

        /// <summary>
        /// Die Nummer der Mediendatei aus tMedienDatei.
        /// </summary>
        public int MedienDatei { get { return GetInt32((int)Columns.MedienDatei); } set { this[(int)Columns.MedienDatei] = value; } }
        /// <summary>
        /// Die Nummer der Sprache aus tSprache.
        /// </summary>
        public int Sprache { get { return GetInt32((int)Columns.Sprache); } set { this[(int)Columns.Sprache] = value; } }
        /// <summary>
        /// Dateiname.
        /// </summary>
        public string Name { get { return (string)this[(int)Columns.Name]; } set { this[(int)Columns.Name] = value; } }
        /// <summary>
        /// Beschreibung der Datei.
        /// </summary>
        public string Beschreibung { get { return (string)this[(int)Columns.Beschreibung]; } set { this[(int)Columns.Beschreibung] = value; } }

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.MedienDatei, "kMedienDatei");
            RegisterColumn((int)Columns.Sprache, "kSprache");
            RegisterColumn((int)Columns.Name, "cName");
            RegisterColumn((int)Columns.Beschreibung, "cBeschreibung");
        }
        public override string TableName
        {
            get { return "tMedienDateiSprache"; }
        }

        /// <summary>
        /// Rows have no own ID column; they are identified by the media number together with the
        /// language number.
        /// </summary>
        public override bool HasId
        {
            get { return false; }
        }

        public enum Columns
        {
            MedienDatei,
            Sprache,
            Name,
            Beschreibung
        }

        /// <summary>
        /// Matches on tMedienDatei.Id and the language's WawiId and takes the first matching row;
        /// returns null when no lookup finds a row.
        /// </summary>
        public static TMedienDateiSprache GetLanguage(Common.Database.DatabaseConnector wawi, Common.Database.DatabaseConnector unicorn, Common.Database.Unicorn.UShop shop, TMedienDatei tMedienDatei)
        {
            TMedienDateiSprache sprache = null;
            // Settings are loaded from the unicorn connection, while the text row is read from the
            // wawi connection.
            Sprache lang = SettingsConnector.LoadSettings(unicorn, shop, false).Language;
            if (lang != null)
            {
                sprache = wawi.Select<TMedienDateiSprache>().Where(Columns.MedienDatei, tMedienDatei.Id).Where(Columns.Sprache, lang.WawiId).ExecuteFirst();
            }

            // The fallback also runs when the shop language exists but this media has no text in
            // it, not only when no shop language is set.
            if (sprache == null)
            {
                // If the standard language is the shop language, this repeats the same query and
                // the result stays null.
                lang = TSpracheUsed.GetStandard(wawi);
                if (lang != null)
                {
                    sprache = wawi.Select<TMedienDateiSprache>().Where(Columns.MedienDatei, tMedienDatei.Id).Where(Columns.Sprache, lang.WawiId).ExecuteFirst();
                }
            }
            return sprache;
        }
    }
}
