using Draderel.Interface;

namespace Draderel.Common.Settings
{
    /// <summary>
    /// Settings of one category in one shop (rows of tEinstellungenKategorie). Apply puts a stored
    /// active state onto the category as its user value.
    /// </summary>
    public class KategorieSettings : SettingsBase
    {
        public KategorieSettings()
            : base("Kategorie")
        {
        }

        public bool? Aktiv { get => GetObject<bool?>(); set => SetObject(value); }

        public void Apply(Kategorie kategorie)
        {
            if (this.Aktiv.HasValue)
            {
                kategorie.MultiAktiv.ValueUser = this.Aktiv.Value;
            }
        }
    }
}
