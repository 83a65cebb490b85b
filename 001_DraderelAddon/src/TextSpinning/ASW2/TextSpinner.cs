/*
 * Replaces an article's description with spun text from the komBAS library. OnCreate must run
 * before Apply: it reads the shop's TextSpinning setting and, if verification fails, switches the
 * setting off and saves the shop settings so later runs skip spinning. Apply spins only when the
 * German description equals the main one, stores input and result through
 * UArtikelbeschreibung.Save and writes the spun text back to the article.
 */
using komBAS.Common.Text;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Addon.TextSpinning.ASW2
{
    public class TextSpinner : AddonConnector
    {
        /// <summary>
        /// Stays false until OnCreate enables it, so Apply does nothing on an instance whose
        /// OnCreate was not called.
        /// </summary>
        public bool textspinningActive;

        public TextSpinner(UShop shop, ShopSettings shopSettings) : base(shop, shopSettings)
        {
            Name = "TextSpinner";
        }

        public override void OnCreate(DatabaseConnector wawi, DatabaseConnector unicorn)
        {
            // Einstellungen werden übergeben
            base.OnCreate(wawi, unicorn);

            ShopSettings shopSettings = SettingsConnector.LoadSettings(unicorn, shop, false);
            textspinningActive = shopSettings.TextSpinning;

            if (textspinningActive && !KomBASRegister.Verificate())
            {
                textspinningActive = false;
                shopSettings.TextSpinning = false;
                SettingsConnector.SaveSettings(unicorn, "TextSpinningAddon", shop, shopSettings, false);
            }
        }

        public override void Apply(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel)
        {
            // Articles are skipped when the description is empty, when no German description
            // exists, or when the German description differs from the main one.
            if (!textspinningActive || !TextUtils.HasContent(artikel.Beschreibung, false) ||
                artikel.Beschreibungen.Count == 0 || !artikel.Beschreibungen.ContainsKey(Sprache.Deutsch) ||
                !TextUtils.HasContent(artikel.Beschreibungen[Sprache.Deutsch], false) ||
                !artikel.Beschreibungen[Sprache.Deutsch].Equals(artikel.Beschreibung)) return;

            if (UArtikelbeschreibung.Load(unicorn, shop, artikel))
            {
                // Text that already holds spin markup is used as it is; plain text is first marked
                // up by AutoReplaceText with a minimum word length of 4.
                string inputText = IsPrepared(artikel.Beschreibung) ? artikel.Beschreibung : AutoReplaceText(artikel.Beschreibung);
                string spinnedText = SpinText(inputText);
                UArtikelbeschreibung.Save(unicorn, shop, artikel, inputText, spinnedText);

                artikel.Beschreibung = spinnedText;
            }
        }

        private string SpinText(string inputText)
        {
            // A null result from the library falls back to the input text.
            return komBAS.Common.Text.TextSpinner.SpinText(inputText) ?? inputText;
        }

        public string AutoReplaceText(string inputText, int minWordLength = 4)
        {
            return komBAS.Common.Text.TextSpinner.AutoReplaceText(inputText, minWordLength) ?? inputText;
        }

        private bool IsPrepared(string inputText)
        {
            // The three characters anywhere in the text count as markup. Their order and balance
            // are not checked, so "a|b {c}" counts as well.
            if (inputText.Contains("{") && inputText.Contains("|") && inputText.Contains("}"))
            {
                return true;
            }

            return false;
        }
    }
}
