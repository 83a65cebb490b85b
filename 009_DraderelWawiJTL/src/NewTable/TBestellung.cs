/*
 * Maps rows of the tBestellung order table onto typed properties and turns them into Bestellung
 * objects. Each property reads or writes a row slot by position, and RegisterColumns ties the same
 * positions to SQL column names, so the Columns enum order, the property indices and the
 * registrations must agree. The static helpers query through a DatabaseConnector. GetNonSent
 * filters by the delivery flag, GetBestellung loads by order key, and GetByShopId searches by the
 * shop's order number in several key forms. Both lookups fall back to
 * TBestellungAlt.GetNewWawiOrderId to turn a key into a different order ID. ToBestellung(wawi)
 * builds the domain object, then adds customer, delivery address and payment type from other
 * tables.
 */
using System;
using System.Collections.Generic;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Utils;
using TZahlungsart = Draderel.Wawi.JTL.Table.TZahlungsart;

namespace Draderel.Wawi.JTL.NewTable
{
    /// <summary>
    /// Typed row of tBestellung; instances come from wawi.Select&lt;TBestellung&gt;() or are
    /// created directly, as GetBestellung does with only Id set.
    /// </summary>
    public sealed class TBestellung : WawiTable
    {
        /// <summary>
        /// Hands the Columns enum type to WawiTable so the base knows this table's column
        /// positions; RegisterColumns supplies their SQL names.
        /// </summary>
        public TBestellung() : base(typeof(Columns))
        {
        }

        /// <summary>
        /// Ordinals are the slot positions used by the properties below: ID is 0,
        /// Rechnung_kRechnung 1, and so on up to RueckhalteGrund at 61. Adding or moving a member
        /// shifts every later position, and the literal indices in the properties would then point
        /// at the wrong column.
        /// </summary>
        public enum Columns
        {
            /// <summary>
            /// Position 0 is the order key, registered as kBestellung; it has no property here and
            /// is reached through the inherited Id used in GetBestellung and ToBestellung.
            /// </summary>
            ID,

            Rechnung_kRechnung,
            Benutzer_kBenutzer,
            Adresse_kAdresse,
            Text_kText,
            Kunde_kKunde,
            BestellNr,
            Type,
            Anmerkung,
            Erstellt,
            Zahlungsziel,
            VersandArt_kVersandArt,
            VersandBruttoPreis,
            Rabatt,
            InetBestellung,
            VersandInfo,
            Versandt,
            IdentCode,
            Beschreibung,
            Inet,
            Lieferdatum,
            BestellHinweis,
            Erloeskonto,
            Waehrung,
            Faktor,
            Shop,
            Firma,
            Logistik,
            Platform,
            Sprache,
            Gutschein,
            Gedruckt,
            MailVersandt,
            InetBestellNr,
            ZahlungsArt,
            LieferAdresse,
            RechnungsAdresse,
            IGL,
            UStFrei,
            Status,
            VersandMail,
            ZahlungsMail,
            UserName,
            Verwendungszweck,
            Skonto,
            Color,
            Storno,
            ModulID,
            ZahlungsTyp,
            HatUpload,
            ZusatzGewicht,
            KomplettAusgeliefert,
            Bezahlt,
            SplitBestellung,
            PUIZahlungsdaten,
            Prio,
            VersandlandISO,
            UstId,
            Premium,
            VersandlandWaehrung,
            VersandlandWaehrungFaktor,
            RueckhalteGrund
        }

        /// <summary>
        /// Flags the key column as auto-incrementing for the base table logic; TBestellungEckDaten
        /// uses the same kBestellung key name but does not override this.
        /// </summary>
        public override bool AutoIncrement => true;

        public override string TableName => "tBestellung";

        /// <summary>
        /// Each property uses a literal index equal to its enum ordinal; integer columns are read
        /// through GetInt32, while every setter stores the value through the indexer as given.
        /// </summary>
        public int Rechnung_kRechnung
        {
            get { return GetInt32(1); }
            set { this[1] = value; }
        }

        public int Benutzer_kBenutzer
        {
            get { return GetInt32(2); }
            set { this[2] = value; }
        }

