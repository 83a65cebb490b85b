/*
 * Maps tShop rows and manages the shops this connector creates. CreateShop inserts a row marked
 * with fixed API key, server and password values and a user name built from a prefix plus the
 * external shop id. It then links customer groups and, on request, all categories and articles.
 * FindAllUnicornShops finds such rows again by the three fixed values, and GetUnicornShopId
 * recovers the external id from the user name. DeleteShop removes the category, article and
 * customer group links before the shop row itself.
 */
namespace Draderel.Wawi.JTL.NewTable
{
    using System;
    using System.Collections.Generic;
    using Draderel.Common.Database;
    using Draderel.Common.Database.Unicorn;
    using Draderel.Common.Exchange;
    using Draderel.Common.Settings;
    using Draderel.Common.Utils;
    using Draderel.Interface;
    using Draderel.Utils;
    using Draderel.Wawi.JTL.Procedures;

    public sealed class TShop : WawiTable, ITransformable<WawiShop>
    {
        /// <summary>
        /// Each value is the slot index that RegisterColumns pairs with a tShop column.
        /// </summary>
        public enum Columns
        {
            ID,
            APIKey,
            Name,
            ServerWeb,
            BenutzerWeb,
            PasswortWeb,
            HttpPut,
            ShopAuftragsNr,
            Gesperrt,
            Firma,
            Angebot,
            Kategorie,
            Typ,
            AlterShop
        }

        public TShop()
            : base(typeof(TShop.Columns))
        {
        }

        public override string TableName
        {
            get { return "tShop"; }
        }

        public string APIKey
        {
            get { return (string)this[(int)Columns.APIKey]; }
            set { this[(int)Columns.APIKey] = value; }
        }

        public string Name
        {
            get { return (string)this[(int)Columns.Name]; }
            // Values pass through TextUtils.Cut with a limit of 255 before they are stored.
            set { this[(int)Columns.Name] = TextUtils.Cut(value, 255, Points.End, true); }
        }

        public string ServerWeb
        {
            get { return (string)this[(int)Columns.ServerWeb]; }
            set { this[(int)Columns.ServerWeb] = value; }
        }

        public string BenutzerWeb
        {
            get { return (string)this[(int)Columns.BenutzerWeb]; }
            set { this[(int)Columns.BenutzerWeb] = value; }
        }

        public string PasswortWeb
        {
            get { return (string)this[(int)Columns.PasswortWeb]; }
            set { this[(int)Columns.PasswortWeb] = value; }
        }

        public byte HttpPut
        {
            get { return this.GetByte((int)Columns.HttpPut); }
            set { this[(int)Columns.HttpPut] = value; }
        }

        public byte ShopAuftragsNr
        {
            get { return this.GetByte((int)Columns.ShopAuftragsNr); }
            set { this[(int)Columns.ShopAuftragsNr] = value; }
        }

        public byte Gesperrt
        {
            get { return this.GetByte((int)Columns.Gesperrt); }
            set { this[(int)Columns.Gesperrt] = value; }
        }

        public int Firma
        {
            get { return this.GetInt32((int)Columns.Firma); }
            set { this[(int)Columns.Firma] = value; }
        }

        public byte Angebot
        {
            get { return this.GetByte((int)Columns.Angebot); }
            set { this[(int)Columns.Angebot] = value; }
        }

        public int Kategorie
        {
            get { return this.GetInt32((int)Columns.Kategorie); }
            set { this[(int)Columns.Kategorie] = value; }
        }

        public byte Typ
        {
            get { return this.GetByte((int)Columns.Typ); }
            set { this[(int)Columns.Typ] = value; }
        }

