/*
 * Resolves an article's net price for the customer group that TKundenGruppe.Get picks for a shop,
 * using tPreis rows and their tPreisDetail tiers, and maps the tPreis table itself. Get and
 * GetStaffel share the same three-step row lookup: first the exact shop, then, only for a positive
 * shopId, the general row of group 1, then the group's own general row. Get returns the base
 * price, or a price derived from a discount when no usable row exists. GetStaffel returns every
 * non-zero tier instead. SetPreis and GetStaffelpreise turn these net results into gross prices
 * with the article's tax rate.
 */
namespace Draderel.Wawi.JTL.NewTable
{
    using System;
    using System.Collections.Generic;
    using Draderel.Common.Database;
    using Draderel.Common.Database.Unicorn;
    using Draderel.Interface;

    public sealed class TPreise : WawiTable
    {
        /// <summary>
        /// Each value is the slot index that RegisterColumns pairs with a column name and that the
        /// properties read and write through.
        /// </summary>
        public enum Columns
        {
            ID,
            Artikel,
            KundenGruppe,
            Shop,
            Kunde
        }

        public TPreise()
            : base(typeof(TPreise.Columns))
        {
        }

        /// <summary>
        /// Overwrites artikel.Preis with the gross price; when Get returns null the price stays as
        /// it was. Get's discount path starts from the current artikel.Preis, so calling this twice
        /// on the same article discounts it twice.
        /// </summary>
        public static void SetPreis(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, Artikel artikel, int shopId)
        {
            PreisKombi preisKombi = TPreise.Get(wawi, unicorn, shop, artikel, shopId);

            if (preisKombi != null)
            {
                artikel.Preis = JtlConnector.CalcBrutto(preisKombi.NettoPreis, artikel.MwSt);
            }
        }

        /// <summary>
        /// Keys are the tier start quantities (AnzahlAb). If two tiers share a quantity, the later
        /// one in GetStaffel's list overwrites the earlier.
        /// </summary>
        public static Dictionary<int, decimal> GetStaffelpreise(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, Artikel artikel, int shopId)
        {
            Dictionary<int, decimal> preise = new Dictionary<int, decimal>();

            foreach (PreisKombi preisKombi in GetStaffel(wawi, unicorn, shop, artikel, shopId))
            {
                preise[preisKombi.Anzahl] = JtlConnector.CalcBrutto(preisKombi.NettoPreis, artikel.MwSt);
            }

            return preise;
        }