        public int Adresse_kAdresse
        {
            get { return GetInt32(3); }
            set { this[3] = value; }
        }

        public int Text_kText
        {
            get { return GetInt32(4); }
            set { this[4] = value; }
        }

        public int Kunde_kKunde
        {
            get { return GetInt32(5); }
            set { this[5] = value; }
        }

        public string BestellNr
        {
            get { return (string) this[6]; }
            set { this[6] = value; }
        }

        public string Type
        {
            get { return (string) this[7]; }
            set { this[7] = value; }
        }

        public string Anmerkung
        {
            get { return (string) this[8]; }
            set { this[8] = value; }
        }

        /// <summary>
        /// Date columns are typed DateTime?, so the property can carry null for a row without this
        /// date.
        /// </summary>
        public DateTime? Erstellt
        {
            get { return (DateTime?) this[9]; }
            set { this[9] = value; }
        }

        public int Zahlungsziel
        {
            get { return GetInt32(10); }
            set { this[10] = value; }
        }

        public int VersandArt_kVersandArt
        {
            get { return GetInt32(11); }
            set { this[11] = value; }
        }

        /// <summary>
        /// Money and factor columns such as this one are read through GetDecimal.
        /// </summary>
        public decimal VersandBruttoPreis
        {
            get { return GetDecimal(12); }
            set { this[12] = value; }
        }

        public decimal Rabatt
        {
            get { return GetDecimal(13); }
            set { this[13] = value; }
        }

        public int InetBestellung
        {
            get { return GetInt32(14); }
            set { this[14] = value; }
        }

        public string VersandInfo
        {
            get { return (string) this[15]; }
            set { this[15] = value; }
        }

        public DateTime? Versandt
        {
            get { return (DateTime?) this[16]; }
            set { this[16] = value; }
        }

        public string IdentCode
        {
            get { return (string) this[17]; }
            set { this[17] = value; }
        }

        public string Beschreibung
        {
            get { return (string) this[18]; }
            set { this[18] = value; }
        }

        public string Inet
        {
            get { return (string) this[19]; }
            set { this[19] = value; }
        }

        public DateTime? Lieferdatum
        {
            get { return (DateTime?) this[20]; }
            set { this[20] = value; }
        }

        public int BestellHinweis
        {
            get { return GetInt32(21); }
            set { this[21] = value; }
        }

        public string Erloeskonto
        {
            get { return (string) this[22]; }
            set { this[22] = value; }
        }

        public string Waehrung
        {
            get { return (string) this[23]; }
            set { this[23] = value; }
        }

        public decimal Faktor
        {
            get { return GetDecimal(24); }
            set { this[24] = value; }
        }

        public int Shop
        {
            get { return GetInt32(25); }
            set { this[25] = value; }
        }

        public int Firma
        {
            get { return GetInt32(26); }
            set { this[26] = value; }
        }

        public int Logistik
        {
            get { return GetInt32(27); }
            set { this[27] = value; }
        }

        /// <summary>
        /// Platform is typed as a byte and read through GetByte, so the property only carries
        /// values from 0 to 255.
        /// </summary>
        public byte Platform
        {
            get { return GetByte(28); }
            set { this[28] = value; }
        }

        public int Sprache
        {
            get { return GetInt32(29); }
            set { this[29] = value; }
        }

        public decimal Gutschein
        {
            get { return GetDecimal(30); }
            set { this[30] = value; }
        }

        public DateTime? Gedruckt
        {
            get { return (DateTime?) this[31]; }
            set { this[31] = value; }
        }

        public DateTime? MailVersandt
        {
            get { return (DateTime?) this[32]; }
            set { this[32] = value; }
        }

        /// <summary>
        /// Holds the shop-side order number; GetByShopId searches this column, and ToBestellung
        /// copies it into Bestellung.ShopId.
        /// </summary>
        public string InetBestellNr
        {
            get { return (string) this[33]; }
            set { this[33] = value; }
        }

        public int ZahlungsArt
        {
            get { return GetInt32(34); }
            set { this[34] = value; }
        }