        public int AlterShop
        {
            get { return this.GetInt32((int)Columns.AlterShop); }
            set { this[(int)Columns.AlterShop] = value; }
        }

        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.ID, "kShop");
            this.RegisterColumn((int)Columns.APIKey, "cAPIKey");
            this.RegisterColumn((int)Columns.Name, "cName");
            this.RegisterColumn((int)Columns.ServerWeb, "cServerWeb");
            this.RegisterColumn((int)Columns.BenutzerWeb, "cBenutzerWeb");
            this.RegisterColumn((int)Columns.PasswortWeb, "cPasswortWeb");
            this.RegisterColumn((int)Columns.HttpPut, "nHttpPut");
            this.RegisterColumn((int)Columns.ShopAuftragsNr, "nShopAuftragsNr");
            this.RegisterColumn((int)Columns.Gesperrt, "nGesperrt");
            this.RegisterColumn((int)Columns.Firma, "kFirma");
            this.RegisterColumn((int)Columns.Angebot, "nAngebot");
            this.RegisterColumn((int)Columns.Kategorie, "kKategorie");
            this.RegisterColumn((int)Columns.Typ, "nTyp");
            this.RegisterColumn((int)Columns.AlterShop, "kAlterShop");
        }

        /// <summary>
        /// These four values mark a shop as created here. FindAllUnicornShops matches on the API
        /// key, the server and the password, and the prefix carries the external shop id in
        /// BenutzerWeb. Changing any of them means existing shops are no longer found.
        /// </summary>
        public static string draderelShopApiKey
        {
            get { return "draderel"; }
        }

        public static string draderelShopServerWeb
        {
            get { return "draderel"; }
        }

        public static string draderelShopBenutzerWebPrefix
        {
            get { return "DO_NOT_CHANGE_"; }
        }

        public static string draderelShopPasswortWeb
        {
            get { return "draderel"; }
        }

        /// <summary>
        /// Only the id and the name are carried into WawiShop.
        /// </summary>
        public WawiShop Convert()
        {
            WawiShop result = new WawiShop();
            result.WawiId = this.Id;
            result.Name = this.Name;
            return result;
        }

        /// <summary>
        /// Probes ids 1 to 199 with one query each and returns the Id of the first shop that
        /// exists. A result of 0 means none of those ids exists.
        /// </summary>
        public static long GetStandard(DatabaseConnector wawi)
        {
            for (int i = 1; i < 200; i++)
            {
                TShop shop = wawi.Select<TShop>().Where(Columns.ID, i).ExecuteFirst();

                if (shop != null)
                {
                    return shop.Id;
                }
            }

            return 0;
        }

        public static WawiShop CreateShop(DatabaseConnector wawi, string name, ShopSettings shopSettings, UShop shop, bool addAllArtikelToShop = false)
        {
            try
            {
                // The new shop is created locked (Gesperrt 1). Firma comes from the settings'
                // company value through Convert.ToInt32, so a non-numeric value throws and ends in
                // the outer catch.
                TShop tShop = new TShop()
                {
                    APIKey = draderelShopApiKey,
                    Name = name,
                    ServerWeb = draderelShopServerWeb,
                    BenutzerWeb = draderelShopBenutzerWebPrefix + shop.Id,
                    PasswortWeb = draderelShopPasswortWeb,
                    HttpPut = 1,
                    ShopAuftragsNr = 0,
                    Gesperrt = 1,
                    Firma = System.Convert.ToInt32(shopSettings.JtlAccess.Company),
                    Angebot = 0,
                    Kategorie = 0,
                    Typ = 0
                };

                // The follow-up steps come after the insert because they work with the stored row
                // and its Id. Each one is wrapped in its own ExceptionUtils.DoCatched call,
                // separate from the outer try.
                wawi.Insert(tShop);

                ExceptionUtils.DoCatched(() =>
                    {
                        TShopKundenGruppe.SetGroupsToShop(wawi, tShop);
                    });

                if (addAllArtikelToShop)
                {
                    ExceptionUtils.DoCatched(() =>
                    {
                        Unicorn.AddKategorieShop(wawi, tShop.Id);
                    });

                    ExceptionUtils.DoCatched(() =>
                    {
                        Unicorn.AddArtikelShop(wawi, tShop.Id);
                    });
                }

                return tShop.Convert();
            }
            catch (Exception exception)
            {
                // Any exception from building, inserting or converting the shop is logged as a
                // warning and reported to the caller as null.
                Common.Logging.Log.Warning(exception);
                return null;
            }
        }

        /// <summary>
        /// The link rows for categories, articles and customer groups are removed first and the
        /// shop row last. Each step is wrapped separately in ExceptionUtils.DoCatched.
        /// </summary>
        public void DeleteShop(DatabaseConnector wawi)
        {
            ExceptionUtils.DoCatched(() =>
            {
                TKategorieShop.DeleteAllKategorie(wawi, this);
            });

            ExceptionUtils.DoCatched(() =>
            {
                TArtikelShop.DeleteAllArtikel(wawi, this);
            });

            ExceptionUtils.DoCatched(() =>
            {
                TShopKundenGruppe.DeleteAllKundengruppen(wawi, this);
            });

            ExceptionUtils.DoCatched(() =>
            {
                wawi.Delete<TShop>().Where(Columns.ID, this.Id).Execute();
            });
        }

        /// <summary>
        /// BenutzerWeb is not part of the filter, so every row matching the three fixed values is
        /// returned, whatever its user name.
        /// </summary>
        public static List<TShop> FindAllUnicornShops(DatabaseConnector wawi)
        {
            return wawi.Select<TShop>()
                .Where(Columns.APIKey, draderelShopApiKey)
                .Where(Columns.ServerWeb, draderelShopServerWeb)
                .Where(Columns.PasswortWeb, draderelShopPasswortWeb)
                .Execute();
        }

        /// <summary>
        /// Reads the external shop id back out of BenutzerWeb; for example, the prefix followed by
        /// 42 yields 42. It returns 0 for a null shop, an empty user name, a name without the
        /// prefix (compared case-insensitively), nothing after the prefix, or any exception.
        /// </summary>
        public static int GetUnicornShopId(TShop tShop)
        {
            try
            {
                if (tShop == null)
                {
                    return 0;
                }

                if (!TextUtils.HasContent(tShop.BenutzerWeb, false))
                {
                    return 0;
                }

                //  User will not match
                if (!tShop.BenutzerWeb.ToLower().StartsWith(draderelShopBenutzerWebPrefix.ToLower()))
                {
                    return 0;
                }

                // Replace removes every occurrence of the prefix, not only the leading one. The
                // remainder is lowercased, which leaves its digits intact.
                string shopLabel = tShop.BenutzerWeb.ToLower().Replace(draderelShopBenutzerWebPrefix.ToLower(), string.Empty);

                if (!TextUtils.HasContent(shopLabel, false))
                {
                    return 0;
                }

                // The remainder goes through TextUtils.ExtractDigitsToInt and then
                // Convert.ToInt32.
                return System.Convert.ToInt32(TextUtils.ExtractDigitsToInt(shopLabel));
            }
            catch
            {
                return 0;
            }
        }
    }
}
