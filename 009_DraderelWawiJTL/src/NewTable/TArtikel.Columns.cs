/*
 * Adds a nested enum to the partial article table class that names its columns as symbolic
 * constants. Each member gets the default int values in declaration order, starting at zero.
 */
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Exchange;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Wawi.JTL;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Wawi.JTL.Table;

namespace Draderel.Wawi.JTL.NewTable
{
    public partial class TArtikel : WawiTable
    {
        /// <summary>
        /// Turns off the casing-analysis warning CA1709 for the identifier part "Name" within this
        /// enum.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Name")]
        public enum Columns
        {
            /// <summary>
            /// With no explicit values, ID is 0, ArtNr is 1 and VKNetto is 2. Inserting or
            /// reordering a member shifts the number of every later member.
            /// </summary>
            ID, ArtNr, VKNetto, UVP, Anmerkung, Preisliste, Aktiv, 
            Lagerbestand, Mindestbestellmaenge, Barcode, Erloeskonto,
            TopArtikel, Inet, DelInet, Gewicht, Neu, LagerArtikel, Teilbar, LagerAktiv, LagerKleinerNull, Midestbestand,
            EKNetto, EbayPreis, LagerVariation, Delete, Mod, Packeinheit, VPE, VPEWert, Suchbegriffe,
            Taric, Herkunftsland, Steuerklasse, Erstelldatum, Erscheinungsdatum, Sort, Versandklasse,
            ArtGewicht, HAN, Serie, ISBN, UNNummer, Gefahrnr, ASIN,
            EigenschaftKombi, VaterArtikel, IstVater, IstMindestbestand, Abnahmeintervall, Stueckliste,
            UPC, Warengruppe, EPID, MHD, Charge, NichtBestellbar, AmazonVK, PufferTyp, Puffer,
            ProzentualePreisStaffelAktiv, SeriennummernVerfolgung, Hersteller, LieferStatus, MassEinheit, MassMenge, GrundPreisEinheit, GrundpreisMenge,
            Breite, Hoehe, Laenge, VPEEinheit, LiefertageWennAusverkauft, VerkaufsEinheit, Bearbeitungszeit, ZulaufVerfuegbarAm,
            AutomatischeLiefertageberechnung, LetzterEK, DLetzterEK, BenutzerLetzteAenderung, ZulaufVerfuegbarMenge, NeuImSortiment, EbayAbgleich, AmazonFNSKU,
            /// <summary>
            /// Zustand is the last of 84 members, so its value is 83.
            /// </summary>
            Zustand
        }
    }
}