        public int LieferAdresse
        {
            get { return GetInt32(35); }
            set { this[35] = value; }
        }

        public int RechnungsAdresse
        {
            get { return GetInt32(36); }
            set { this[36] = value; }
        }

        public byte IGL
        {
            get { return GetByte(37); }
            set { this[37] = value; }
        }

        public byte UStFrei
        {
            get { return GetByte(38); }
            set { this[38] = value; }
        }

        public string Status
        {
            get { return (string) this[39]; }
            set { this[39] = value; }
        }

        public DateTime? VersandMail
        {
            get { return (DateTime?) this[40]; }
            set { this[40] = value; }
        }

        public DateTime? ZahlungsMail
        {
            get { return (DateTime?) this[41]; }
            set { this[41] = value; }
        }

        public string UserName
        {
            get { return (string) this[42]; }
            set { this[42] = value; }
        }

        public string Verwendungszweck
        {
            get { return (string) this[43]; }
            set { this[43] = value; }
        }

        public decimal Skonto
        {
            get { return GetDecimal(44); }
            set { this[44] = value; }
        }

        public int Color
        {
            get { return GetInt32(45); }
            set { this[45] = value; }
        }

        public byte Storno
        {
            get { return GetByte(46); }
            set { this[46] = value; }
        }

        public string ModulID
        {
            get { return (string) this[47]; }
            set { this[47] = value; }
        }

        public int ZahlungsTyp
        {
            get { return GetInt32(48); }
            set { this[48] = value; }
        }

        public int HatUpload
        {
            get { return GetInt32(49); }
            set { this[49] = value; }
        }

        public decimal ZusatzGewicht
        {
            get { return GetDecimal(50); }
            set { this[50] = value; }
        }

        /// <summary>
        /// Unlike most columns, this flag is converted between bool and the stored value by
        /// DecodeIntBool and EncodeIntBool; GetNonSent filters on it.
        /// </summary>
        public bool KomplettAusgeliefert
        {
            get { return DecodeIntBool(51); }
            set { EncodeIntBool(51, value); }
        }

        public DateTime? Bezahlt
        {
            get { return (DateTime?) this[52]; }
            set { this[52] = value; }
        }

        public int SplitBestellung
        {
            get { return GetInt32(53); }
            set { this[53] = value; }
        }

        public string PUIZahlungsdaten
        {
            get { return (string) this[54]; }
            set { this[54] = value; }
        }

        public byte Prio
        {
            get { return GetByte(55); }
            set { this[55] = value; }
        }

        public string VersandlandISO
        {
            get { return (string) this[56]; }
            set { this[56] = value; }
        }

        public string UstId
        {
            get { return (string) this[57]; }
            set { this[57] = value; }
        }

        /// <summary>
        /// Uses the same bool conversion helpers as KomplettAusgeliefert, at its own position 58.
        /// </summary>
        public bool Premium
        {
            get { return DecodeIntBool(58); }
            set { EncodeIntBool(58, value); }
        }

        public string VersandlandWaehrung
        {
            get { return (string) this[59]; }
            set { this[59] = value; }
        }

        public decimal VersandlandWaehrungFaktor
        {
            get { return GetDecimal(60); }
            set { this[60] = value; }
        }

        /// <summary>
        /// Last slot, position 61; a new column would take position 62 in the enum, the property
        /// and the registration alike.
        /// </summary>
        public int RueckhalteGrund
        {
            get { return GetInt32(61); }
            set { this[61] = value; }
        }

