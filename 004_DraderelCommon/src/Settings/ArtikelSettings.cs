using System.Collections.Generic;
using Draderel.Interface;

namespace Draderel.Common.Settings
{
    /// <summary>
    /// Settings of one article in one shop (rows of tEinstellungenArtikel): the shipping cost
    /// groups and the portal the article was matched to. Apply puts the stored portal onto an
    /// article as its user value, Set stores the article's current portal.
    /// </summary>
    public class ArtikelSettings : SettingsBase
    {
        public ArtikelSettings()
            : base("Artikel")
        {
        }

        public Dictionary<string, double> VersandkostenGroup { get => GetObject(new Dictionary<string, double>()); set => SetObject(value); }

        public double ShippingCostFree { get => GetDouble(); set => Set(value); }

        public Dictionary<string, double> ShippingCostFreeLimit { get => GetObject(new Dictionary<string, double>()); set => SetObject(value); }

        public string PortalId { get => GetString(); set => SetString(value); }

        public string PortalName { get => GetString(); set => SetString(value); }

        /// <summary>
        /// The most stock offered for the article; 0 for no cap of its own.
        /// </summary>
        public long MaxMenge { get => GetLong(); set => Set(value); }

        public void Set(Artikel artikel)
        {
            this.PortalId = artikel.MultiPortalId.Value;
            this.PortalName = artikel.MultiPortalName.Value;
        }

        public void Apply(Artikel artikel)
        {
            if (this.PortalId != null)
            {
                artikel.MultiPortalId.ValueUser = this.PortalId;
            }
            if (this.PortalName != null)
            {
                artikel.MultiPortalName.ValueUser = this.PortalName;
            }
        }
    }
}
