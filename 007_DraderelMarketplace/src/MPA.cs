/*
 * Defines three enums of marketplace options; only OrderBestätigung gives its members explicit
 * values, 0 to 3.
 */
namespace Draderel.Marketplace
{
    public enum OrderBestätigung
    {
        LagerbestandVerfuegbar = 0,
        BeiVersand = 1,
        ManuellDurchHändler = 2,
        Immer = 3
    }
    public enum UploadType
    {
        Add,
        Set,
        Del,
        SetQuick
    }

    public enum PurgeOrder
    {
        KategorieArtikel,
        ArtikelKategorie
    }
}