        /// <summary>
        /// Binds each enum ordinal to its SQL column name in tBestellung; the mapping is positional
        /// and each Columns member is registered here once.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn((int) Columns.ID, "kBestellung");
            RegisterColumn((int) Columns.Rechnung_kRechnung, "tRechnung_kRechnung");
            RegisterColumn((int) Columns.Benutzer_kBenutzer, "tBenutzer_kBenutzer");
            RegisterColumn((int) Columns.Adresse_kAdresse, "tAdresse_kAdresse");
            RegisterColumn((int) Columns.Text_kText, "tText_kText");
            RegisterColumn((int) Columns.Kunde_kKunde, "tKunde_kKunde");
            RegisterColumn((int) Columns.BestellNr, "cBestellNr");
            RegisterColumn((int) Columns.Type, "cType");
            RegisterColumn((int) Columns.Anmerkung, "cAnmerkung");
            RegisterColumn((int) Columns.Erstellt, "dErstellt");
            RegisterColumn((int) Columns.Zahlungsziel, "nZahlungsziel");
            RegisterColumn((int) Columns.VersandArt_kVersandArt, "tVersandArt_kVersandArt");
            RegisterColumn((int) Columns.VersandBruttoPreis, "fVersandBruttoPreis");
            RegisterColumn((int) Columns.Rabatt, "fRabatt");
            RegisterColumn((int) Columns.InetBestellung, "kInetBestellung");
            RegisterColumn((int) Columns.VersandInfo, "cVersandInfo");
            RegisterColumn((int) Columns.Versandt, "dVersandt");
            RegisterColumn((int) Columns.IdentCode, "cIdentCode");
            RegisterColumn((int) Columns.Beschreibung, "cBeschreibung");
            RegisterColumn((int) Columns.Inet, "cInet");
            RegisterColumn((int) Columns.Lieferdatum, "dLieferdatum");
            RegisterColumn((int) Columns.BestellHinweis, "kBestellHinweis");
            RegisterColumn((int) Columns.Erloeskonto, "cErloeskonto");
            RegisterColumn((int) Columns.Waehrung, "cWaehrung");
            RegisterColumn((int) Columns.Faktor, "fFaktor");
            RegisterColumn((int) Columns.Shop, "kShop");
            RegisterColumn((int) Columns.Firma, "kFirma");
            RegisterColumn((int) Columns.Logistik, "kLogistik");
            RegisterColumn((int) Columns.Platform, "nPlatform");
            RegisterColumn((int) Columns.Sprache, "kSprache");
            RegisterColumn((int) Columns.Gutschein, "fGutschein");
            RegisterColumn((int) Columns.Gedruckt, "dGedruckt");
            RegisterColumn((int) Columns.MailVersandt, "dMailVersandt");
            RegisterColumn((int) Columns.InetBestellNr, "cInetBestellNr");
            RegisterColumn((int) Columns.ZahlungsArt, "kZahlungsArt");
            RegisterColumn((int) Columns.LieferAdresse, "kLieferAdresse");
            RegisterColumn((int) Columns.RechnungsAdresse, "kRechnungsAdresse");
            RegisterColumn((int) Columns.IGL, "nIGL");
            RegisterColumn((int) Columns.UStFrei, "nUStFrei");
            RegisterColumn((int) Columns.Status, "cStatus");
            RegisterColumn((int) Columns.VersandMail, "dVersandMail");
            RegisterColumn((int) Columns.ZahlungsMail, "dZahlungsMail");
            RegisterColumn((int) Columns.UserName, "cUserName");
            RegisterColumn((int) Columns.Verwendungszweck, "cVerwendungszweck");
            RegisterColumn((int) Columns.Skonto, "fSkonto");
            RegisterColumn((int) Columns.Color, "kColor");
            RegisterColumn((int) Columns.Storno, "nStorno");
            RegisterColumn((int) Columns.ModulID, "cModulID");
            RegisterColumn((int) Columns.ZahlungsTyp, "nZahlungsTyp");
            RegisterColumn((int) Columns.HatUpload, "nHatUpload");
            RegisterColumn((int) Columns.ZusatzGewicht, "fZusatzGewicht");
            RegisterColumn((int) Columns.KomplettAusgeliefert, "nKomplettAusgeliefert");
            RegisterColumn((int) Columns.Bezahlt, "dBezahlt");
            RegisterColumn((int) Columns.SplitBestellung, "kSplitBestellung");
            RegisterColumn((int) Columns.PUIZahlungsdaten, "cPUIZahlungsdaten");
            RegisterColumn((int) Columns.Prio, "nPrio");
            RegisterColumn((int) Columns.VersandlandISO, "cVersandlandISO");
            RegisterColumn((int) Columns.UstId, "cUstId");
            RegisterColumn((int) Columns.Premium, "nPremium");
            RegisterColumn((int) Columns.VersandlandWaehrung, "cVersandlandWaehrung");
            RegisterColumn((int) Columns.VersandlandWaehrungFaktor, "fVersandlandWaehrungFaktor");
            RegisterColumn((int) Columns.RueckhalteGrund, "kRueckhalteGrund");
        }

