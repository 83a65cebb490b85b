/*
 * Checks an order's delivery address against the Google geocoding service and takes over corrected
 * parts that are similar enough. Check makes sure the customer and delivery address exist and
 * loads the shop settings. It stops if validation is off or if the street or note mentions a
 * Packstation or Postfiliale. Otherwise it splits street and house number, builds a query from the
 * delivery address, and passes each old/new pair from the first result through Uebernehme.
 * Uebernehme reads differenceLimit and records accepted edits in the static changes and hasChanged
 * fields, which Check resets on entry and reads at the end to keep or drop the saved original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Common.Settings;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Utils;
using Newtonsoft.Json;

namespace Draderel.Addon.Adressvalidierung
{
    public static class AdressValidierer
    {
        /// <summary>
        /// Accepted replacement values joined with " || "; reset on each Check call and copied to
        /// LieferanschriftChanges when the address counts as changed.
        /// </summary>
        static string changes = string.Empty;
        private static bool isAdressvalidiererActive;
        /// <summary>
        /// Minimum similarity score from the shop settings, raised to at least 0.5; Uebernehme
        /// takes a new value only at or above it.
        /// </summary>
        private static double differenceLimit;
        /// <summary>
        /// Set by Uebernehme when it takes a value scoring below 0.95; Check uses it to decide
        /// whether the saved original is kept.
        /// </summary>
        private static bool hasChanged;

        /// <summary>
        /// Edits bestellung in place; besides the address fields it may set LieferanschriftOriginal
        /// and LieferanschriftChanges.
        /// </summary>
        public static void Check(DatabaseConnector unicorn, UShop shop, Draderel.Interface.Bestellung bestellung)
        {
            // The state is static, so it is cleared here to keep results of a previous order out
            // of this one.
            changes = string.Empty;
            hasChanged = false;

            // Runs before the settings check, so Lieferanschrift and its Adresse are non-null even
            // when validation is switched off.
            FillLieferanschriftIfEmpty(bestellung);
            ShopSettings shopSettings = SettingsConnector.LoadSettings(unicorn, shop, false);
            
            isAdressvalidiererActive = shopSettings.AdressvalidiererActive;
            if (!isAdressvalidiererActive)
                return;

            // The snapshot is taken before any edits so the comparison at the end can tell whether
            // the address changed.
            FillLieferanschriftOriginal(bestellung);
            differenceLimit = shopSettings.DifferenceLimit;
            // Example: a configured limit of 0.3 becomes 0.5, so Uebernehme never accepts a value
            // scoring below that.
            if (differenceLimit < 0.5)
                differenceLimit = 0.5;

            // Packstation and Postfiliale addresses are left alone; ToLower makes the match
            // case-insensitive, and both street and note are checked.
            if (TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Straße) && bestellung.Lieferanschrift.Adresse.Straße.ToLower().Contains("packstation"))
                return;
            if (TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Anmerkung) && bestellung.Lieferanschrift.Adresse.Anmerkung.ToLower().Contains("packstation"))
                return;

            if (TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Straße) && bestellung.Lieferanschrift.Adresse.Straße.ToLower().Contains("postfiliale"))
                return;
            if (TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Anmerkung) && bestellung.Lieferanschrift.Adresse.Anmerkung.ToLower().Contains("postfiliale"))
                return;

            Dictionary<string, string> trennung = null;
            // Straße auftrennen

            try
            {
                // Kunden-Adresse zerlegen (also in Straße und Hausnummer)
                if (!TextUtils.HasContent(bestellung.Kunde.Adresse.Hausnummer) && bestellung.Kunde.Adresse.Straße.Any(c => char.IsDigit(c)))
                {
                    // Only tried when no house number is set and the street contains a digit; a
                    // null street throws inside Any, and the empty catch then keeps the fields as
                    // they are.
                    trennung = AddressUtils.trenneStrasseHausnummer(bestellung.Kunde.Adresse.Straße);
                    if (trennung != null && trennung["Straße"] != null && TextUtils.HasContent(trennung["Straße"]))
                        bestellung.Kunde.Adresse.Straße = trennung["Straße"];
                    if (trennung != null && trennung["Hausnummer"] != null && TextUtils.HasContent(trennung["Hausnummer"]))
                        bestellung.Kunde.Adresse.Hausnummer = trennung["Hausnummer"];
                }
            }
            catch
            {
            }
            try
            {
                // Lieferanschrift zerlegen (also in Straße und Hausnummer)
                if (!TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Hausnummer) && bestellung.Lieferanschrift.Adresse.Straße.Any(c => char.IsDigit(c)))
                {
                    // Same split for the delivery address; only this one changes the geocoding
                    // query.
                    trennung = AddressUtils.trenneStrasseHausnummer(bestellung.Lieferanschrift.Adresse.Straße);
                    if (trennung != null && trennung["Straße"] != null && TextUtils.HasContent(trennung["Straße"]))
                        bestellung.Lieferanschrift.Adresse.Straße = trennung["Straße"];
                    if (trennung != null && trennung["Hausnummer"] != null && TextUtils.HasContent(trennung["Hausnummer"]))
                        bestellung.Lieferanschrift.Adresse.Hausnummer = trennung["Hausnummer"];
                }
            }
            catch
            {
            }
          
            // Example: street "Hauptstr", number "5", PLZ "12345", Ort "Berlin" and Land
            // "Deutschland" give "Hauptstr 5,12345 Berlin,Deutschland", with each part passed
            // through EncodeWhitespaces.
            string adresse = string.Empty;

            // trennung is non-null here if either split ran; when a house number exists but the
            // street is empty, the note stands in as the street part.
            if (trennung != null && TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Hausnummer) && !TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Straße) && TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Anmerkung))
                adresse += bestellung.Lieferanschrift.Adresse.Anmerkung.EncodeWhitespaces();
            if (TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Straße))
                adresse += bestellung.Lieferanschrift.Adresse.Straße.EncodeWhitespaces();
            if (TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Hausnummer))
                adresse += (" " + bestellung.Lieferanschrift.Adresse.Hausnummer).EncodeWhitespaces();
            if (TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.PLZ))
                adresse += "," + (bestellung.Lieferanschrift.Adresse.PLZ + " ").EncodeWhitespaces();
            if (TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Ort))
                adresse += bestellung.Lieferanschrift.Adresse.Ort.EncodeWhitespaces() + ",";
            if (TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Bundesland))
                adresse += bestellung.Lieferanschrift.Adresse.Bundesland.EncodeWhitespaces() + ",";
            if (bestellung.Lieferanschrift.Adresse.Land != null && TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Land.Deutsch))
                adresse += bestellung.Lieferanschrift.Adresse.Land.Deutsch.EncodeWhitespaces();
            else if (bestellung.Lieferanschrift.Adresse.Land != null && TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Land.Englisch))
                adresse += bestellung.Lieferanschrift.Adresse.Land.Englisch.EncodeWhitespaces();
            
            // Nothing to geocode when every part is empty.
            if (!TextUtils.HasContent(adresse))
                return;
            
            // Drops the trailing comma left when Ort or Bundesland is the last part present.
            if (TextUtils.LastChar(adresse).Equals(","))
				adresse = adresse.Remove(adresse.Length - 1);

            string url = "https://maps.googleapis.com/maps/api/geocode/json?address=" + adresse + "&sensor=false&language=de";
            
            string answer = string.Empty;
            // A failed request is swallowed and leaves answer empty, which ends the check below.
            try
            {
                answer = HttpUtils.Get(url, Encoding.UTF8);
            }
            catch
            {
            }
            
            if (!TextUtils.HasContent(answer))
                return;

            GoogleAnswer googleAnswer = JsonConvert.DeserializeObject<GoogleAnswer>(answer);
            // Only an "OK" status with at least one result is used, and only the first result is
            // read; otherwise LieferanschriftOriginal stays set and LieferanschriftChanges stays
            // untouched.
            if (googleAnswer.status.Equals("OK"))
            {
                if (googleAnswer.results.Length > 0)
                {
                    // These flags stay true for later components, so a street_address component is
                    // split only when no earlier route or newly filled street_number was seen.
                    bool isRoute = false;
                    bool isStreetNumber = false;
                    foreach (AddressComponent component in googleAnswer.results[0].address_components)
                    {
                        if (component.types.Contains("route"))
                        {
                            isRoute = true;
                            bestellung.Lieferanschrift.Adresse.Straße = Uebernehme(bestellung.Lieferanschrift.Adresse.Straße,
                                TextUtils.HasContent(component.long_name) ? component.long_name : component.short_name);
                        }
                        // A house number from the service is taken only when the order has none.
                        if (component.types.Contains("street_number"))
                            if (bestellung.Lieferanschrift.Adresse.Hausnummer == null || !TextUtils.HasContent(bestellung.Lieferanschrift.Adresse.Hausnummer))
                            {
                                isStreetNumber = true;
                                bestellung.Lieferanschrift.Adresse.Hausnummer = Uebernehme(bestellung.Lieferanschrift.Adresse.Hausnummer,
                                    TextUtils.HasContent(component.long_name) ? component.long_name : component.short_name);
                            }
                        // Cleared for each component so the split below never reuses a result from
                        // the street splitting above.
                        trennung = null;
                        if (component.types.Contains("street_address") && !isRoute && !isStreetNumber)
                        {
                            trennung = AddressUtils.trenneStrasseHausnummer(
                                TextUtils.HasContent(component.long_name) ? component.long_name : component.short_name);
                            bestellung.Lieferanschrift.Adresse.Straße = Uebernehme(bestellung.Lieferanschrift.Adresse.Straße, trennung["Straße"]);
                            bestellung.Lieferanschrift.Adresse.Hausnummer = Uebernehme(bestellung.Lieferanschrift.Adresse.Hausnummer, trennung["Hausnummer"]);
                        }
                        if (component.types.Contains("postal_code"))
                            bestellung.Lieferanschrift.Adresse.PLZ = Uebernehme(bestellung.Lieferanschrift.Adresse.PLZ, TextUtils.HasContent(component.long_name) ? component.long_name : component.short_name);
                        if (component.types.Contains("locality"))
                            bestellung.Lieferanschrift.Adresse.Ort = Uebernehme(bestellung.Lieferanschrift.Adresse.Ort, TextUtils.HasContent(component.long_name) ? component.long_name : component.short_name);
                        // A country is filled in only when missing, and then always as Germany,
                        // whatever the service returned.
                        if (component.types.Contains("country") && bestellung.Lieferanschrift.Adresse.Land == null)
                            bestellung.Lieferanschrift.Adresse.Land = new Draderel.Interface.Land("DE", "Deutschland", "Germany", true, "Europa", "Allemagne", "DEU", string.Empty, string.Empty, "0049");
                    }
                    // If no change below 0.95 was accepted, or the result equals the snapshot
                    // ignoring case, the original is dropped and the order shows no correction.
                    if (!hasChanged || bestellung.Lieferanschrift.ToString().Equals(bestellung.LieferanschriftOriginal.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        bestellung.LieferanschriftOriginal = null;
                        return;
                    }
                    bestellung.LieferanschriftChanges = changes;
                }
            }
        }

        /// <summary>
        /// Makes Kunde, its Adresse, Lieferanschrift and its Adresse non-null; missing delivery
        /// parts are filled from ClassUtils.DeepCopy of the customer data, and a new customer
        /// address defaults to Land.DE.
        /// </summary>
        private static void FillLieferanschriftIfEmpty(Interface.Bestellung bestellung)
        {
            if (bestellung.Kunde == null)
                bestellung.Kunde = new Draderel.Interface.Kunde();

            if (bestellung.Kunde.Adresse == null)
                bestellung.Kunde.Adresse = new Draderel.Interface.Adresse { Land = Draderel.Interface.Land.DE };

            if (bestellung.Lieferanschrift == null)
            {
                bestellung.Lieferanschrift = new Draderel.Interface.Anschrift();
                bestellung.Lieferanschrift = Draderel.Utils.ClassUtils.DeepCopy(bestellung.Kunde);
            }

            if (bestellung.Lieferanschrift.Adresse == null)
            {
                bestellung.Lieferanschrift.Adresse = new Adresse();
                bestellung.Lieferanschrift.Adresse = Draderel.Utils.ClassUtils.DeepCopy(bestellung.Kunde.Adresse);
            }
        }

        /// <summary>
        /// An empty Anschrift is assigned first so the snapshot stays non-null if the copy inside
        /// DoCatched does not complete; a missing Adresse gets the same fallback.
        /// </summary>
        private static void FillLieferanschriftOriginal(Interface.Bestellung bestellung)
        {
            bestellung.LieferanschriftOriginal = new Draderel.Interface.Anschrift();

            ExceptionUtils.DoCatched(() => bestellung.LieferanschriftOriginal = bestellung.Lieferanschrift.DeepCopy(), false, Log.LogLevel.BASE);

            if (bestellung.LieferanschriftOriginal.Adresse == null)
            {
                bestellung.LieferanschriftOriginal.Adresse = new Draderel.Interface.Adresse();

                ExceptionUtils.DoCatched(() => bestellung.LieferanschriftOriginal.Adresse = bestellung.Lieferanschrift.Adresse.DeepCopy(), false, Log.LogLevel.BASE);
            }
        }

        /// <summary>
        /// Chooses between the order's value alt and the service value neu: an empty alt or a case-
        /// and trim-insensitive match returns neu, otherwise the MyStringComparer score decides.
        /// Example with limit 0.5: a score of 0.7 returns neu and records a change, 0.97 returns
        /// neu silently, and 0.3 keeps alt.
        /// </summary>
        static string Uebernehme(string alt, string neu)
        {
            if (alt == null || !TextUtils.HasContent(alt))
                return neu;

            if (alt.ToLower().Trim().Equals(neu.ToLower().Trim(), StringComparison.OrdinalIgnoreCase))
                return neu;

            float newDifference = new Draderel.Utils.MyStringComparer().IsEqual(alt, neu);
            if (newDifference >= differenceLimit)
            {
                if (newDifference < 0.95) // Da ich zurzeit annehme, dass kleine "neu"Antworten (z.B. Stadtnamen) nichtig sind, soll dem Kunden hier eine hohe Toleranz gelassen werden.
                {
                    hasChanged = true;
                    // Example: taking "Berlin" and then "10115" yields "Berlin || 10115".
                    changes += string.Format("{0}{1}", TextUtils.HasContent(changes) ? " || " : string.Empty, neu);
                }
                return neu;
            }
            else
                return alt;
        }
    }

    /// <summary>
    /// JSON shape of the geocoding response for JsonConvert; property names match the response
    /// keys.
    /// </summary>
    class GoogleAnswer
    {
        public Result[] results { get; set; }
        public string status { get; set; }
    }
    class Result
    {
        public AddressComponent[] address_components { get; set; }
        public string formatted_address { get; set; }
        public Geometry geometry { get; set; }
        public string[] types { get; set; }
        public bool partial_match { get; set; }
    }
    class AddressComponent
    {
        public string long_name { get; set; }
        public string short_name { get; set; }
        public string[] types { get; set; }
    }
    class Geometry
    {
        public Location location { get; set; }
        public string location_type { get; set; }
        public Viewport viewport { get; set; }
        public Bounds bounds { get; set; }
    }
    class Location
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }
    class Viewport
    {
        public Northeast northeast { get; set; }
        public Northwest northwest { get; set; }
        public Southeast southeast { get; set; }
        public Southwest southwest { get; set; }
    }
    class Bounds
    {
        public Northeast northeast { get; set; }
        public Northwest northwest { get; set; }
        public Southeast southeast { get; set; }
        public Southwest southwest { get; set; }
    }
    class Northeast
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }
    class Northwest
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }
    class Southeast
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }
    class Southwest
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }
}