        public static PreisKombi Get(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, Artikel artikel, int shopId)
        {
            // Without a customer group nothing is looked up and the method returns null.
            TKundenGruppe kundenGruppe = TKundenGruppe.Get(wawi, unicorn, shop, artikel);

            if (kundenGruppe != null)
            {
                TPreise preis = wawi.Select<TPreise>()
                    .Where(Columns.Artikel, artikel.WawiId)
                    .Where(Columns.KundenGruppe, kundenGruppe.Id)
                    .Where(Columns.Shop, shopId)
                    .Where(Columns.Kunde, 0)
                    .ExecuteFirst();

                // The fallback applies only to a specific shop; with shopId 0 a missing row skips
                // straight to the discount path. The general row of group 1 is tried before the
                // general row of the customer's own group.
                if (preis == null && shopId > 0)
                {
                    preis = wawi.Select<TPreise>()
                    .Where(Columns.Artikel, artikel.WawiId)
                    .Where(Columns.KundenGruppe, 1)
                    .Where(Columns.Shop, 0)
                    .Where(Columns.Kunde, 0)
                    .ExecuteFirst();

                    if (preis == null)
                    {
                        preis = wawi.Select<TPreise>()
                        .Where(Columns.Artikel, artikel.WawiId)
                        .Where(Columns.KundenGruppe, kundenGruppe.Id)
                        .Where(Columns.Shop, 0)
                        .Where(Columns.Kunde, 0)
                        .ExecuteFirst();
                    }
                }

                if (preis != null)
                {
                    // Only the tier that starts at quantity 0 counts as the base price.
                    TPreisDetail details = wawi.Select<TPreisDetail>()
                        .Where(TPreisDetail.Columns.Preis, preis.Id)
                        .Where(TPreisDetail.Columns.AnzahlAb, 0)
                        .ExecuteFirst();

                    // A zero net price counts as no price, and the method falls through to the
                    // discount path.
                    if (details != null && details.NettoPreis != 0)
                    {
                        // Shop is set to 0 here even when the row came from the shop-specific
                        // query.
                        PreisKombi result = new PreisKombi()
                        {
                            KundenGruppe = Convert.ToInt32(kundenGruppe.Id),
                            Artikel = Convert.ToInt32(artikel.WawiId),
                            Shop = 0,
                            NettoPreis = details.NettoPreis,
                            Anzahl = details.AnzahlAb
                        };

                        preis = null;
                        details = null;
                        return result;
                    }
                }

                preis = null;

                // The higher of the group discount and the category discount applies; the two are
                // not added. For example, a group discount of 5 and a category discount of 12 give
                // 12.
                float rabatt = (float)kundenGruppe.Rabatt;
                float katRabatt = (float)TKategorieRabatt.GetRabatt(wawi, artikel.Kategorien, kundenGruppe);

                if (katRabatt > rabatt)
                {
                    rabatt = katRabatt;
                }

                // A discount within 0.0001 of zero counts as none, and Get returns null.
                if (!Draderel.Utils.MathUtils.IsApproximatelyEqual(rabatt, 0.0, 0.0001))
                {
                    // The discount is applied to the net price derived from the current gross
                    // price. With a net price of 100 and a discount of 12, the factor (100 - 12) /
                    // 100 = 0.88 gives 88. The factor is computed as a float and then converted to
                    // decimal.
                    decimal nettoPreis = JtlConnector.CalcNetto(artikel.Preis, artikel.MwSt) * Convert.ToDecimal((100 - rabatt) / 100);

                    return new PreisKombi()
                    {
                        KundenGruppe = Convert.ToInt32(kundenGruppe.Id),
                        Artikel = Convert.ToInt32(artikel.WawiId),
                        Shop = shopId,
                        NettoPreis = nettoPreis,
                        Anzahl = 0
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same row lookup as Get but returns every non-zero tier of that row, with no
        /// discount fallback. The list is empty when there is no group, no row, or only zero
        /// prices.
        /// </summary>
        public static List<PreisKombi> GetStaffel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, Artikel artikel, int shopId)
        {
            TKundenGruppe kundenGruppe = TKundenGruppe.Get(wawi, unicorn, shop, artikel);
            List<PreisKombi> results = new List<PreisKombi>();

            if (kundenGruppe != null)
            {
                TPreise preis = wawi.Select<TPreise>()
                    .Where(Columns.Artikel, artikel.WawiId)
                    .Where(Columns.KundenGruppe, kundenGruppe.Id)
                    .Where(Columns.Shop, shopId)
                    .Where(Columns.Kunde, 0)
                    .ExecuteFirst();

                if (preis == null && shopId > 0)
                {
                    preis = wawi.Select<TPreise>()
                    .Where(Columns.Artikel, artikel.WawiId)
                    .Where(Columns.KundenGruppe, 1)
                    .Where(Columns.Shop, 0)
                    .Where(Columns.Kunde, 0)
                    .ExecuteFirst();

                    if (preis == null)
                    {
                        preis = wawi.Select<TPreise>()
                        .Where(Columns.Artikel, artikel.WawiId)
                        .Where(Columns.KundenGruppe, kundenGruppe.Id)
                        .Where(Columns.Shop, 0)
                        .Where(Columns.Kunde, 0)
                        .ExecuteFirst();
                    }
                }

                if (preis != null)
                {
                    // All detail rows of the chosen price, in the order the query returns them.
                    List<TPreisDetail> details = wawi.Select<TPreisDetail>()
                        .Where(TPreisDetail.Columns.Preis, preis.Id)
                        .Execute();

                    foreach (TPreisDetail detail in details)
                    {
                        if (detail != null && detail.NettoPreis != 0)
                        {
                            PreisKombi result = new PreisKombi()
                            {
                                KundenGruppe = Convert.ToInt32(kundenGruppe.Id),
                                Artikel = Convert.ToInt32(artikel.WawiId),
                                Shop = 0,
                                NettoPreis = detail.NettoPreis,
                                Anzahl = detail.AnzahlAb
                            };

                            results.Add(result);
                        }
                    }

                    details.Clear();
                    details = null;
                }

                preis = null;
            }

            kundenGruppe = null;
            return results;
        }

        /// <summary>
        /// Result of a price lookup. NettoPreis is a net amount, and Anzahl is the tier start
        /// quantity, which is 0 for the base or discounted price.
        /// </summary>
        public class PreisKombi
        {
            public int KundenGruppe { get; set; }
            public int Artikel { get; set; }
            public int Shop { get; set; }
            public decimal NettoPreis { get; set; }
            public int Anzahl { get; set; }
        }

        public override string TableName
        {
            get { return "tPreis"; }
        }

        public int Artikel
        {
            get { return this.GetInt32((int)Columns.Artikel); }
            set { this[(int)Columns.Artikel] = value; }
        }

        public int KundenGruppe
        {
            get { return this.GetInt32((int)Columns.KundenGruppe); }
            set { this[(int)Columns.KundenGruppe] = value; }
        }

        public int Shop
        {
            get { return this.GetInt32((int)Columns.Shop); }
            set { this[(int)Columns.Shop] = value; }
        }

        public int Kunde
        {
            get { return this.GetInt32((int)Columns.Kunde); }
            set { this[(int)Columns.Kunde] = value; }
        }

        /// <summary>
        /// Pairs each Columns slot with its tPreis column name.
        /// </summary>
        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.ID, "kPreis");
            this.RegisterColumn((int)Columns.Artikel, "kArtikel");
            this.RegisterColumn((int)Columns.KundenGruppe, "kKundenGruppe");
            this.RegisterColumn((int)Columns.Shop, "kShop");
            this.RegisterColumn((int)Columns.Kunde, "kKunde");
        }
    }
}