        /// <summary>
        /// Returns the orders whose KomplettAusgeliefert column matches false in the query, as a
        /// list of table rows.
        /// </summary>
        public static List<TBestellung> GetNonSent(DatabaseConnector wawi)
        {
            return wawi.Select<TBestellung>().Where(Columns.KomplettAusgeliefert, false).Execute();
        }

        /// <summary>
        /// Loads an order by its Wawi key and converts it. If the direct lookup finds nothing, it
        /// tries a replacement key from TBestellungAlt.
        /// </summary>
        public static Bestellung GetBestellung(DatabaseConnector wawi, long wawiId)
        {
            var b = wawi.Select<TBestellung>().Where(Columns.ID, wawiId).ExecuteFirst();

            if (b != null)
            {
                return b.ToBestellung(wawi);
            }

            // Any exception from the replacement lookup or the second select is ignored, and the
            // method carries on to the result below.
            try
            {
                var newId = TBestellungAlt.GetNewWawiOrderId(wawi, wawiId);

                // Only a positive ID counts as a replacement; zero or a negative result leaves b
                // null.
                if (newId > 0)
                {
                    b = wawi.Select<TBestellung>().Where(Columns.ID, newId).ExecuteFirst();
                }
            }
            catch
            {
            }

            if (b != null)
            {
                return b.ToBestellung(wawi);
            }

            // When neither key yields a row, a blank TBestellung carrying only the requested Id is
            // converted. The caller still gets a Bestellung with WawiId set, and the customer,
            // address and payment lookups in ToBestellung(wawi) still run.
            return new TBestellung() {Id = wawiId}.ToBestellung(wawi);
        }

