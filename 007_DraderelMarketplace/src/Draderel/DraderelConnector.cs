/*
 * Builds licence billing orders from a MySQL database whose access data comes from the shop
 * settings; the article, category and assertion members throw NotImplementedException. OnCreate or
 * the object overload of ValidateCredentials fills the shared connectionString field, and both the
 * Bestellungen getter and the credential test open their connections with it. The getter first
 * loads a customer-to-payment-type map from tZahlart, then walks rechnungsdaten and builds at most
 * one order per customer row for the current calendar quarter. Each order holds either a setup fee
 * with prorated licence lines or a full-quarter licence line, plus lines for every active add-on
 * option found by a parameterised tLicence query on a second connection. Partial months are priced
 * through GetFirstPrice, and every line amount is grossed up by CalcBrutto with a tax rate chosen
 * from the delivery country and VAT id, while rows that throw are logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Draderel.Interface;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Utils;
using Draderel.Utils;
using MySql.Data.MySqlClient;
using System.Data;
using Draderel.Interface.Exceptions;

namespace Draderel.Marketplace
{
    /// <summary>
    /// Der Draderel Connector hat die Aufgabe Bestellungen aus draderel aus der draderel FullVersion für draderel Marketplace abzurufen
    /// Genauer gesagt wird über diesen Connector die draderel FullVersion abgefragt um aus den Lizenzdaten die Bestellung
    /// zu erstellen
    /// </summary>
    public class DraderelConnector : MarketplaceConnector
    {
        /// <summary>
        /// Connection string for the licence database, in the SERVER/DATABASE/UID/PASSWORD form.
        /// OnCreate fills it from the stored shop settings, and the object overload of
        /// ValidateCredentials overwrites it with whatever values it was given before testing them.
        /// A later read of Bestellungen on the same instance therefore uses the last validated
        /// values. Bestellungen builds a MySqlConnection from it twice per call, plus once for
        /// every customer row that reaches the tLicence query.
        /// </summary>
        private String connectionString;

        /// <summary>
        /// Maps a discount code to a factor that multiplies the monthly licence net price in
        /// Bestellungen. Lookup uses the default string comparer, so the code must match exactly,
        /// including case. The single entry has the factor 0.5, so a multi-marketplace price of
        /// 49.99 becomes 24.995 before tax, with no rounding at that point. The factor reaches only
        /// the licence lines: the setup fee uses its own fixed amounts, and the option blocks
        /// reassign price to 9.99 before building their lines.
        /// </summary>
        private readonly Dictionary<string, decimal> rabattCodes = new Dictionary<string, decimal>() {
            { "9fks2gzv86fe", (decimal)0.5 }
};

        /// <summary>
        /// Registers the connector as "Draderel" with Features.Bestellungen only. The article and
        /// category members below throw NotImplementedException.
        /// </summary>
        public DraderelConnector(UShop shop) : base(shop, "Draderel", Features.Bestellungen)
        {
        }

        /// <summary>
        /// Runs the base setup first, then reads this shop's stored access settings to build
        /// connectionString. Apart from ValidateCredentials, nothing else in the class sets that
        /// field, so Bestellungen depends on one of the two having run on this instance.
        /// </summary>
        public override void OnCreate()
        {
            base.OnCreate();

            // LoadSettings returns generic settings, which To<> converts into the shop-specific
            // settings type; that object's Access block is then converted into the access type
            // that carries server, database, user and password. If either conversion yields null,
            // the member access on the next step throws and OnCreate fails with it.
            Common.Settings.Access.DraderelAccess access = unicorn.LoadSettings(Shop, false).To<Common.Settings.Shops.DraderelShopSettings>().Access.To<Common.Settings.Access.DraderelAccess>();

            // The four values are placed into the string verbatim. For example, server db1,
            // database lic, user u and password p give SERVER=db1;DATABASE=lic;UID=u;PASSWORD=p;.
            // ValidateCredentials rebuilds the same format from its parameters, so a change to one
            // format string should be mirrored in the other, or the validated and the used
            // connection will differ.
            connectionString = String.Format("SERVER={0};DATABASE={1};UID={2};PASSWORD={3};", access.Server, access.Database, access.Username, access.Password);
        }

        /// <summary>
        /// These stubs override MarketplaceConnector members, so a caller that reaches them gets
        /// NotImplementedException at runtime rather than a compile-time error; the constructor
        /// advertises only Features.Bestellungen.
        /// </summary>
        public override void AddArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            throw new NotImplementedException();
        }

        public override void SetArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            throw new NotImplementedException();
        }

        public override void SetArtikelQuick(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Extra overload, not an override, that adds an updateImages flag; like the override above
        /// it throws whatever value the flag has.
        /// </summary>
        public void SetArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError, bool updateImages)
        {
            throw new NotImplementedException();
        }

        public override void DeleteArtikel(Artikel artikel, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            throw new NotImplementedException();
        }

        public override void GetArtikel(Action<Artikel> onArtikel, bool reverse)
        {
            throw new NotImplementedException();
        }

        public override Artikel GetArtikel(Artikel artikel)
        {
            throw new NotImplementedException();
        }

        public override void AddKategorie(Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            throw new NotImplementedException();
        }

        public override void SetKategorie(Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            throw new NotImplementedException();
        }

        public override void DeleteKategorie(Kategorie kategorie, Action<string> onSuccess, Action<List<ItemError>> onError)
        {
            throw new NotImplementedException();
        }

        public override void GetKategorie(Action<Kategorie> onKategorie, bool reverse)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The three Assert members throw as well, so field lists for base data, articles and
        /// categories cannot be obtained from this connector.
        /// </summary>
        public override List<ArtikelBase.Fields> AssertBase()
        {
            throw new NotImplementedException();
        }

        public override List<Artikel.ArtikelFields> AssertArtikel()
        {
            throw new NotImplementedException();
        }

        public override List<Kategorie.Fields> AssertKategorien()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The getter rebuilds the whole list on every read by querying the database again. Reading
        /// the property twice costs two full passes and can give different orders if the clock has
        /// crossed into a new quarter in between. Rows are turned into orders one at a time; a row
        /// that throws is logged and left out. Failures in the payment-type preload or in opening
        /// the main query are not caught here and propagate to the caller.
        /// </summary>
        public override List<Bestellung> Bestellungen
        {
            get
            {
                // First pass: the payment-type table is read on its own connection, and that
                // reader is finished and closed before the main rechnungsdaten reader starts.
                MySqlConnection conn_zahlart = new MySqlConnection(connectionString);
                MySqlCommand command_zahlart = conn_zahlart.CreateCommand();
                command_zahlart.CommandText = "select * from tZahlart";

                conn_zahlart.Open();

                MySqlDataReader reader_zahlart = command_zahlart.ExecuteReader();

                // Maps customer number to payment type and is consulted for each rechnungsdaten
                // row; a customer missing from it falls back to a choice based on the IBAN.
                Dictionary<Int32, Zahlungsart> zahlungsarten = new Dictionary<int, Zahlungsart>();

                while (reader_zahlart.Read())
                {
                    // kKdNr is read as text and converted to int. A non-numeric value throws here,
                    // outside the per-row try below, so one bad tZahlart row aborts the whole
                    // getter.
                    var kdnr = Convert.ToInt32(reader_zahlart.GetString("kKdNr"));
                    // When a customer appears more than once in tZahlart, the first row returned
                    // wins and later rows are ignored. The select has no ORDER BY, so the database
                    // decides which row comes first.
                    if (!zahlungsarten.ContainsKey(kdnr))
                    {
                        // Enum.Parse matches cZahlart against Zahlungsart member names,
                        // case-sensitively with this overload, and also accepts numeric strings.
                        // An unknown name throws and, like the conversion above, ends the getter
                        // with an exception.
                        var cZahlart = (Zahlungsart)Enum.Parse(typeof(Zahlungsart), reader_zahlart.GetString("cZahlart"));
                        zahlungsarten.Add(kdnr, cZahlart);
                    }
                }
                // Closing here releases the first connection. From this point only the
                // zahlungsarten dictionary carries tZahlart data into the loop below.
                conn_zahlart.Close();

                // Second connection, used for the main query. It stays open for the whole row loop
                // and is closed after it. The per-row licence lookups need a connection of their
                // own, because MySqlConnection allows only one open reader at a time and this one
                // is held by the main reader.
                MySqlConnection conn = new MySqlConnection(connectionString);
                MySqlCommand command = conn.CreateCommand();
                // Every row of rechnungsdaten is read without a filter; whether a customer gets an
                // order is decided row by row in the loop.
                command.CommandText = "select * from rechnungsdaten";

                conn.Open();

                MySqlDataReader reader = command.ExecuteReader();

                // Receives only orders that make it through the whole row body. Rows left by
                // continue or by a caught exception are not added.
                List<Bestellung> ret = new List<Bestellung>();
                // The clock is sampled here to fix the quarter boundaries for the whole call.
                // Several later steps read DateTime.Now again (Lieferdatum, Bestelldatum, the
                // default start and end dates, the option activity checks), so those values can
                // differ slightly from dateNow.
                var dateNow = DateTime.Now;
                // Subtracting three months from any date lands in the previous calendar quarter,
                // so the TL values below describe that quarter. The year is taken from this
                // shifted date, which handles the year boundary: in February it points to November
                // of the year before.
                var dateTlStart = DateTime.Now.AddMonths(-3);
                // Integer division maps months 1–3 to quarter 1, 4–6 to 2, 7–9 to 3 and 10–12 to
                // 4. For May (month 5) it gives (5-1)/3+1 = 2.
                Int32 quarter = ((dateNow.Month - 1) / 3) + 1;
                // Same formula applied to the shifted date. In February the shifted month is 11,
                // giving (11-1)/3+1 = 4, the fourth quarter of the previous year.
                Int32 quarterTL = ((dateTlStart.Month - 1) / 3) + 1;
                // A quarter's first month is (q-1)*3+1, so quarter 2 starts on day 1 of month 4.
                // These boundary values carry no time of day, that is, they are midnight.
                var firstDayOfCurrentQuarter = new DateTime(dateNow.Year, (quarter - 1) * 3 + 1, 1);
                var firstDayOfTLQuarter = new DateTime(dateTlStart.Year, (quarterTL - 1) * 3 + 1, 1);
                // Adding three months to the first day and stepping back one day gives the
                // quarter's last calendar day, for example day 30 of month 6 for a quarter
                // starting in month 4. The value is midnight, so the <= tests against it below
                // include a start on that last day only if the start has no later time of day.
                var lastDayOfCurrentQuarter = firstDayOfCurrentQuarter.AddMonths(3).AddDays(-1);
                var lastDayOfTLQuarter = firstDayOfTLQuarter.AddMonths(3).AddDays(-1);
                // End of the quarter's first month, built the same way with one month instead of
                // three. AddMonths handles differing month lengths, so for a quarter starting in
                // month 1 this is day 31 of month 1.
                var lastDayOfFirstMonth = firstDayOfCurrentQuarter.AddMonths(1).AddDays(-1);
                // The TL values repeat the same boundaries for the previous quarter. They are used
                // where a start date falls inside that quarter.
                var lastDayOfTLFirstMonth = firstDayOfTLQuarter.AddMonths(1).AddDays(-1);
                // The first days of the second and third months split the quarter into the ranges
                // [first, second), [second, third) and [third, last day], which the proration
                // branches below test against.
                var firstDayOfSecondMonth = firstDayOfCurrentQuarter.AddMonths(1);
                var firstDayOfTLSecondMonth = firstDayOfTLQuarter.AddMonths(1);
                // End of the second month; it closes the prorated period when a start falls in
                // that month.
                var lastDayOfSecondMonth = firstDayOfSecondMonth.AddMonths(1).AddDays(-1);
                var lastDayOfTLSecondMonth = firstDayOfTLSecondMonth.AddMonths(1).AddDays(-1);
                // Start of the third month, shared by the lines that bill that month at the full
                // monthly price.
                var firstDayOfThirdMonth = firstDayOfCurrentQuarter.AddMonths(2);
                var firstDayOfTLThirdMonth = firstDayOfTLQuarter.AddMonths(2);
                Int32 entry = 0;


                // One iteration per customer row. The main reader stays on the current row while
                // the iteration opens its own tLicence connection.
                while (reader.Read())
                {
                    // Everything that can fail for a single row sits inside this try. A missing or
                    // unreadable column, a failed lookup or a failing sub-query drops just this
                    // customer, and the catch at the end of the loop logs the exception.
                    try
                    {
                        entry++;
                        // The customer number stays a string here for the ShopId. The initializer
                        // below reads it again: as an int for the payment lookup, and for
                        // Kundennummer, which becomes KD followed by the value. cGeschlecht equal
                        // to M, exactly and case-sensitively, gives Männlich and Herr; any other
                        // value gives Weiblich and Frau. UStId goes through ExceptBlanks when it
                        // has content and is otherwise String.Empty, which the tax step relies on.
                        var kdnr = reader.GetString("kKdNr");
                        // ShopId of the order for the current quarter, for example Q2-<year>_1234
                        // for customer 1234 in the second quarter. The fourth format slot is
                        // filled with an empty string and adds nothing. A customer therefore maps
                        // to one ShopId per quarter, and the lookup of the previous quarter's
                        // order below depends on that shape.
                        var shopIdQ = String.Format("Q{0}-{1}_{2}{3}", quarter, dateNow.ToString("yyyy"), kdnr, "");
                        // Previous quarter's ShopId in the same shape. In January this gives Q4
                        // with the previous year, because both the quarter and the year come from
                        // dateTlStart.
                        var shopIdTL = String.Format("Q{0}-{1}_{2}{3}", quarterTL, dateTlStart.ToString("yyyy"), kdnr, "");

                        // The payment type comes from the tZahlart map when the customer is listed
                        // there. Otherwise an uppercased IBAN that contains CH anywhere selects
                        // Zahlungsart.Schweiz and any other IBAN selects Lastschrift, while
                        // ZahlungsartIstLastschrift is true in every case. IBAN and BIC are
                        // uppercased and stripped of spaces and hyphens, so de12 3456-78 becomes
                        // DE12345678. The licence key goes into Händlerbemerkung, the order is
                        // marked as a download with zero delivery costs, and the delivery address
                        // copies the customer's name and address.
                        Bestellung bestellung = new Bestellung
                        {
                            Shop = Shop.Convert(),
                            ShopId = shopIdQ,
                            Versandkosten = 0,
                            Lieferdatum = DateTime.Now,
                            Zahlungsart = zahlungsarten.ContainsKey(Convert.ToInt32(reader.GetString("kKdNr"))) ? zahlungsarten[Convert.ToInt32(reader.GetString("kKdNr"))] : (reader.GetString("cIBAN").ToUpper().Contains("CH") ? Zahlungsart.Schweiz : Zahlungsart.Lastschrift),
                            ZahlungsartIstLastschrift = true,
                            ZahlungDaten = new ZahlungDaten()
                            {
                                Bank = reader.GetString("cBank"),
                                Inhaber = reader.GetString("cKontoinhaber"),
                                IBAN = reader.GetString("cIBAN").ToUpper().Replace(" ", "").Replace("-", "").Trim(),
                                BIC = reader.GetString("cBIC").ToUpper().Replace(" ", "").Replace("-", "").Trim()
                            },
                            Waehrung = Interface.Waehrung.Euro,
                            BestellStatus = Interface.Status.Bezahlt,
                            Bezahlt = false,
                            Händlerbemerkung = String.Format("Lizenzkey: {0}", reader.GetString("cLicenceKey")),
                            Bestelldatum = DateTime.Now,
                            IsDownload = true,
                            Kunde = new Kunde()
                            {
                                Kundennummer = String.Format("KD{0}", reader.GetString("kKdNr")),
                                Geschlecht = reader.GetString("cGeschlecht").Equals("M") ? Geschlecht.Männlich : Geschlecht.Weiblich,
                                Anrede = reader.GetString("cGeschlecht").Equals("M") ? "Herr" : "Frau",
                                Titel = reader.GetString("cTitel"),
                                Vorname = reader.GetString("cVorname"),
                                Nachname = reader.GetString("cNachname"),
                                Firma = reader.GetString("cFirma"),
                                Adresse = new Adresse()
                                {
                                    Straße = reader.GetString("cStrasse"),
                                    Hausnummer = reader.GetString("cHausnummer"),
                                    Anmerkung = reader.GetString("cAdresszusatz"),
                                    PLZ = reader.GetString("cPLZ"),
                                    Ort = reader.GetString("cOrt"),
                                    Land = Land.GetLand(reader.GetString("cLand"))
                                },
                                Email = reader.GetString("cEMail"),
                                UStId = reader.GetString("cUStId").HasContent() ? reader.GetString("cUStId").ExceptBlanks() : String.Empty,
                            },
                            Lieferanschrift = new Anschrift()
                            {
                                Geschlecht = reader.GetString("cGeschlecht").Equals("M") ? Geschlecht.Männlich : Geschlecht.Weiblich,
                                Titel = reader.GetString("cTitel"),
                                Vorname = reader.GetString("cVorname"),
                                Nachname = reader.GetString("cNachname"),
                                Firma = reader.GetString("cFirma"),
                                Adresse = new Adresse()
                                {
                                    Straße = reader.GetString("cStrasse"),
                                    Hausnummer = reader.GetString("cHausnummer"),
                                    Anmerkung = reader.GetString("cAdresszusatz"),
                                    PLZ = reader.GetString("cPLZ"),
                                    Ort = reader.GetString("cOrt"),
                                    Land = Land.GetLand(reader.GetString("cLand"))
                                },
                            },
                        };

                        // Rows whose customer e-mail equals one fixed address are dropped; the
                        // comparison is exact and case-sensitive. The continue skips the rest of
                        // the body, including the tLicence query, so no sub-connection has been
                        // opened for such a row.
                        if (bestellung.Kunde.Email.Equals("info@vendor.example"))
                        {
                            continue;
                        }

                        // Default tax rate. It stays in place for German addresses and for EU
                        // addresses without a VAT id.
                        Interface.Steuer steuer = Interface.Steuer.MwSt19;

                        // Decision for delivery countries other than DE: an EU country with a VAT
                        // id gives NoMwSt, an EU country without one keeps MwSt19, and a country
                        // whose Eu flag is false gives NoMwSt whether or not a VAT id exists. The
                        // chosen rate is used for every line of this order, including option
                        // lines.
                        if (bestellung.Lieferanschrift.Adresse.Land != Land.DE)
                        {
                            if (bestellung.Lieferanschrift.Adresse.Land.Eu)
                            {
                                // UStId was set to String.Empty when the row had none, so this
                                // tests whether the row carried a usable VAT id after blanks were
                                // removed.
                                if (bestellung.Kunde.UStId.HasContent())
                                {
                                    steuer = Interface.Steuer.NoMwSt;
                                }
                                else
                                {
                                    steuer = Interface.Steuer.MwSt19;
                                }
                            }
                            else
                            {
                                steuer = Interface.Steuer.NoMwSt;
                            }
                        }

                        // cMarketplace selects the licence variant below. It is compared with All
                        // and Alle exactly, so any other text, including an empty string or a
                        // different case, gives the single-marketplace variant.
                        String marketPlace = reader.GetString("cMarketplace");
                        String rabattcode = String.Empty;
                        // The discount column is read defensively: if it is missing or the read
                        // throws, rabattcode stays String.Empty and no discount applies.
                        try { rabattcode = reader.GetString("cRabattcode"); }
                        catch { }

                        // On failure, TryParse sets the out variable to DateTime.MinValue, so the
                        // fallback has to be assigned after a failed call, as done here. The parse
                        // uses the current culture's date formats.
                        DateTime dMarketplaceStart;
                        if (!DateTime.TryParse(reader.GetString("dMarketplaceStart"), out dMarketplaceStart))
                        {
                            // Four months back lies before the current quarter's first day, which
                            // is less than three months before now. Unless dFullStart is later, an
                            // unparsable marketplace start therefore sends the row into the
                            // full-quarter branch.
                            dMarketplaceStart = DateTime.Now.AddMonths(-4);
                        }
                        DateTime dFullStart;
                        // The full-version start gets the same parse-or-four-months-back
                        // treatment. It also serves below as the lower bound for every option
                        // start.
                        if (!DateTime.TryParse(reader.GetString("dFullStart"), out dFullStart))
                        {
                            dFullStart = DateTime.Now.AddMonths(-4);
                        }
                        // The billing start is the later of the two dates. For example, a
                        // marketplace start in month 2 and a full-version start in month 3 bill
                        // from month 3. dFullStart itself is left unchanged for the option blocks.
                        if (dFullStart > dMarketplaceStart)
                        {
                            dMarketplaceStart = dFullStart;
                        }
                        // minDate is a fixed lower bound parsed from a literal. Prorated periods
                        // that begin before it start at minDate instead, both in the Hinweis text
                        // and in GetFirstPrice. The parse result is not checked; had it failed,
                        // minDate would be DateTime.MinValue and the clamp would have no effect.
                        DateTime minDate;
                        DateTime.TryParse("2015-07-15", out minDate);

                        // The multi-marketplace variant (All or Alle) and the single variant use
                        // different article numbers, names and monthly net prices, and these three
                        // values belong together. shop_id and shop_name are later overwritten by
                        // the option blocks, after the licence lines have copied them.
                        String shop_id = marketPlace.Equals("All") || marketPlace.Equals("Alle") ? "87351291" : "87351290";
                        String shop_name = marketPlace.Equals("All") || marketPlace.Equals("Alle") ? "unicorn 2 Lizenz: Multi Marketplace" : "unicorn 2 Lizenz: Single Marketplace";
                        // Monthly net price before discount: 49.99 for the multi variant and 19.99
                        // otherwise.
                        Decimal price = marketPlace.Equals("All") || marketPlace.Equals("Alle") ? 49.99M : 19.99M;
                        // A discount applies only when the code has content and is a key of
                        // rabattCodes; an unknown code is ignored without any message. Example:
                        // the single variant at 19.99 with factor 0.5 gives 9.995 a month, and a
                        // full-quarter line then totals 29.985 net before CalcBrutto.
                        if (TextUtils.HasContent(rabattcode) && rabattCodes != null && rabattCodes.ContainsKey(rabattcode))
                        {
                            price = price * rabattCodes[rabattcode];
                        }
                        // The setup fee, the licence period lines and the option lines are
                        // collected separately and appended in that order at the end, so the
                        // order's article list reads fee, licence, options.
                        List<Artikel> artikel = new List<Artikel>();
                        List<Artikel> artikelT = new List<Artikel>();
                        List<Artikel> artikelZ = new List<Artikel>();

                        // True when the shop already holds an order with the previous quarter's
                        // ShopId, as reported by UBestellung.GetByShopId for a probe Bestellung
                        // that carries only that ShopId. It is evaluated once per row. In the
                        // option blocks it decides whether a start inside the previous quarter is
                        // billed back to that start or only for the current quarter.
                        bool bestellungTLExists = UBestellung.GetByShopId(unicorn, Shop, new Bestellung() { ShopId = shopIdTL }) != null;

                        // This branch is taken exactly when the billing start lies before the
                        // first day of the current quarter, because the bracketed alternative
                        // carries the same upper bound. Such rows get one three-month line and no
                        // setup fee. Starts in or after the current quarter take the else branch,
                        // which adds a setup fee and prorated lines.
                        if (dMarketplaceStart < firstDayOfCurrentQuarter || (bestellungTLExists && dMarketplaceStart >= firstDayOfTLQuarter && dMarketplaceStart < firstDayOfCurrentQuarter))
                        {
                            // One line for the whole current quarter: Menge 3 months at the
                            // monthly price. Example with 49.99 and a tax factor of 1.19: Preis is
                            // 59.4881 and GesammtPreis is CalcBrutto(149.97) = 178.4643. Nothing
                            // is rounded here.
                            artikelT.Add(new Artikel()
                            {
                                ShopId = shop_id,
                                ArtikelNummer = shop_id,
                                Name = shop_name,
                                Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                Menge = 3,
                                Preis = CalcBrutto(price, steuer),
                                GesammtPreis = CalcBrutto(price * 3, steuer),
                                MwSt = steuer
                            });
                        }
                        else
                        {
                            // kRabattprozent is parsed as an integer. Text that is not an integer
                            // leaves rabatt at 0, which means the full setup fee.
                            Int32 rabatt = 0;
                            Int32.TryParse(reader.GetString("kRabattprozent"), out rabatt);

                            // Setup fee line for starts in or after the current quarter. Preis
                            // shows the gross list fee of 49.99, while GesammtPreis depends on
                            // rabatt: 0 gives 49.99, 1 gives 29.99, and any other value, such as
                            // 2, 3 or -1, gives 0.00, all before tax. Rabatt stores rabatt*50, so
                            // 1 is recorded as 50 and 2 as 100.
                            artikel.Add(new Artikel()
                            {
                                ShopId = "87351289",
                                ArtikelNummer = "87351289",
                                Name = "unicorn 2 Lizenzeinrichtung",
                                Hinweis = "einmalig",
                                Menge = 1,
                                Rabatt = rabatt * 50,
                                Preis = CalcBrutto(49.99M, steuer),
                                GesammtPreis = CalcBrutto(rabatt == 0 ? 49.99M : rabatt == 1 ? 29.99M : 0.00M, steuer),
                                MwSt = steuer
                            });
                            // Start in the quarter's first month: one prorated line from the start
                            // (clamped to minDate) to the end of that month, plus one line for the
                            // two remaining months. A start after the quarter's last day matches
                            // none of these branches and leaves only the setup fee on the order.
                            if (dMarketplaceStart >= firstDayOfCurrentQuarter && dMarketplaceStart < firstDayOfSecondMonth)
                            {
                                // Example: price 19.99 and a start on day 11 of a 30-day month.
                                // GetFirstPrice gives 19.99/30*20 = 13.3266…, which CalcBrutto
                                // then grosses up. Menge stays 1, so Preis equals GesammtPreis.
                                artikelT.Add(new Artikel()
                                {
                                    ShopId = shop_id,
                                    ArtikelNummer = shop_id,
                                    Name = shop_name,
                                    Hinweis = String.Format("{0} - {1}", ((dMarketplaceStart < minDate ? minDate : dMarketplaceStart)).ToString("dd.MM.yyyy"), lastDayOfFirstMonth.ToString("dd.MM.yyyy")),
                                    Menge = 1,
                                    Preis = CalcBrutto(GetFirstPrice(price, dMarketplaceStart < minDate ? minDate : dMarketplaceStart), steuer),
                                    GesammtPreis = CalcBrutto(GetFirstPrice(price, dMarketplaceStart < minDate ? minDate : dMarketplaceStart), steuer),
                                    MwSt = steuer
                                });
                                // Months two and three at the full monthly price: Menge 2 and
                                // GesammtPreis CalcBrutto(price*2), with a Hinweis from the second
                                // month's first day to the quarter's end.
                                artikelT.Add(new Artikel()
                                {
                                    ShopId = shop_id,
                                    ArtikelNummer = shop_id,
                                    Name = shop_name,
                                    Hinweis = String.Format("{0} - {1}", firstDayOfSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                    Menge = 2,
                                    Preis = CalcBrutto(price, steuer),
                                    GesammtPreis = CalcBrutto(price * 2, steuer),
                                    MwSt = steuer
                                });
                            }
                            // Start in the second month: the prorated rest of that month, then the
                            // third month as one full Menge 1 line.
                            if (dMarketplaceStart >= firstDayOfSecondMonth && dMarketplaceStart < firstDayOfThirdMonth)
                            {
                                artikelT.Add(new Artikel()
                                {
                                    ShopId = shop_id,
                                    ArtikelNummer = shop_id,
                                    Name = shop_name,
                                    Hinweis = String.Format("{0} - {1}", dMarketplaceStart.ToString("dd.MM.yyyy"), lastDayOfSecondMonth.ToString("dd.MM.yyyy")),
                                    Menge = 1,
                                    Preis = CalcBrutto(GetFirstPrice(price, dMarketplaceStart), steuer),
                                    GesammtPreis = CalcBrutto(GetFirstPrice(price, dMarketplaceStart), steuer),
                                    MwSt = steuer
                                });
                                // The third month is billed in full, so GesammtPreis equals Preis
                                // here.
                                artikelT.Add(new Artikel()
                                {
                                    ShopId = shop_id,
                                    ArtikelNummer = shop_id,
                                    Name = shop_name,
                                    Hinweis = String.Format("{0} - {1}", firstDayOfThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                    Menge = 1,
                                    Preis = CalcBrutto(price, steuer),
                                    GesammtPreis = CalcBrutto(price, steuer),
                                    MwSt = steuer
                                });
                            }
                            // Start in the third month: only the prorated rest of the quarter,
                            // with a Hinweis from the start to the quarter's last day. The upper
                            // bound uses <= against a midnight value, so a start with a later time
                            // on that last day does not match.
                            if (dMarketplaceStart >= firstDayOfThirdMonth && dMarketplaceStart <= lastDayOfCurrentQuarter)
                            {
                                artikelT.Add(new Artikel()
                                {
                                    ShopId = shop_id,
                                    ArtikelNummer = shop_id,
                                    Name = shop_name,
                                    Hinweis = String.Format("{0} - {1}", dMarketplaceStart.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                    Menge = 1,
                                    Preis = CalcBrutto(GetFirstPrice(price, dMarketplaceStart), steuer),
                                    GesammtPreis = CalcBrutto(GetFirstPrice(price, dMarketplaceStart), steuer),
                                    MwSt = steuer
                                });
                            }
                            if (dMarketplaceStart >= firstDayOfTLQuarter && dMarketplaceStart < firstDayOfTLSecondMonth)
                            {
                                artikelT.Add(new Artikel()
                                {
                                    ShopId = shop_id,
                                    ArtikelNummer = shop_id,
                                    Name = shop_name,
                                    Hinweis = String.Format("{0} - {1}", (dMarketplaceStart < minDate ? minDate : dMarketplaceStart).ToString("dd.MM.yyyy"), lastDayOfTLFirstMonth.ToString("dd.MM.yyyy")),
                                    Menge = 1,
                                    Preis = CalcBrutto(GetFirstPrice(price, dMarketplaceStart < minDate ? minDate : dMarketplaceStart), steuer),
                                    GesammtPreis = CalcBrutto(GetFirstPrice(price, dMarketplaceStart < minDate ? minDate : dMarketplaceStart), steuer),
                                    MwSt = steuer
                                });
                                artikelT.Add(new Artikel()
                                {
                                    ShopId = shop_id,
                                    ArtikelNummer = shop_id,
                                    Name = shop_name,
                                    Hinweis = String.Format("{0} - {1}", firstDayOfTLSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                    Menge = 5,
                                    Preis = CalcBrutto(price, steuer),
                                    GesammtPreis = CalcBrutto(price * 5, steuer),
                                    MwSt = steuer
                                });
                            }
                            if (dMarketplaceStart >= firstDayOfTLSecondMonth && dMarketplaceStart < firstDayOfTLThirdMonth)
                            {
                                artikelT.Add(new Artikel()
                                {
                                    ShopId = shop_id,
                                    ArtikelNummer = shop_id,
                                    Name = shop_name,
                                    Hinweis = String.Format("{0} - {1}", dMarketplaceStart.ToString("dd.MM.yyyy"), lastDayOfTLSecondMonth.ToString("dd.MM.yyyy")),
                                    Menge = 1,
                                    Preis = CalcBrutto(GetFirstPrice(price, dMarketplaceStart), steuer),
                                    GesammtPreis = CalcBrutto(GetFirstPrice(price, dMarketplaceStart), steuer),
                                    MwSt = steuer
                                });
                                artikelT.Add(new Artikel()
                                {
                                    ShopId = shop_id,
                                    ArtikelNummer = shop_id,
                                    Name = shop_name,
                                    Hinweis = String.Format("{0} - {1}", firstDayOfTLThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                    Menge = 4,
                                    Preis = CalcBrutto(price, steuer),
                                    GesammtPreis = CalcBrutto(price * 4, steuer),
                                    MwSt = steuer
                                });
                            }
                            if (dMarketplaceStart >= firstDayOfTLThirdMonth && dMarketplaceStart <= lastDayOfTLQuarter)
                            {
                                artikelT.Add(new Artikel()
                                {
                                    ShopId = shop_id,
                                    ArtikelNummer = shop_id,
                                    Name = shop_name,
                                    Hinweis = String.Format("{0} - {1}", dMarketplaceStart.ToString("dd.MM.yyyy"), lastDayOfTLQuarter.ToString("dd.MM.yyyy")),
                                    Menge = 1,
                                    Preis = CalcBrutto(GetFirstPrice(price, dMarketplaceStart), steuer),
                                    GesammtPreis = CalcBrutto(GetFirstPrice(price, dMarketplaceStart), steuer),
                                    MwSt = steuer
                                });
                                artikelT.Add(new Artikel()
                                {
                                    ShopId = shop_id,
                                    ArtikelNummer = shop_id,
                                    Name = shop_name,
                                    Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                    Menge = 3,
                                    Preis = CalcBrutto(price, steuer),
                                    GesammtPreis = CalcBrutto(price * 3, steuer),
                                    MwSt = steuer
                                });
                            }
                        }

                        // Licence rows are read on a fresh connection because the main reader
                        // still occupies conn. This connection is closed after the licence loop,
                        // before the lines are attached to the order.
                        MySqlConnection conn_sub = new MySqlConnection(connectionString);
                        MySqlCommand command_sub = conn_sub.CreateCommand();
                        // The customer number is passed as a query parameter rather than
                        // concatenated into the SQL. It is taken again from the current main row,
                        // so the filter matches the kKdNr this order was built for.
                        command_sub.CommandText = "select * from tLicence where kKdNr = @kKdNr";
                        command_sub.Parameters.AddWithValue("@kKdNr", reader.GetString("kKdNr"));

                        conn_sub.Open();

                        MySqlDataReader reader_sub = command_sub.ExecuteReader();

                        // A customer may have several tLicence rows. Each row runs all seven
                        // option checks and can add lines, so the same option can appear more than
                        // once on an order. Inside the loop, shop_id and shop_name are reassigned
                        // by every flagged option, and price by every active one.
                        while (reader_sub.Read())
                        {
                            // Each option block follows one pattern. The flag column must be
                            // exactly Y; a start and an end column give the active window; the
                            // start is raised to dFullStart when that is later; and only an option
                            // active right now is billed, at 9.99 net a month. Unlike the licence
                            // branch, a start inside the previous quarter is billed back to that
                            // start when no order for that quarter exists.
                            if (reader_sub.GetString("bBrandfree").Equals("Y"))
                            {
                                // The option blocks differ only in these two column names, the
                                // article number and the article name; everything below them has
                                // the same shape.
                                var startcolumn = "dBrandfreeStart";
                                var endcolumn = "dBrandfreeEnd";
                                // The licence lines have already copied the earlier shop_id and
                                // shop_name, so reassigning them here affects only the option
                                // lines that follow.
                                shop_id = "87351391";
                                shop_name = "unicorn 2 Zusatzoption: Brandfree";
                                // The four-months-back default survives only if TryParse never
                                // assigns start. Whenever TryParse runs and fails, it writes
                                // DateTime.MinValue, and the dFullStart check below then raises
                                // start to the full-version start.
                                DateTime start = DateTime.Now.AddMonths(-4);
                                // The return value of TryParse is discarded. Unlike
                                // dMarketplaceStart above, an unparsable option start is not
                                // replaced by an explicit fallback.
                                ExceptionUtils.DoCatched(() => DateTime.TryParse(reader_sub.GetString(startcolumn), out start));
                                // The four-months-ahead default keeps the option active when end
                                // is not assigned. An end column that is read but does not parse
                                // becomes DateTime.MinValue, which fails the activity check below
                                // and drops the option.
                                DateTime end = DateTime.Now.AddMonths(4);
                                ExceptionUtils.DoCatched(() => DateTime.TryParse(reader_sub.GetString(endcolumn), out end));

                                // An option is not billed for time before the full-version start.
                                // For example, an option start in month 1 with dFullStart in month
                                // 2 is handled as a start in month 2.
                                if (dFullStart > start)
                                {
                                    start = dFullStart;
                                }
                                // Only options active at this moment are billed: started at or
                                // before now and ending at or after now. An option that ended
                                // yesterday or starts tomorrow adds nothing, even if part of its
                                // window lies in the current quarter.
                                if (start <= DateTime.Now && DateTime.Now <= end)
                                {
                                    // Every option uses the same monthly net price of 9.99. This
                                    // replaces the licence price, and any discount factor applied
                                    // to it, for the rest of the row.
                                    price = 9.99M;
                                    // An option is billed for the plain current quarter when it
                                    // started before the previous quarter, or when it started
                                    // inside the previous quarter and that quarter's order already
                                    // exists. Example: an option started in the previous quarter
                                    // with no order for it goes to the else branch and is billed
                                    // from its start to the current quarter's end; with that order
                                    // present it gets three months only.
                                    if (start < firstDayOfTLQuarter || (bestellungTLExists && start >= firstDayOfTLQuarter && start < firstDayOfCurrentQuarter))
                                    {
                                        // Example: Menge 3 at 9.99 gives CalcBrutto(29.97). With a
                                        // factor of 1.19 that is 35.6643, and Preis for a single
                                        // month is 11.8881.
                                        artikelZ.Add(new Artikel()
                                        {
                                            ShopId = shop_id,
                                            ArtikelNummer = shop_id,
                                            Name = shop_name,
                                            Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                            Menge = 3,
                                            Preis = CalcBrutto(price, steuer),
                                            GesammtPreis = CalcBrutto(price * 3, steuer),
                                            MwSt = steuer
                                        });
                                    }
                                    else
                                    {
                                        // Option started in the current quarter's first month: a
                                        // prorated first month plus two full months, built like
                                        // the licence lines above but at 9.99.
                                        if (start >= firstDayOfCurrentQuarter && start < firstDayOfSecondMonth)
                                        {
                                            // Example: a start on day 16 of a 31-day month gives
                                            // 9.99/31*16, about 5.156 net before tax.
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", (start < minDate ? minDate : start).ToString("dd.MM.yyyy"), lastDayOfFirstMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 2,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 2, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Option started in the second month: the prorated
                                        // remainder, then the third month in full.
                                        if (start >= firstDayOfSecondMonth && start < firstDayOfThirdMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfSecondMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Option started in the third month: a single prorated
                                        // line ending on the quarter's last day.
                                        if (start >= firstDayOfThirdMonth && start <= lastDayOfCurrentQuarter)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Option started in the previous quarter's first month,
                                        // with no order for that quarter: the prorated rest of
                                        // that month is billed, followed by every month from the
                                        // previous quarter's second month to the current quarter's
                                        // end.
                                        if (start >= firstDayOfTLQuarter && start < firstDayOfTLSecondMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", (start < minDate ? minDate : start).ToString("dd.MM.yyyy"), lastDayOfTLFirstMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                MwSt = steuer
                                            });
                                            // Menge 5 covers the previous quarter's last two
                                            // months and the current quarter's three, so the
                                            // Hinweis runs from the previous quarter's second
                                            // month to the current quarter's last day, and
                                            // GesammtPreis is CalcBrutto(49.95).
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfTLSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 5,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 5, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Start in the previous quarter's second month: the
                                        // prorated rest of that month, then Menge 4 for its third
                                        // month plus the current quarter.
                                        if (start >= firstDayOfTLSecondMonth && start < firstDayOfTLThirdMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfTLSecondMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            // Four full months at 9.99 give 39.96 net, covering
                                            // the previous quarter's third month through the
                                            // current quarter's end.
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfTLThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 4,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 4, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Start in the previous quarter's third month: the
                                        // prorated rest up to that quarter's last day, then the
                                        // current quarter as a separate Menge 3 line.
                                        if (start >= firstDayOfTLThirdMonth && start <= lastDayOfTLQuarter)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfTLQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            // This line's Hinweis covers only the current quarter,
                                            // because the prorated line before it already reaches
                                            // the previous quarter's end.
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 3,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 3, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                    }
                                }
                            }
                            // Multishop option: the same flow as the block above, reading
                            // dMultishopStart and dMultishopEnd and billing under its own article
                            // number and name.
                            if (reader_sub.GetString("bMultishop").Equals("Y"))
                            {
                                var startcolumn = "dMultishopStart";
                                var endcolumn = "dMultishopEnd";
                                shop_id = "87351392";
                                shop_name = "unicorn 2 Zusatzoption: Multishop";
                                // As above, the default start survives only when TryParse does not
                                // run; a failed parse leaves DateTime.MinValue, which the
                                // dFullStart check then lifts.
                                DateTime start = DateTime.Now.AddMonths(-4);
                                ExceptionUtils.DoCatched(() => DateTime.TryParse(reader_sub.GetString(startcolumn), out start));
                                DateTime end = DateTime.Now.AddMonths(4);
                                ExceptionUtils.DoCatched(() => DateTime.TryParse(reader_sub.GetString(endcolumn), out end));

                                // Example: a Multishop start in the previous quarter's first month
                                // with dFullStart in the current quarter's second month. start
                                // moves to dFullStart, and the option is billed as a second-month
                                // start of the current quarter.
                                if (dFullStart > start)
                                {
                                    start = dFullStart;
                                }
                                // An end date before now switches the option off completely for
                                // this order, even if it was active during earlier months of the
                                // quarter.
                                if (start <= DateTime.Now && DateTime.Now <= end)
                                {
                                    // A second active option in the same licence row sets price to
                                    // the same 9.99 again, so option prices do not depend on the
                                    // order of the blocks.
                                    price = 9.99M;
                                    // With the previous quarter's order present, a Multishop start
                                    // anywhere in that quarter is billed as a plain current
                                    // quarter. Without that order, the branches below bill back to
                                    // the start.
                                    if (start < firstDayOfTLQuarter || (bestellungTLExists && start >= firstDayOfTLQuarter && start < firstDayOfCurrentQuarter))
                                    {
                                        artikelZ.Add(new Artikel()
                                        {
                                            ShopId = shop_id,
                                            ArtikelNummer = shop_id,
                                            Name = shop_name,
                                            Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                            Menge = 3,
                                            Preis = CalcBrutto(price, steuer),
                                            GesammtPreis = CalcBrutto(price * 3, steuer),
                                            MwSt = steuer
                                        });
                                    }
                                    else
                                    {
                                        // Example: a start on day 1 of the first month.
                                        // GetFirstPrice yields the whole 9.99 for that month, up
                                        // to division rounding, and the Menge 2 line adds 19.98
                                        // net, so the quarter comes to about three months.
                                        if (start >= firstDayOfCurrentQuarter && start < firstDayOfSecondMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", (start < minDate ? minDate : start).ToString("dd.MM.yyyy"), lastDayOfFirstMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 2,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 2, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        if (start >= firstDayOfSecondMonth && start < firstDayOfThirdMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfSecondMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        if (start >= firstDayOfThirdMonth && start <= lastDayOfCurrentQuarter)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Back-billing from the previous quarter's first month.
                                        // The clamp to minDate keeps both the Hinweis and the
                                        // price from reaching before that fixed date.
                                        if (start >= firstDayOfTLQuarter && start < firstDayOfTLSecondMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", (start < minDate ? minDate : start).ToString("dd.MM.yyyy"), lastDayOfTLFirstMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfTLSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 5,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 5, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Example: a start on day 10 of a 30-day month that is the
                                        // previous quarter's second month gives 9.99/30*21 = 6.993
                                        // net prorated, plus 39.96 net for the four following
                                        // months.
                                        if (start >= firstDayOfTLSecondMonth && start < firstDayOfTLThirdMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfTLSecondMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfTLThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 4,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 4, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Third month of the previous quarter: a start on the last
                                        // day of a 31-day month bills 9.99/31*1, about 0.322 net,
                                        // followed by the full current quarter.
                                        if (start >= firstDayOfTLThirdMonth && start <= lastDayOfTLQuarter)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfTLQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 3,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 3, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                    }
                                }
                            }
                            // Katalogdaten option, bounded by dKatalogdatenStart and
                            // dKatalogdatenEnd and billed with the same window, quarter and
                            // proration rules as the options above.
                            if (reader_sub.GetString("bKatalogdaten").Equals("Y"))
                            {
                                var startcolumn = "dKatalogdatenStart";
                                var endcolumn = "dKatalogdatenEnd";
                                shop_id = "87351393";
                                shop_name = "unicorn 2 Zusatzoption: Katalogdaten";
                                DateTime start = DateTime.Now.AddMonths(-4);
                                ExceptionUtils.DoCatched(() => DateTime.TryParse(reader_sub.GetString(startcolumn), out start));
                                DateTime end = DateTime.Now.AddMonths(4);
                                ExceptionUtils.DoCatched(() => DateTime.TryParse(reader_sub.GetString(endcolumn), out end));

                                // dFullStart here is the parsed or fallback value from the row
                                // start and is not affected by dMarketplaceStart, so an option can
                                // begin billing before the licence did.
                                if (dFullStart > start)
                                {
                                    start = dFullStart;
                                }
                                // The window test reads DateTime.Now afresh, so an option ending
                                // at this very moment can fall in or out depending on when this
                                // line runs.
                                if (start <= DateTime.Now && DateTime.Now <= end)
                                {
                                    price = 9.99M;
                                    // Example: a start two quarters back satisfies start <
                                    // firstDayOfTLQuarter and gets a single Menge 3 line for the
                                    // current quarter, whatever bestellungTLExists says.
                                    if (start < firstDayOfTLQuarter || (bestellungTLExists && start >= firstDayOfTLQuarter && start < firstDayOfCurrentQuarter))
                                    {
                                        artikelZ.Add(new Artikel()
                                        {
                                            ShopId = shop_id,
                                            ArtikelNummer = shop_id,
                                            Name = shop_name,
                                            Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                            Menge = 3,
                                            Preis = CalcBrutto(price, steuer),
                                            GesammtPreis = CalcBrutto(price * 3, steuer),
                                            MwSt = steuer
                                        });
                                    }
                                    else
                                    {
                                        // A first-month start in the current quarter can still be
                                        // clamped to minDate in its Hinweis and price, although
                                        // the quarter boundaries normally lie after that date.
                                        if (start >= firstDayOfCurrentQuarter && start < firstDayOfSecondMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", (start < minDate ? minDate : start).ToString("dd.MM.yyyy"), lastDayOfFirstMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 2,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 2, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Second-month start: for example, day 5 of a 28-day month
                                        // gives 9.99/28*24, about 8.563 net, followed by the third
                                        // month in full.
                                        if (start >= firstDayOfSecondMonth && start < firstDayOfThirdMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfSecondMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        if (start >= firstDayOfThirdMonth && start <= lastDayOfCurrentQuarter)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // First month of the previous quarter: together with the
                                        // Menge 5 line that follows, the option is billed without
                                        // a gap from the prorated start to the current quarter's
                                        // end.
                                        if (start >= firstDayOfTLQuarter && start < firstDayOfTLSecondMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", (start < minDate ? minDate : start).ToString("dd.MM.yyyy"), lastDayOfTLFirstMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfTLSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 5,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 5, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Second month of the previous quarter: the prorated part
                                        // ends on lastDayOfTLSecondMonth, and the Menge 4 line
                                        // resumes the next day.
                                        if (start >= firstDayOfTLSecondMonth && start < firstDayOfTLThirdMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfTLSecondMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfTLThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 4,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 4, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        if (start >= firstDayOfTLThirdMonth && start <= lastDayOfTLQuarter)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfTLQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 3,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 3, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                    }
                                }
                            }
                            // EAN-Verwaltung option, driven by dEANVerwaltungStart and
                            // dEANVerwaltungEnd. Unlike the start and end reads, the flag read is
                            // not wrapped, so an exception while reading the flag ends the whole
                            // row in the catch at the end of the loop.
                            if (reader_sub.GetString("bEANVerwaltung").Equals("Y"))
                            {
                                var startcolumn = "dEANVerwaltungStart";
                                var endcolumn = "dEANVerwaltungEnd";
                                shop_id = "87351394";
                                shop_name = "unicorn 2 Zusatzoption: EAN-Verwaltung";
                                DateTime start = DateTime.Now.AddMonths(-4);
                                ExceptionUtils.DoCatched(() => DateTime.TryParse(reader_sub.GetString(startcolumn), out start));
                                DateTime end = DateTime.Now.AddMonths(4);
                                ExceptionUtils.DoCatched(() => DateTime.TryParse(reader_sub.GetString(endcolumn), out end));

                                if (dFullStart > start)
                                {
                                    start = dFullStart;
                                }
                                // Example: a start in the current quarter's first month and an end
                                // next month. Now lies inside the window, so the option is billed
                                // through the quarter's last day, even though the end date comes
                                // earlier.
                                if (start <= DateTime.Now && DateTime.Now <= end)
                                {
                                    price = 9.99M;
                                    if (start < firstDayOfTLQuarter || (bestellungTLExists && start >= firstDayOfTLQuarter && start < firstDayOfCurrentQuarter))
                                    {
                                        artikelZ.Add(new Artikel()
                                        {
                                            ShopId = shop_id,
                                            ArtikelNummer = shop_id,
                                            Name = shop_name,
                                            Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                            Menge = 3,
                                            Preis = CalcBrutto(price, steuer),
                                            GesammtPreis = CalcBrutto(price * 3, steuer),
                                            MwSt = steuer
                                        });
                                    }
                                    else
                                    {
                                        // For a start on day 1 of the quarter's first month, the
                                        // prorated line and the Menge 2 line together amount to
                                        // about three full months.
                                        if (start >= firstDayOfCurrentQuarter && start < firstDayOfSecondMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", (start < minDate ? minDate : start).ToString("dd.MM.yyyy"), lastDayOfFirstMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 2,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 2, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        if (start >= firstDayOfSecondMonth && start < firstDayOfThirdMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfSecondMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        if (start >= firstDayOfThirdMonth && start <= lastDayOfCurrentQuarter)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // The previous-quarter branches run only when
                                        // bestellungTLExists is false and the start lies in the
                                        // previous quarter, because the full-quarter condition
                                        // above takes every other start before the current
                                        // quarter.
                                        if (start >= firstDayOfTLQuarter && start < firstDayOfTLSecondMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", (start < minDate ? minDate : start).ToString("dd.MM.yyyy"), lastDayOfTLFirstMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfTLSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 5,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 5, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Example: a start on day 20 of a 31-day month gives
                                        // 9.99/31*12, about 3.867 net, followed by Menge 4.
                                        if (start >= firstDayOfTLSecondMonth && start < firstDayOfTLThirdMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfTLSecondMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfTLThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 4,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 4, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Third month of the previous quarter: the prorated line
                                        // ends at lastDayOfTLQuarter, and the next line starts at
                                        // firstDayOfCurrentQuarter, the following day.
                                        if (start >= firstDayOfTLThirdMonth && start <= lastDayOfTLQuarter)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfTLQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 3,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 3, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                    }
                                }
                            }
                            // Benachrichtigung option, using dBenachrichtigungStart and
                            // dBenachrichtigungEnd with the shared option rules.
                            if (reader_sub.GetString("bBenachrichtigung").Equals("Y"))
                            {
                                var startcolumn = "dBenachrichtigungStart";
                                var endcolumn = "dBenachrichtigungEnd";
                                shop_id = "87351395";
                                shop_name = "unicorn 2 Zusatzoption: Benachrichtigung";
                                DateTime start = DateTime.Now.AddMonths(-4);
                                ExceptionUtils.DoCatched(() => DateTime.TryParse(reader_sub.GetString(startcolumn), out start));
                                DateTime end = DateTime.Now.AddMonths(4);
                                ExceptionUtils.DoCatched(() => DateTime.TryParse(reader_sub.GetString(endcolumn), out end));

                                // The dFullStart floor applies here as well, so an empty or
                                // unparsable option start lifted to MinValue is billed from the
                                // full-version start.
                                if (dFullStart > start)
                                {
                                    start = dFullStart;
                                }
                                // Example: a start in the current quarter's third month, with now
                                // after it. The window holds, and one prorated line to the
                                // quarter's end is added below.
                                if (start <= DateTime.Now && DateTime.Now <= end)
                                {
                                    price = 9.99M;
                                    // The options compare against firstDayOfTLQuarter, while the
                                    // licence branch compares against firstDayOfCurrentQuarter, so
                                    // an option started inside the previous quarter is not
                                    // automatically billed as a plain quarter.
                                    if (start < firstDayOfTLQuarter || (bestellungTLExists && start >= firstDayOfTLQuarter && start < firstDayOfCurrentQuarter))
                                    {
                                        artikelZ.Add(new Artikel()
                                        {
                                            ShopId = shop_id,
                                            ArtikelNummer = shop_id,
                                            Name = shop_name,
                                            Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                            Menge = 3,
                                            Preis = CalcBrutto(price, steuer),
                                            GesammtPreis = CalcBrutto(price * 3, steuer),
                                            MwSt = steuer
                                        });
                                    }
                                    else
                                    {
                                        if (start >= firstDayOfCurrentQuarter && start < firstDayOfSecondMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", (start < minDate ? minDate : start).ToString("dd.MM.yyyy"), lastDayOfFirstMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 2,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 2, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        if (start >= firstDayOfSecondMonth && start < firstDayOfThirdMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfSecondMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Example: a start on day 1 of a 30-day third month gives
                                        // the whole 9.99 for that month as a single line.
                                        if (start >= firstDayOfThirdMonth && start <= lastDayOfCurrentQuarter)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        if (start >= firstDayOfTLQuarter && start < firstDayOfTLSecondMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", (start < minDate ? minDate : start).ToString("dd.MM.yyyy"), lastDayOfTLFirstMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfTLSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 5,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 5, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        if (start >= firstDayOfTLSecondMonth && start < firstDayOfTLThirdMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfTLSecondMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfTLThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 4,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 4, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // A start on the previous quarter's last day gives a
                                        // one-day prorated line and then the current quarter as
                                        // Menge 3.
                                        if (start >= firstDayOfTLThirdMonth && start <= lastDayOfTLQuarter)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfTLQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 3,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 3, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                    }
                                }
                            }
                            // Preisanpassung option, bounded by dPreisanpassungStart and
                            // dPreisanpassungEnd and billed under its own article number.
                            if (reader_sub.GetString("bPreisanpassung").Equals("Y"))
                            {
                                var startcolumn = "dPreisanpassungStart";
                                var endcolumn = "dPreisanpassungEnd";
                                shop_id = "87351396";
                                shop_name = "unicorn 2 Zusatzoption: Preisanpassung";
                                DateTime start = DateTime.Now.AddMonths(-4);
                                ExceptionUtils.DoCatched(() => DateTime.TryParse(reader_sub.GetString(startcolumn), out start));
                                DateTime end = DateTime.Now.AddMonths(4);
                                ExceptionUtils.DoCatched(() => DateTime.TryParse(reader_sub.GetString(endcolumn), out end));

                                if (dFullStart > start)
                                {
                                    start = dFullStart;
                                }
                                if (start <= DateTime.Now && DateTime.Now <= end)
                                {
                                    // Gross amounts at a factor of 1.19: one month 11.8881, Menge
                                    // 2 23.7762, Menge 3 35.6643, Menge 4 47.5524 and Menge 5
                                    // 59.4405.
                                    price = 9.99M;
                                    // With the previous quarter's order on record, a
                                    // Preisanpassung start in that quarter lands here and is
                                    // billed for the current three months only.
                                    if (start < firstDayOfTLQuarter || (bestellungTLExists && start >= firstDayOfTLQuarter && start < firstDayOfCurrentQuarter))
                                    {
                                        artikelZ.Add(new Artikel()
                                        {
                                            ShopId = shop_id,
                                            ArtikelNummer = shop_id,
                                            Name = shop_name,
                                            Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                            Menge = 3,
                                            Preis = CalcBrutto(price, steuer),
                                            GesammtPreis = CalcBrutto(price * 3, steuer),
                                            MwSt = steuer
                                        });
                                    }
                                    else
                                    {
                                        // The first-month split mirrors the licence lines: a
                                        // prorated part up to lastDayOfFirstMonth and a Menge 2
                                        // part from firstDayOfSecondMonth.
                                        if (start >= firstDayOfCurrentQuarter && start < firstDayOfSecondMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", (start < minDate ? minDate : start).ToString("dd.MM.yyyy"), lastDayOfFirstMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 2,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 2, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        if (start >= firstDayOfSecondMonth && start < firstDayOfThirdMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfSecondMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        if (start >= firstDayOfThirdMonth && start <= lastDayOfCurrentQuarter)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Back-billing the previous quarter's first month produces
                                        // two lines whose Hinweis ranges meet at
                                        // firstDayOfTLSecondMonth.
                                        if (start >= firstDayOfTLQuarter && start < firstDayOfTLSecondMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", (start < minDate ? minDate : start).ToString("dd.MM.yyyy"), lastDayOfTLFirstMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfTLSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 5,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 5, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Example: a start on day 15 of a 30-day month gives
                                        // 9.99/30*16 = 5.328 net prorated, plus 39.96 net for four
                                        // months.
                                        if (start >= firstDayOfTLSecondMonth && start < firstDayOfTLThirdMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfTLSecondMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfTLThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 4,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 4, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        if (start >= firstDayOfTLThirdMonth && start <= lastDayOfTLQuarter)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfTLQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 3,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 3, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                    }
                                }
                            }
                            // TextSpinning option, read from dTextSpinningStart and
                            // dTextSpinningEnd; it is the last of the seven option checks for a
                            // licence row.
                            if (reader_sub.GetString("bTextSpinning").Equals("Y"))
                            {
                                var startcolumn = "dTextSpinningStart";
                                var endcolumn = "dTextSpinningEnd";
                                shop_id = "87351397";
                                shop_name = "unicorn 2 Zusatzoption: Textspinning";
                                DateTime start = DateTime.Now.AddMonths(-4);
                                ExceptionUtils.DoCatched(() => DateTime.TryParse(reader_sub.GetString(startcolumn), out start));
                                DateTime end = DateTime.Now.AddMonths(4);
                                ExceptionUtils.DoCatched(() => DateTime.TryParse(reader_sub.GetString(endcolumn), out end));

                                if (dFullStart > start)
                                {
                                    start = dFullStart;
                                }
                                // As in the other blocks, an end column that reads but fails to
                                // parse becomes DateTime.MinValue and leaves this option off the
                                // order.
                                if (start <= DateTime.Now && DateTime.Now <= end)
                                {
                                    price = 9.99M;
                                    // Example: with no order for the previous quarter and a start
                                    // in that quarter's third month, the else branch below adds a
                                    // prorated line plus a Menge 3 line.
                                    if (start < firstDayOfTLQuarter || (bestellungTLExists && start >= firstDayOfTLQuarter && start < firstDayOfCurrentQuarter))
                                    {
                                        artikelZ.Add(new Artikel()
                                        {
                                            ShopId = shop_id,
                                            ArtikelNummer = shop_id,
                                            Name = shop_name,
                                            Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                            Menge = 3,
                                            Preis = CalcBrutto(price, steuer),
                                            GesammtPreis = CalcBrutto(price * 3, steuer),
                                            MwSt = steuer
                                        });
                                    }
                                    else
                                    {
                                        if (start >= firstDayOfCurrentQuarter && start < firstDayOfSecondMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", (start < minDate ? minDate : start).ToString("dd.MM.yyyy"), lastDayOfFirstMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 2,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 2, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        if (start >= firstDayOfSecondMonth && start < firstDayOfThirdMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfSecondMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Third-month start in the current quarter: with the other
                                        // branches' ranges, the lines cover the quarter from the
                                        // start to its end without overlap.
                                        if (start >= firstDayOfThirdMonth && start <= lastDayOfCurrentQuarter)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        if (start >= firstDayOfTLQuarter && start < firstDayOfTLSecondMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", (start < minDate ? minDate : start).ToString("dd.MM.yyyy"), lastDayOfTLFirstMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start < minDate ? minDate : start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfTLSecondMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 5,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 5, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        if (start >= firstDayOfTLSecondMonth && start < firstDayOfTLThirdMonth)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfTLSecondMonth.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfTLThirdMonth.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 4,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 4, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                        // Last of the option branches. After this, the licence
                                        // loop moves on to the next tLicence row or ends.
                                        if (start >= firstDayOfTLThirdMonth && start <= lastDayOfTLQuarter)
                                        {
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", start.ToString("dd.MM.yyyy"), lastDayOfTLQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 1,
                                                Preis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                GesammtPreis = CalcBrutto(GetFirstPrice(price, start), steuer),
                                                MwSt = steuer
                                            });
                                            artikelZ.Add(new Artikel()
                                            {
                                                ShopId = shop_id,
                                                ArtikelNummer = shop_id,
                                                Name = shop_name,
                                                Hinweis = String.Format("{0} - {1}", firstDayOfCurrentQuarter.ToString("dd.MM.yyyy"), lastDayOfCurrentQuarter.ToString("dd.MM.yyyy")),
                                                Menge = 3,
                                                Preis = CalcBrutto(price, steuer),
                                                GesammtPreis = CalcBrutto(price * 3, steuer),
                                                MwSt = steuer
                                            });
                                        }
                                    }
                                }
                            }
                        }
                        // Closing here, after all licence rows, frees the per-row connection
                        // before the next main row opens another.
                        conn_sub.Close();

                        // Appending the three lists in this order puts the setup fee first, then
                        // the licence periods, then the options.
                        bestellung.Artikel.AddRange(artikel);
                        bestellung.Artikel.AddRange(artikelT);
                        bestellung.Artikel.AddRange(artikelZ);

                        // Gesammtkosten is accumulated from the gross line totals, so it already
                        // includes tax; Versandkosten is 0 and is not added. Example: lines with
                        // gross totals 35.6881 and 118.9762 add 154.6643.
                        foreach (var a in bestellung.Artikel)
                        {
                            bestellung.Gesammtkosten += a.GesammtPreis;
                        }

                        if (bestellung.Artikel.Count > 0)
                        {
                            ret.Add(bestellung);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from this row is logged as a warning, and the loop
                        // continues with the next rechnungsdaten row; nothing is added to ret for
                        // the failed row.
                        Common.Logging.Log.Warning(ex);
                    }
                }

                // The main connection is closed after the last row has been processed.
                conn.Close();

                return ret;
            }
        }

        /// <summary>
        /// Prorates a monthly price to the days from startdate to the month's end, counting the
        /// start day. Example: 19.99 with a start on day 21 of a 30-day month gives
        /// 19.99/30*(30-21+1) = 19.99/30*10, about 6.663; a start on day 1 gives the whole price up
        /// to rounding. Only the year, month and day are used; the time of day is ignored.
        /// </summary>
        public Decimal GetFirstPrice(Decimal fullPrice, DateTime startdate)
        {
            // Division comes before multiplication, so the decimal quotient is rounded to decimal
            // precision first. 9.99/31*31 therefore ends a tiny fraction below 9.99 instead of
            // exactly 9.99.
            return (fullPrice / DateTime.DaysInMonth(startdate.Year, startdate.Month) * (DateTime.DaysInMonth(startdate.Year, startdate.Month) - startdate.Day + 1));
        }

        /// <summary>
        /// Turns a net amount into a gross amount using the rate in steuer.Satz. A rate of 0
        /// returns the input unchanged; otherwise the amount is multiplied by Satz/100 + 1. The
        /// method is static and keeps no state, so it can be used without a connector instance.
        /// </summary>
        public static Decimal CalcBrutto(Decimal netto, Interface.Steuer steuer)
        {
            if (steuer.Satz == 0)
            {
                return netto;
            }

            // When Satz holds 19 as a decimal, the factor is 1.19, and 10 net becomes 11.90. The
            // result is not rounded, so 49.99 becomes 59.4881.
            var mwst = ((steuer.Satz / 100) + 1);
            return netto * mwst;
        }

        /// <summary>
        /// Checks stored shop settings by extracting the access block and running a real database
        /// query through the object overload. A null settings object, or an access block that
        /// converts to null, gives false before any connection is attempted.
        /// </summary>
        public override bool ValidateCredentials(Common.Settings.ShopSettings shopSettings)
        {
            if (shopSettings == null)
            {
                return false;
            }

            Common.Settings.Access.DraderelAccess access = shopSettings.Access.To<Common.Settings.Access.DraderelAccess>();

            if (access == null)
            {
                return false;
            }

            // Delegating also replaces this instance's connectionString with the tested values,
            // even when the test then fails.
            if (!ValidateCredentials(access.Server, access.Database, access.Username, access.Password))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates four raw values used as server, database, user and password. All four must
        /// have content; then a connection is opened and the main table is read to the end. The
        /// casts to dynamic make TextUtils.HasContent bind at runtime to the overload that matches
        /// each argument's actual type.
        /// </summary>
        public override bool ValidateCredentials(object param1, object param2 = null, object param3 = null, object param4 = null)
        {
            if (!TextUtils.HasContent((dynamic)param1) ||
                !TextUtils.HasContent((dynamic)param2) ||
                !TextUtils.HasContent((dynamic)param3) ||
                !TextUtils.HasContent((dynamic)param4))
            {
                return false;
            }

            // connectionString is assigned before the test runs and keeps these values whatever
            // the outcome, so the next Bestellungen read uses them too.
            connectionString = String.Format("SERVER={0};DATABASE={1};UID={2};PASSWORD={3};", param1, param2, param3, param4);
            bool ret;

            try
            {
                // The probe runs the same full select as Bestellungen and reads it to the end, so
                // it fails if the server is unreachable, the login is rejected or rechnungsdaten
                // is missing.
                MySqlConnection conn = new MySqlConnection(connectionString);
                MySqlCommand command = conn.CreateCommand();
                command.CommandText = "select * from rechnungsdaten";

                conn.Open();

                MySqlDataReader reader = command.ExecuteReader();

                while (reader.Read()) ;

                conn.Close();

                ret = true;
            }
            catch (Exception ex)
            {
                // Any failure, whether from the connection, authentication or the query, is logged
                // and returned as false instead of being thrown.
                Common.Logging.Log.Warning(ex);
                ret = false;
            }
            return ret;
        }
    }
}
