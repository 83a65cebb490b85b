/*
 * Maps rows of the tversandart table onto typed properties, picks a default shipping method for an
 * order, and works out the carrier behind a shipping method. Each property reads or writes a
 * column slot indexed by the Columns enum, and RegisterColumns binds those same slots to the
 * database column names. GetDefaultShipping turns an order's weight and destination country into a
 * shipping-method ID through the shop settings' weight tiers, then falls back to ever looser
 * database queries, may store the found ID in the settings, and finally loads that row.
 * GetLogistiker tries the carrier codes, the service-provider number, the tracking URL and the
 * name in turn, and caches the first hit.
 */
using System;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Exchange;
using Draderel.Common.Exchange.Logistiker;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.NewTable
{
    /// <summary>
    /// Implements ITransformable&lt;Versandart&gt; through Convert, so a loaded row can be turned
    /// into the shared Versandart model.
    /// </summary>
    public sealed class TVersandart
        : WawiTable, ITransformable<Versandart>
    {
        #region Column-Counts
        /// <summary>
        /// Member order gives the slot indices: each property casts a member to int for the base
        /// indexer, and RegisterColumns binds the same index to a column name. A new column
        /// therefore needs a member here and a matching RegisterColumn call, and inserting a member
        /// shifts the indices of all later members.
        /// </summary>
        public enum Columns
            : int
        {
            /// <summary>
            /// column kVersandArt, type int, php TPID3
            /// </summary>
            ID,
            /// <summary>
            /// column cName, type varchar(255), php TPTEXT
            /// </summary>
            Name,
            /// <summary>
            /// column fPrice, type double, php TPTEXT
            /// </summary>
            Price,
            /// <summary>
            /// column cAktiv, type char(1), php TPID
            /// </summary>
            Aktiv,
            /// <summary>
            /// column cInet, type char(1), php TPID
            /// </summary>
            Inet,
            /// <summary>
            /// column cZahlungsInfo, type varchar(255), php TPTEXT
            /// </summary>
            ZahlungsInfo,
            /// <summary>
            /// column fMwSt, type double, php TPTEXT
            /// </summary>
            MwSt,
            /// <summary>
            /// column cDruckText, type text, php TPTEXT
            /// </summary>
            DruckText,
            /// <summary>
            /// column fVKFreiAB, type double, php TPTEXT
            /// </summary>
            VKFreiAB,
            /// <summary>
            /// column cAuftragsText, type text, php TPTEXT
            /// </summary>
            AuftragsText,
            /// <summary>
            /// column fZusatzGewicht, type double, php TPTEXT
            /// </summary>
            ZusatzGewicht,
            /// <summary>
            /// column nEigeneVersandart, type int(11), php TPTEXT
            /// </summary>
            EigeneVersandart,
            /// <summary>
            /// column kMainVersandart, type int(11), php TPID
            /// </summary>
            MainVersandart,
            /// <summary>
            /// column nVerwiegePflicht, type int(11), php TPTEXT
            /// </summary>
            VerwiegePflicht,
            /// <summary>
            /// column nTrackingIDEingabePflicht, type tinyint(3), php TPINT
            /// </summary>
            TrackingIDEingabePflicht,
            /// <summary>
            /// column nExpress, type int(11), php TPTEXT
            /// </summary>
            Express,
            /// <summary>
            /// column cTrackingIDRegex, type varchar(255), php TPTEXT
            /// </summary>
            TrackingIDRegex,
            /// <summary>
            /// column nTrackingIDVon, type tinyint(3), php TPINT
            /// </summary>
            TrackingIDVon,
            /// <summary>
            /// column nTrackingIDBis, type tinyint(3), php TPINT
            /// </summary>
            TrackingIDBis,
            /// <summary>
            /// column nPrioritaet, type tinyint(3), php TPINT
            /// </summary>
            Prioritaet,
            /// <summary>
            /// column nEtikettenDrucken, type tinyint(3), php TPINT
            /// </summary>
            EtikettenDrucken,
            /// <summary>
            /// column nEtikettenStartRueckfrage, type tinyint(3), php TPINT
            /// </summary>
            EtikettenStartRueckfrage,
            /// <summary>
            /// column kEtikettenFormular, type int(11), php TPINT
            /// </summary>
            EtikettenFormular,
            /// <summary>
            /// column nVersandMailSenden, type tinyint(3), php TPINT
            /// </summary>
            VersandMailSenden,
            /// <summary>
            /// column nVersandSchnittstelle, type tinyint(3), php TPINT
            /// </summary>
            VersandSchnittstelle,
            /// <summary>
            /// column cTrackingUrlTemplate, type varchar(200), php TPTEXT
            /// </summary>
            TrackingUrlTemplate,
            /// <summary>
            /// column cAmazonCarrierCode, type varchar(20), php TPTEXT
            /// </summary>
            AmazonCarrierCode,
            /// <summary>
            /// column cEbayCarrierCode, type varchar(20), php TPTEXT
            /// </summary>
            EbayCarrierCode,
            /// <summary>
            /// column kVersanddatenExportVorlage, type int, php TPID3
            /// </summary>
            VersanddatenExportVorlage,
            /// <summary>
            /// column kVersanddatenImportVorlage, type int, php TPID3
            /// </summary>
            VersanddatenImportVorlage,
            /// <summary>
            /// column nVersanddienstleister, type int, php TPID3
            /// </summary>
            Versanddienstleister,
            /// <summary>
            /// column nAmazonPrime, type int, php TPID3
            /// </summary>
            AmazonPrime,
        }
        #endregion

        /// <summary>
        /// Passes the Columns enum type to the WawiTable constructor; every column index used in
        /// this class comes from that enum.
        /// </summary>
        public TVersandart()
            : base(typeof(Columns))
        { }

        public override string TableName
        {
            get { return "tversandart"; }
        }

        #region Property-Access
        public String Name
        {
            get { return (string)base[(int)Columns.Name]; }
            set { base[(int)Columns.Name] = value; }
        }

        public decimal Price
        {
            // The column is a double in the database; GetDecimal returns it as a decimal, while
            // the setter puts the given decimal straight into the slot.
            get { return base.GetDecimal((int)Columns.Price); }
            set { base[(int)Columns.Price] = value; }
        }

        public bool Aktiv
        {
            // cAktiv is a one-character column that DecodeStringBool turns into a bool; the
            // queries in GetDefaultShipping match active rows by the value "Y".
            get { return base.DecodeStringBool((int)Columns.Aktiv); }
            set { base[(int)Columns.Aktiv] = value; }
        }

        public String Inet
        {
            get { return (string)base[(int)Columns.Inet]; }
            set { base[(int)Columns.Inet] = value; }
        }

        public String ZahlungsInfo
        {
            get { return (string)base[(int)Columns.ZahlungsInfo]; }
            set { base[(int)Columns.ZahlungsInfo] = value; }
        }

        public decimal MwSt
        {
            get { return base.GetDecimal((int)Columns.MwSt); }
            set { base[(int)Columns.MwSt] = value; }
        }

        public String DruckText
        {
            get { return (string)base[(int)Columns.DruckText]; }
            set { base[(int)Columns.DruckText] = value; }
        }

        public decimal VKFreiAB
        {
            get { return base.GetDecimal((int)Columns.VKFreiAB); }
            set { base[(int)Columns.VKFreiAB] = value; }
        }

        public String AuftragsText
        {
            get { return (string)base[(int)Columns.AuftragsText]; }
            set { base[(int)Columns.AuftragsText] = value; }
        }

        public decimal ZusatzGewicht
        {
            get { return base.GetDecimal((int)Columns.ZusatzGewicht); }
            set { base[(int)Columns.ZusatzGewicht] = value; }
        }

        public bool EigeneVersandart
        {
            // nEigeneVersandart is an integer column read as a bool through DecodeIntBool;
            // GetDefaultShipping filters on the value "1".
            get { return base.DecodeIntBool((int)Columns.EigeneVersandart); }
            set { base[(int)Columns.EigeneVersandart] = value; }
        }

        public int MainVersandart
        {
            // GetDefaultShipping prefers rows where this value is 0.
            get { return base.GetInt32((int)Columns.MainVersandart); }
            set { base[(int)Columns.MainVersandart] = value; }
        }

        public bool VerwiegePflicht
        {
            get { return base.DecodeIntBool((int)Columns.VerwiegePflicht); }
            set { base[(int)Columns.VerwiegePflicht] = value; }
        }

        public byte TrackingIDEingabePflicht
        {
            get { return base.GetByte((int)Columns.TrackingIDEingabePflicht); }
            set { base[(int)Columns.TrackingIDEingabePflicht] = value; }
        }

        public bool Express
        {
            get { return base.DecodeIntBool((int)Columns.Express); }
            set { base[(int)Columns.Express] = value; }
        }

        public String TrackingIDRegex
        {
            get { return (string)base[(int)Columns.TrackingIDRegex]; }
            set { base[(int)Columns.TrackingIDRegex] = value; }
        }

        public byte TrackingIDVon
        {
            get { return base.GetByte((int)Columns.TrackingIDVon); }
            set { base[(int)Columns.TrackingIDVon] = value; }
        }

        public byte TrackingIDBis
        {
            get { return base.GetByte((int)Columns.TrackingIDBis); }
            set { base[(int)Columns.TrackingIDBis] = value; }
        }

        public byte Prioritaet
        {
            get { return base.GetByte((int)Columns.Prioritaet); }
            set { base[(int)Columns.Prioritaet] = value; }
        }

        public byte EtikettenDrucken
        {
            get { return base.GetByte((int)Columns.EtikettenDrucken); }
            set { base[(int)Columns.EtikettenDrucken] = value; }
        }

        public byte EtikettenStartRueckfrage
        {
            get { return base.GetByte((int)Columns.EtikettenStartRueckfrage); }
            set { base[(int)Columns.EtikettenStartRueckfrage] = value; }
        }

        public int EtikettenFormular
        {
            get { return base.GetInt32((int)Columns.EtikettenFormular); }
            set { base[(int)Columns.EtikettenFormular] = value; }
        }

        public byte VersandMailSenden
        {
            get { return base.GetByte((int)Columns.VersandMailSenden); }
            set { base[(int)Columns.VersandMailSenden] = value; }
        }

        public byte VersandSchnittstelle
        {
            get { return base.GetByte((int)Columns.VersandSchnittstelle); }
            set { base[(int)Columns.VersandSchnittstelle] = value; }
        }

        public String TrackingUrlTemplate
        {
            get { return (string)base[(int)Columns.TrackingUrlTemplate]; }
            set { base[(int)Columns.TrackingUrlTemplate] = value; }
        }

        public String AmazonCarrierCode
        {
            get { return (string)base[(int)Columns.AmazonCarrierCode]; }
            set { base[(int)Columns.AmazonCarrierCode] = value; }
        }

        public String EbayCarrierCode
        {
            get { return (string)base[(int)Columns.EbayCarrierCode]; }
            set { base[(int)Columns.EbayCarrierCode] = value; }
        }

        public int VersanddatenExportVorlage
        {
            get { return base.GetInt32((int)Columns.VersanddatenExportVorlage); }
            set { base[(int)Columns.VersanddatenExportVorlage] = value; }
        }

        public int VersanddatenImportVorlage
        {
            get { return base.GetInt32((int)Columns.VersanddatenImportVorlage); }
            set { base[(int)Columns.VersanddatenImportVorlage] = value; }
        }

        /// <summary>
        /// The nullable cast keeps a database NULL as null, and GetLogistiker only consults the
        /// provider number when it has a value.
        /// </summary>
        public int? Versanddienstleister
        {
            get { return (int?)base[(int)Columns.Versanddienstleister]; }
            set { base[(int)Columns.Versanddienstleister] = value; }
        }

        public bool AmazonPrime
        {
            get { return base.DecodeIntBool((int)Columns.AmazonPrime); }
            set { base[(int)Columns.AmazonPrime] = value; }
        }
        #endregion

        /// <summary>
        /// Registers every enum member, ID included; ID has no property in this class and is read
        /// through Id.
        /// </summary>
        protected override void RegisterColumns()
        {
            base.RegisterColumn((int)Columns.ID, "kVersandArt");
            base.RegisterColumn((int)Columns.Name, "cName");
            base.RegisterColumn((int)Columns.Price, "fPrice");
            base.RegisterColumn((int)Columns.Aktiv, "cAktiv");
            base.RegisterColumn((int)Columns.Inet, "cInet");
            base.RegisterColumn((int)Columns.ZahlungsInfo, "cZahlungsInfo");
            base.RegisterColumn((int)Columns.MwSt, "fMwSt");
            base.RegisterColumn((int)Columns.DruckText, "cDruckText");
            base.RegisterColumn((int)Columns.VKFreiAB, "fVKFreiAB");
            base.RegisterColumn((int)Columns.AuftragsText, "cAuftragsText");
            base.RegisterColumn((int)Columns.ZusatzGewicht, "fZusatzGewicht");
            base.RegisterColumn((int)Columns.EigeneVersandart, "nEigeneVersandart");
            base.RegisterColumn((int)Columns.MainVersandart, "kMainVersandart");
            base.RegisterColumn((int)Columns.VerwiegePflicht, "nVerwiegePflicht");
            base.RegisterColumn((int)Columns.TrackingIDEingabePflicht, "nTrackingIDEingabePflicht");
            base.RegisterColumn((int)Columns.Express, "nExpress");
            base.RegisterColumn((int)Columns.TrackingIDRegex, "cTrackingIDRegex");
            base.RegisterColumn((int)Columns.TrackingIDVon, "nTrackingIDVon");
            base.RegisterColumn((int)Columns.TrackingIDBis, "nTrackingIDBis");
            base.RegisterColumn((int)Columns.Prioritaet, "nPrioritaet");
            base.RegisterColumn((int)Columns.EtikettenDrucken, "nEtikettenDrucken");
            base.RegisterColumn((int)Columns.EtikettenStartRueckfrage, "nEtikettenStartRueckfrage");
            base.RegisterColumn((int)Columns.EtikettenFormular, "kEtikettenFormular");
            base.RegisterColumn((int)Columns.VersandMailSenden, "nVersandMailSenden");
            base.RegisterColumn((int)Columns.VersandSchnittstelle, "nVersandSchnittstelle");
            base.RegisterColumn((int)Columns.TrackingUrlTemplate, "cTrackingUrlTemplate");
            base.RegisterColumn((int)Columns.AmazonCarrierCode, "cAmazonCarrierCode");
            base.RegisterColumn((int)Columns.EbayCarrierCode, "cEbayCarrierCode");
            base.RegisterColumn((int)Columns.VersanddatenExportVorlage, "kVersanddatenExportVorlage");
            base.RegisterColumn((int)Columns.VersanddatenImportVorlage, "kVersanddatenImportVorlage");
            base.RegisterColumn((int)Columns.Versanddienstleister, "nVersanddienstleister");
            base.RegisterColumn((int)Columns.AmazonPrime, "nAmazonPrime");
        }

        /// <summary>
        /// Copies only the ID, name, own-method flag, main-method ID and active flag; all other
        /// columns are left out of the Versandart.
        /// </summary>
        public Versandart Convert()
        {
            var versandart = new Versandart();

            versandart.WawiId = this.Id;
            versandart.Name = this.Name;
            versandart.EigeneVersandart = this.EigeneVersandart;
            versandart.MainVersandart = this.MainVersandart;
            versandart.Aktiv = this.Aktiv;

            return versandart;
        }

        /// <summary>
        /// Returns the shipping-method row to use for an order, or null if a step outside the inner
        /// try blocks throws. It tries, in order, the weight tier for the destination region, then
        /// shopSettings.DefaultShipping, then a chain of database queries running from strict to
        /// unfiltered. Only an ID found through that query chain is written back to the settings.
        /// </summary>
        public static TVersandart GetDefaultShipping(DatabaseConnector wawi, Bestellung bestellung, ShopSettings shopSettings
            , DatabaseConnector unicorn, UShop shop)
        {
            try
            {
                // 0 means no method has been chosen yet; every later step runs only while id is
                // still 0.
                Int64 id = 0;

                // Total weight is quantity times the item's shipping weight, or its article weight
                // when the shipping weight is 0 or less. Example: 2 items with shipping weight 0
                // and article weight 1.5, plus 1 item with shipping weight 3, give 2*1.5 + 1*3 =
                // 6.0. If the loop fails partway, the weight summed so far is kept.
                Double gewicht = 0.0;
                try
                {
                    foreach (Artikel artikel in bestellung.Artikel)
                        gewicht += System.Convert.ToDouble(artikel.Menge) * ((artikel.VersandGewicht > 0) ? artikel.VersandGewicht : artikel.ArtikelGewicht);
                }
                catch (Exception exc1)
                {
                    Log.Warning(exc1);
                }

                // The destination is the delivery address's country when that whole chain is
                // non-null, otherwise the customer's address country, otherwise DE. If the
                // customer or its address is null, the exception is logged and land stays DE.
                Land land = Land.DE;
                try {
                    if (bestellung.Lieferanschrift != null
                        && bestellung.Lieferanschrift.Adresse != null
                        && bestellung.Lieferanschrift.Adresse.Land != null
                        )
                        land = bestellung.Lieferanschrift.Adresse.Land;
                    else
                        land = bestellung.Kunde.Adresse.Land ?? Land.DE;
                }
                catch (Exception exc)
                {
                    Log.Warning(exc);
                }

                // Five weight limits and five shipping-method IDs are filled from one region's
                // settings; the de prefix is reused for every region.
                Double de1Up = 0, de2Up = 0, de3Up = 0, de4Up = 0, de5Up = 0;
                Int64 de1 = 0, de2 = 0, de3 = 0, de4 = 0, de5 = 0;
                // Makes the first matching region the only one to assign the tiers. A country
                // matching DE, AU or CH by ISO code never reaches the Eu or Wo settings.
                Boolean regelSet = false;

                if (!regelSet && land.Iso2.Equals(Land.DE.Iso2))
                {
                    {
                        de1Up = shopSettings.DefaultShippingDe1UpTo;
                        de2Up = shopSettings.DefaultShippingDe2UpTo;
                        de3Up = shopSettings.DefaultShippingDe3UpTo;
                        de4Up = shopSettings.DefaultShippingDe4UpTo;
                        de5Up = shopSettings.DefaultShippingDe5UpTo;
                        de1 = shopSettings.DefaultShippingDe1;
                        de2 = shopSettings.DefaultShippingDe2;
                        de3 = shopSettings.DefaultShippingDe3;
                        de4 = shopSettings.DefaultShippingDe4;
                        de5 = shopSettings.DefaultShippingDe5;
                        regelSet = true;
                    }
                }
                if (!regelSet && land.Iso2.Equals(Land.AU.Iso2))
                {
                    {
                        de1Up = shopSettings.DefaultShippingAu1UpTo;
                        de2Up = shopSettings.DefaultShippingAu2UpTo;
                        de3Up = shopSettings.DefaultShippingAu3UpTo;
                        de4Up = shopSettings.DefaultShippingAu4UpTo;
                        de5Up = shopSettings.DefaultShippingAu5UpTo;
                        de1 = shopSettings.DefaultShippingAu1;
                        de2 = shopSettings.DefaultShippingAu2;
                        de3 = shopSettings.DefaultShippingAu3;
                        de4 = shopSettings.DefaultShippingAu4;
                        de5 = shopSettings.DefaultShippingAu5;
                        regelSet = true;
                    }
                }
                if (!regelSet && land.Iso2.Equals(Land.CH.Iso2))
                {
                    {
                        de1Up = shopSettings.DefaultShippingCh1UpTo;
                        de2Up = shopSettings.DefaultShippingCh2UpTo;
                        de3Up = shopSettings.DefaultShippingCh3UpTo;
                        de4Up = shopSettings.DefaultShippingCh4UpTo;
                        de5Up = shopSettings.DefaultShippingCh5UpTo;
                        de1 = shopSettings.DefaultShippingCh1;
                        de2 = shopSettings.DefaultShippingCh2;
                        de3 = shopSettings.DefaultShippingCh3;
                        de4 = shopSettings.DefaultShippingCh4;
                        de5 = shopSettings.DefaultShippingCh5;
                        regelSet = true;
                    }
                }

                // Any other EU country uses the Eu tiers.
                if (!regelSet && land.Eu)
                {
                    {
                        de1Up = shopSettings.DefaultShippingEu1UpTo;
                        de2Up = shopSettings.DefaultShippingEu2UpTo;
                        de3Up = shopSettings.DefaultShippingEu3UpTo;
                        de4Up = shopSettings.DefaultShippingEu4UpTo;
                        de5Up = shopSettings.DefaultShippingEu5UpTo;
                        de1 = shopSettings.DefaultShippingEu1;
                        de2 = shopSettings.DefaultShippingEu2;
                        de3 = shopSettings.DefaultShippingEu3;
                        de4 = shopSettings.DefaultShippingEu4;
                        de5 = shopSettings.DefaultShippingEu5;
                        regelSet = true;
                    }
                }

                // Together with the Eu check this covers every remaining country, so after this
                // block a rule set has always been chosen.
                if (!regelSet && !land.Eu)
                {
                    {
                        de1Up = shopSettings.DefaultShippingWo1UpTo;
                        de2Up = shopSettings.DefaultShippingWo2UpTo;
                        de3Up = shopSettings.DefaultShippingWo3UpTo;
                        de4Up = shopSettings.DefaultShippingWo4UpTo;
                        de5Up = shopSettings.DefaultShippingWo5UpTo;
                        de1 = shopSettings.DefaultShippingWo1;
                        de2 = shopSettings.DefaultShippingWo2;
                        de3 = shopSettings.DefaultShippingWo3;
                        de4 = shopSettings.DefaultShippingWo4;
                        de5 = shopSettings.DefaultShippingWo5;
                        regelSet = true;
                    }
                }

                if (regelSet)
                {
                    // The first tier, in order 1 to 5, with a non-zero ID and a limit at least the
                    // total weight wins. Example: weight 3.5, tier 1 up to 2, tier 2 up to 5 with
                    // ID 11 gives ID 11. A tier whose ID is 0 is skipped even if its limit fits,
                    // and the tiers are not sorted by limit.
                    if (id == 0 && de1 > 0 && gewicht <= de1Up)
                        id = de1;
                    if (id == 0 && de2 > 0 && gewicht <= de2Up)
                        id = de2;
                    if (id == 0 && de3 > 0 && gewicht <= de3Up)
                        id = de3;
                    if (id == 0 && de4 > 0 && gewicht <= de4Up)
                        id = de4;
                    if (id == 0 && de5 > 0 && gewicht <= de5Up)
                        id = de5;
                }

                // When no tier matched, the shop's configured default shipping method is used, if
                // one is set.
                if (id == 0)
                    id = shopSettings.DefaultShipping;

                // Marks that the ID comes from the database fallback below; this decides whether
                // the settings are updated at the end.
                bool regelneu = false;
                if (id == 0)
                {
                    regelneu = true;
                    TVersandart v = null;
                    try
                    {
                        // The strictest query asks for an active row that is an own shipping
                        // method with main ID 0, has a tracking URL template, and has at least one
                        // marketplace carrier code. The "AND (" and the ")" after the eBay
                        // condition group the two carrier-code tests, so the OR stays inside the
                        // parentheses.
                        v = wawi.Select<TVersandart>()
                            .Where(Columns.Aktiv, "Y")
                            .Where(Columns.EigeneVersandart, "1")
                            .Where(Columns.MainVersandart, "0")
                            .WhereRaw("AND", Columns.TrackingUrlTemplate, "is not null")
                            .WhereRaw("AND (", Columns.AmazonCarrierCode, "is not null")
                              .WhereRaw("OR", Columns.EbayCarrierCode, "is not null)")
                            .ExecuteFirst();
                    }
                    catch (Exception exc)
                    {
                        // A failed query is only logged; v stays null and the next, looser query
                        // runs.
                        Log.Warning(exc);
                    }
                    if (v != null)
                        id = v.Id;
                }

                if (id == 0)
                {
                    TVersandart v = null;
                    try
                    {
                        // Same as the previous query but without requiring a tracking URL
                        // template.
                        v = wawi.Select<TVersandart>()
                            .Where(Columns.Aktiv, "Y")
                            .Where(Columns.EigeneVersandart, "1")
                            .Where(Columns.MainVersandart, "0")
                            .WhereRaw("AND (", Columns.AmazonCarrierCode, "is not null")
                              .WhereRaw("OR", Columns.EbayCarrierCode, "is not null)")
                            .ExecuteFirst();
                    }
                    catch (Exception exc)
                    {
                        Log.Warning(exc);
                    }
                    if (v != null)
                        id = v.Id;
                }

                if (id == 0)
                {
                    TVersandart v = null;
                    try
                    {
                        // Drops the carrier-code requirement.
                        v = wawi.Select<TVersandart>()
                            .Where(Columns.Aktiv, "Y")
                            .Where(Columns.EigeneVersandart, "1")
                            .Where(Columns.MainVersandart, "0")
                            .ExecuteFirst();
                    }
                    catch (Exception exc)
                    {
                        Log.Warning(exc);
                    }
                    if (v != null)
                        id = v.Id;
                }

                if (id == 0)
                {
                    TVersandart v = null;
                    try
                    {
                        // Drops the main-method condition, so rows with a non-zero kMainVersandart
                        // may be returned.
                        v = wawi.Select<TVersandart>()
                            .Where(Columns.Aktiv, "Y")
                            .Where(Columns.EigeneVersandart, "1")
                            .ExecuteFirst();
                    }
                    catch (Exception exc)
                    {
                        Log.Warning(exc);
                    }
                    if (v != null)
                        id = v.Id;
                }

                if (id == 0)
                {
                    TVersandart v = null;
                    try
                    {
                        // Only requires the row to be active.
                        v = wawi.Select<TVersandart>()
                            .Where(Columns.Aktiv, "Y")
                            .ExecuteFirst();
                    }
                    catch (Exception exc)
                    {
                        Log.Warning(exc);
                    }
                    if (v != null)
                        id = v.Id;
                }

                if (id == 0)
                {
                    TVersandart v = null;
                    try
                    {
                        // Unfiltered: takes the first row of the table, active or not.
                        v = wawi.Select<TVersandart>()
                            .ExecuteFirst();
                    }
                    catch (Exception exc)
                    {
                        Log.Warning(exc);
                    }
                    if (v != null)
                        id = v.Id;
                }

                // Stores the found ID as the shop's default under the Core settings, so later
                // calls stop at the DefaultShipping step instead of querying. This branch is only
                // reached when DefaultShipping was 0, so the comparison amounts to id being
                // non-zero; nothing is saved when every query came up empty.
                if (regelneu && id != shopSettings.DefaultShipping)
                {
                    shopSettings.DefaultShipping = id;
                    SettingsConnector.SaveSettings(unicorn, "Core", shop, shopSettings, true);
                }

                // Loads the full row for the chosen ID; this query has no try of its own, so a
                // failure here ends in the outer catch and a null result.
                return wawi.Select<TVersandart>()
                    .Where(Columns.ID, id)
                    .ExecuteFirst();
            }
            catch (Exception ex)
            {
                // Any other failure, such as null shop settings, is logged and turned into a null
                // result.
                Log.Warning(ex);
                return null;
            }
        }

        /// <summary>
        /// Caches the carrier resolved for this row; GetLogistiker sets it only on success, so a
        /// null result is looked up again on the next call.
        /// </summary>
        private ILogistiker logistiker = null;

        /// <summary>
        /// Logistiker anhand der Carrier-Codes, des Versanddienstleisters, der Tracking-URL oder des Namens zurückgeben
        /// </summary>
        /// <param name="uShop">Shop</param>
        /// <returns>Logistiker</returns>
        public ILogistiker GetLogistiker(UShop uShop)
        {
            // The cached carrier is reused only when its Name has content; otherwise resolution
            // runs again and may replace it.
            if (logistiker != null && logistiker.Name.HasContent())
                return logistiker;

            // Tries the Amazon carrier code first and then the eBay one, both through
            // LogistikerUtils with the shop.
            ILogistiker l = LogistikerUtils.GetLogistiker(uShop, this.AmazonCarrierCode);
            if (l == null)
                l = LogistikerUtils.GetLogistiker(uShop, this.EbayCarrierCode);

            if (l != null)
            {
                logistiker = l;
                return logistiker;
            }

            if (this.Versanddienstleister != null)
            {
                // Provider numbers 0 and 1 both map to DHL, 2 to DPD, 3 to Hermes and 4 to
                // DeutschePost. Any other number leaves l null and falls through to the URL and
                // name lookups.
                switch (this.Versanddienstleister)
                {
                    case 0:
                    case 1:
                        l = new DHL();
                        break;
                    case 2:
                        l = new DPD();
                        break;
                    case 3:
                        l = new Hermes();
                        break;
                    case 4:
                        l = new DeutschePost();
                        break;
                    default:
                        break;
                }
                if (l != null)
                {
                    logistiker = l;
                    return logistiker;
                }
            }

            // As a last resort, matches on the tracking URL template and then on the
            // shipping-method name.
            l = LogistikerUtils.GetLogistiker(uShop, this.TrackingUrlTemplate);
            if (l == null)
                l = LogistikerUtils.GetLogistiker(uShop, this.Name);

            if (l != null)
            {
                logistiker = l;
                return logistiker;
            }

            // No source matched, and nothing is cached.
            return null;
        }
    }
}