        /// <summary>
        /// Finds the tBestellung row for a shop order by matching InetBestellNr against several key
        /// forms, returning the first hit or null when none of them matches.
        /// </summary>
        public static TBestellung GetByShopId(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop,
            Bestellung bestellung)
        {
            // Shop settings loaded from the unicorn database decide which key form is tried first.
            var settings = SettingsConnector.LoadSettings(unicorn, shop, false);

            var usePlatformOrderId = settings.UseMarketplaceOrderId;
            var isDefaultStrategy =
                settings.UseMarketplaceOrderIdStrategy == ShopSettings.UseMarketplaceOrderIdStrategyEnum.Default;

            // Suche die Wawi-Bestellung mit Id+Platform.
            string inetbestellnr;
            // The default strategy keys an order as shop order ID, a space and the marketplace,
            // e.g. ShopId 4711 on marketplace M gives "4711 M"; any other strategy uses the bare
            // ShopId.
            if (isDefaultStrategy)
            {
                inetbestellnr = bestellung.ShopId + " " + bestellung.Shop.Marketplace;
            }
            else
            {
                inetbestellnr = bestellung.ShopId;
            }

            // ExecuteFirst returns null when no row has this InetBestellNr, which sends the search
            // on to the fallback below.
            var tBestellung = wawi.Select<TBestellung>().Where(Columns.InetBestellNr, inetbestellnr).ExecuteFirst();

            if (tBestellung != null)
            {
                return tBestellung;
            }

            // Each stage also asks TBestellungAlt.GetNewWawiOrderId for an order ID under the same
            // key and, when it is positive, reloads by ID. Exceptions there are ignored so the
            // next stage still runs.
            try
            {
                var newId = TBestellungAlt.GetNewWawiOrderId(wawi, inetbestellnr);
                if (newId > 0)
                {
                    tBestellung = wawi.Select<TBestellung>().Where(Columns.ID, newId).ExecuteFirst();
                    if (tBestellung != null)
                    {
                        return tBestellung;
                    }
                }
            }
            catch
            {
            }


            if (usePlatformOrderId)
            {
                if (isDefaultStrategy)
                {
                    inetbestellnr = bestellung.ShopId + " " + bestellung.Shop.Marketplace;
                }
                else
                {
                    inetbestellnr = bestellung.ShopId;
                }
            }
            else
            {
                if (isDefaultStrategy)
                {
                    inetbestellnr = bestellung.ShopId + " " + bestellung.Shop.Marketplace;
                }
                else
                {
                    inetbestellnr = bestellung.ShopId;
                }
            }

            tBestellung = wawi.Select<TBestellung>().Where(Columns.InetBestellNr, inetbestellnr).ExecuteFirst();

            if (tBestellung != null)
            {
                return tBestellung;
            }

            try
            {
                var newId = TBestellungAlt.GetNewWawiOrderId(wawi, inetbestellnr);
                if (newId > 0)
                {
                    tBestellung = wawi.Select<TBestellung>().Where(Columns.ID, newId).ExecuteFirst();
                    if (tBestellung != null)
                    {
                        return tBestellung;
                    }
                }
            }
            catch
            {
            }

            // Suche mit ShopId
            inetbestellnr = bestellung.ShopId;

            // Regardless of settings, the bare ShopId is tried next, which finds orders stored
            // without the marketplace suffix.
            tBestellung = wawi.Select<TBestellung>().Where(Columns.InetBestellNr, inetbestellnr).ExecuteFirst();

            if (tBestellung != null)
            {
                return tBestellung;
            }

            try
            {
                var newId = TBestellungAlt.GetNewWawiOrderId(wawi, inetbestellnr);
                if (newId > 0)
                {
                    tBestellung = wawi.Select<TBestellung>().Where(Columns.ID, newId).ExecuteFirst();
                    if (tBestellung != null)
                    {
                        return tBestellung;
                    }
                }
            }
            catch
            {
            }

            // Suche mit ShopId und Marktplatz
            inetbestellnr = bestellung.ShopId + " " + bestellung.Shop.Marketplace;

            // The last form is ShopId, a space and the marketplace, which finds the
            // default-strategy key when the settings chose the bare form.
            tBestellung = wawi.Select<TBestellung>().Where(Columns.InetBestellNr, inetbestellnr).ExecuteFirst();

            if (tBestellung != null)
            {
                return tBestellung;
            }

            try
            {
                var newId = TBestellungAlt.GetNewWawiOrderId(wawi, inetbestellnr);
                if (newId > 0)
                {
                    tBestellung = wawi.Select<TBestellung>().Where(Columns.ID, newId).ExecuteFirst();
                    if (tBestellung != null)
                    {
                        return tBestellung;
                    }
                }
            }
            catch
            {
            }

            // Null tells the caller that no stored order matches any of the key forms.
            return null;
        }

        /// <summary>
        /// Copies only this row's own fields into a new Bestellung, translating the currency ISO
        /// code through WaehrungsUtil.MapFromIso; customer, address and payment type stay unset.
        /// </summary>
        public Bestellung ToBestellung()
        {
            return new Bestellung
            {
                WawiId = Id,
                Waehrung = WaehrungsUtil.MapFromIso(Waehrung),
                Versandkosten = VersandBruttoPreis,
                Bestelldatum = Erstellt,
                Lieferdatum = Lieferdatum,
                Händlerbemerkung = Anmerkung,
                ShopId = InetBestellNr
            };
        }

        /// <summary>
        /// Calls ToBestellung() first because GetKunde and GetAnschrift are handed that partly
        /// filled Bestellung. The payment type is then resolved from this row's ZahlungsArt key
        /// through the aliased Table.TZahlungsart.
        /// </summary>
        public Bestellung ToBestellung(DatabaseConnector wawi)
        {
            var b = ToBestellung();

            b.Kunde = TRechnungsadresse.GetKunde(wawi, b);
            b.Lieferanschrift = TLieferadresse.GetAnschrift(wawi, b);
            b.Zahlungsart = TZahlungsart.GetZahlungsart(wawi, ZahlungsArt);

            return b;
        }
    }
}
