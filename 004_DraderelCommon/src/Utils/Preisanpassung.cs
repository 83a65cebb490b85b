using System;

namespace Draderel.Common.Utils
{
    /// <summary>
    /// Price adaptation of the article filter: a fixed surcharge and a percentage applied in the
    /// given order, then rounded to cents or, with smoothing, to the nearest price with the given
    /// cent ending.
    /// </summary>
    public static class Preisanpassung
    {
        /// <param name="reihenfolge">"fix,prozent" adds the surcharge first, "prozent,fix" the percentage.</param>
        /// <param name="endung">Cent ending for smoothing (0, 50, 99, 49, 95, 45).</param>
        /// <param name="runden">"commercial" to the nearest, "aufrunden" up, anything else down.</param>
        public static decimal berechnen(double preis, double aufschlag, double prozent, string reihenfolge, bool glaetten, int endung, string runden)
        {
            double result = reihenfolge == "prozent,fix"
                ? preis * (1 + prozent / 100) + aufschlag
                : (preis + aufschlag) * (1 + prozent / 100);
            decimal value = (decimal)result;

            if (!glaetten)
            {
                return Round(value * 100, runden) / 100;
            }

            decimal ending = endung / 100m;
            decimal below = Math.Floor(value - ending) + ending;
            decimal above = below + 1;
            if (below == value)
            {
                return value;
            }
            switch (runden)
            {
                case "commercial":
                    return value - below < above - value ? below : above;
                case "aufrunden":
                    return above;
                default:
                    return below;
            }
        }

        private static decimal Round(decimal value, string runden)
        {
            switch (runden)
            {
                case "commercial":
                    return Math.Round(value, MidpointRounding.AwayFromZero);
                case "aufrunden":
                    return Math.Ceiling(value);
                default:
                    return Math.Floor(value);
            }
        }
    }
}
