-- Stand-in for the JTL-Wawi database (eazybusiness): the tables and views that the table classes
-- of 009_DraderelWawiJTL map (their TableName and RegisterColumn names), generated from them,
-- and the JTL procedures the code calls (spgetandupdatepk is in sqlserver.sql). The views are
-- plain tables here, filled like tables; the program's own draderel_* objects are not part of
-- the host and come with the program's schema. Loaded by stubs/mariadb.sh into eazybusiness.

-- TAdressExportVorlage
CREATE TABLE IF NOT EXISTS "tAdressdatenExportVorlage" (
    "kAdressdatenExportVorlage" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL,
    "cPathTemplate" VARCHAR(255) NULL,
    "cFilenameTemplate" VARCHAR(255) NULL,
    "nExistingFileAction" BIGINT NULL
);
-- TAdresse
CREATE TABLE IF NOT EXISTS "tadresse" (
    "kAdresse" BIGINT NOT NULL PRIMARY KEY,
    "kInetAdresse" BIGINT NULL,
    "kKunde" BIGINT NULL,
    "cFirma" VARCHAR(255) NULL,
    "cAnrede" VARCHAR(255) NULL,
    "cTitel" VARCHAR(255) NULL,
    "cVorname" VARCHAR(255) NULL,
    "cName" VARCHAR(255) NULL,
    "cStrasse" VARCHAR(255) NULL,
    "cPLZ" VARCHAR(255) NULL,
    "cOrt" VARCHAR(255) NULL,
    "cLand" VARCHAR(255) NULL,
    "cTel" VARCHAR(255) NULL,
    "cZusatz" VARCHAR(255) NULL,
    "cAdressZusatz" VARCHAR(255) NULL,
    "cPostID" VARCHAR(255) NULL,
    "cMobil" VARCHAR(255) NULL,
    "cMail" VARCHAR(255) NULL,
    "cFax" VARCHAR(255) NULL,
    "cBundesland" VARCHAR(255) NULL,
    "cISO" VARCHAR(255) NULL,
    "nStandard" BIGINT NULL
);
-- TArtikel, TArtikel2
CREATE TABLE IF NOT EXISTS "tArtikel" (
    "kArtikel" BIGINT NOT NULL PRIMARY KEY,
    "cArtNr" VARCHAR(255) NULL,
    "fVKNetto" DECIMAL(18,4) NULL,
    "fUVP" DECIMAL(18,4) NULL,
    "cAnmerkung" TEXT NULL,
    "cPreisliste" VARCHAR(255) NULL,
    "cAktiv" VARCHAR(255) NULL,
    "nLagerbestand" BIGINT NULL,
    "nMindestbestellmaenge" BIGINT NULL,
    "cBarcode" VARCHAR(255) NULL,
    "cErloeskonto" VARCHAR(255) NULL,
    "cTopArtikel" VARCHAR(255) NULL,
    "cInet" VARCHAR(255) NULL,
    "cDelInet" VARCHAR(255) NULL,
    "fGewicht" DECIMAL(18,4) NULL,
    "cNeu" VARCHAR(255) NULL,
    "cLagerArtikel" VARCHAR(255) NULL,
    "cTeilbar" VARCHAR(255) NULL,
    "cLagerAktiv" VARCHAR(255) NULL,
    "cLagerKleinerNull" VARCHAR(255) NULL,
    "nMidestbestand" BIGINT NULL,
    "fEKNetto" DECIMAL(18,4) NULL,
    "fEbayPreis" DECIMAL(18,4) NULL,
    "cLagerVariation" VARCHAR(255) NULL,
    "nDelete" BIGINT NULL,
    "dMod" DATETIME NULL,
    "fPackeinheit" DECIMAL(18,4) NULL,
    "nVPE" BIGINT NULL,
    "fVPEWert" DECIMAL(18,4) NULL,
    "cSuchbegriffe" VARCHAR(255) NULL,
    "cTaric" VARCHAR(255) NULL,
    "cHerkunftsland" VARCHAR(255) NULL,
    "kSteuerklasse" BIGINT NULL,
    "dErstelldatum" DATETIME NULL,
    "dErscheinungsdatum" DATETIME NULL,
    "nSort" BIGINT NULL,
    "kVersandklasse" BIGINT NULL,
    "fArtGewicht" DECIMAL(18,4) NULL,
    "cHAN" VARCHAR(255) NULL,
    "cSerie" VARCHAR(255) NULL,
    "cISBN" VARCHAR(255) NULL,
    "cUNNummer" VARCHAR(255) NULL,
    "cGefahrnr" VARCHAR(255) NULL,
    "cASIN" VARCHAR(255) NULL,
    "kEigenschaftKombi" BIGINT NULL,
    "kVaterArtikel" BIGINT NULL,
    "nIstVater" BIGINT NULL,
    "nIstMindestbestand" BIGINT NULL,
    "fAbnahmeintervall" DECIMAL(18,4) NULL,
    "kStueckliste" BIGINT NULL,
    "cUPC" VARCHAR(255) NULL,
    "kWarengruppe" BIGINT NULL,
    "cEPID" VARCHAR(255) NULL,
    "nMHD" BIGINT NULL,
    "nCharge" BIGINT NULL,
    "nNichtBestellbar" BIGINT NULL,
    "fAmazonVK" DECIMAL(18,4) NULL,
    "nPufferTyp" BIGINT NULL,
    "nPuffer" BIGINT NULL,
    "nProzentualePreisStaffelAktiv" BIGINT NULL,
    "nSeriennummernVerfolgung" BIGINT NULL,
    "kHersteller" BIGINT NULL,
    "kLieferStatus" BIGINT NULL,
    "kMassEinheit" BIGINT NULL,
    "fMassMenge" DECIMAL(18,4) NULL,
    "kGrundPreisEinheit" BIGINT NULL,
    "fGrundpreisMenge" DECIMAL(18,4) NULL,
    "fBreite" DECIMAL(18,4) NULL,
    "fHoehe" DECIMAL(18,4) NULL,
    "fLaenge" DECIMAL(18,4) NULL,
    "kVPEEinheit" BIGINT NULL,
    "nLiefertageWennAusverkauft" BIGINT NULL,
    "kVerkaufsEinheit" BIGINT NULL,
    "nBearbeitungszeit" BIGINT NULL,
    "dZulaufVerfuegbarAm" DATETIME NULL,
    "nAutomatischeLiefertageberechnung" BIGINT NULL,
    "fLetzterEK" DECIMAL(18,4) NULL,
    "dLetzterEK" DATETIME NULL,
    "kBenutzerLetzteAenderung" BIGINT NULL,
    "nZulaufVerfuegbarMenge" BIGINT NULL,
    "dNeuImSortiment" DATETIME NULL,
    "nEbayAbgleich" BIGINT NULL,
    "cAmazonFNSKU" VARCHAR(255) NULL,
    "kZustand" BIGINT NULL,
    "cName" VARCHAR(255) NULL,
    "cBeschreibung" TEXT NULL,
    "cKurzBeschreibung" TEXT NULL,
    "fMwSt" DECIMAL(18,4) NULL,
    "fLagerbestand" DECIMAL(18,4) NULL
);
-- TArtikelAttribut
CREATE TABLE IF NOT EXISTS "tArtikelAttribut" (
    "kArtikelAttribut" BIGINT NOT NULL PRIMARY KEY,
    "kArtikel" BIGINT NULL,
    "kAttribut" BIGINT NULL,
    "kShop" BIGINT NULL
);
-- TArtikelAttribute
CREATE TABLE IF NOT EXISTS "tArtikelAttribute" (
    "kArtikelAttribute" BIGINT NOT NULL PRIMARY KEY,
    "kArtikel" BIGINT NULL,
    "cName" VARCHAR(255) NULL,
    "cValue" TEXT NULL
);
-- TArtikelAttributSprache
CREATE TABLE IF NOT EXISTS "tArtikelAttributSprache" (
    "kArtikelAttribut" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "cWertVarchar" VARCHAR(255) NULL,
    "nWertInt" BIGINT NULL,
    "fWertDecimal" DECIMAL(18,4) NULL,
    "dWertDateTime" DATETIME NULL
);
-- TArtikelBeschreibung
CREATE TABLE IF NOT EXISTS "tArtikelBeschreibung" (
    "kArtikel" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "kPlattform" BIGINT NULL,
    "kShop" BIGINT NULL,
    "cName" VARCHAR(255) NULL,
    "cBeschreibung" TEXT NULL,
    "cKurzBeschreibung" TEXT NULL
);
-- TArtikelBild
CREATE TABLE IF NOT EXISTS "tArtikelBild" (
    "kArtikelBild" BIGINT NOT NULL PRIMARY KEY,
    "kArtikel" BIGINT NULL,
    "cPath" VARCHAR(255) NULL,
    "bBild" LONGBLOB NULL,
    "nSize" BIGINT NULL,
    "cDelInet" VARCHAR(255) NULL,
    "cInet" VARCHAR(255) NULL,
    "nNr" BIGINT NULL,
    "cInetPict" VARCHAR(255) NULL,
    "dMod" VARCHAR(255) NULL,
    "kMainArtikelBild" BIGINT NULL
);
-- TArtikelbildPlattform
CREATE TABLE IF NOT EXISTS "tArtikelbildPlattform" (
    "kArtikelbildPlattform" BIGINT NOT NULL PRIMARY KEY,
    "kArtikel" BIGINT NULL,
    "kBild" BIGINT NULL,
    "nNr" BIGINT NULL,
    "kPlattform" BIGINT NULL,
    "kShop" BIGINT NULL
);
-- TArtikelkonfiggruppe
CREATE TABLE IF NOT EXISTS "tartikelkonfiggruppe" (
    "kArtikelkonfiggruppe" BIGINT NOT NULL PRIMARY KEY,
    "kArtikel" BIGINT NULL,
    "kKonfiggruppe" BIGINT NULL,
    "nSort" BIGINT NULL
);
-- TArtikelMerkmal
CREATE TABLE IF NOT EXISTS "tArtikelMerkmal" (
    "kMerkmal" BIGINT NULL,
    "kMerkmalWert" BIGINT NULL,
    "kArtikel" BIGINT NULL
);
-- TArtikelShop
CREATE TABLE IF NOT EXISTS "tArtikelShop" (
    "kArtikel" BIGINT NULL,
    "kShop" BIGINT NULL,
    "cInet" VARCHAR(255) NULL,
    "cDelInet" VARCHAR(255) NULL,
    "nAktion" BIGINT NULL,
    "nInBearbeitung" BIGINT NULL
);
-- TArtikelSichtbarkeit
CREATE TABLE IF NOT EXISTS "tArtikelSichtbarkeit" (
    "kArtikel" BIGINT NULL,
    "kKundenGruppe" BIGINT NULL,
    "kShop" BIGINT NULL
);
-- TArtikelSonderpreis
CREATE TABLE IF NOT EXISTS "tArtikelSonderpreis" (
    "kArtikelSonderpreis" BIGINT NOT NULL PRIMARY KEY,
    "kArtikel" BIGINT NULL,
    "nAktiv" BIGINT NULL,
    "dStart" DATETIME NULL,
    "nAnzahl" BIGINT NULL,
    "dEnde" DATETIME NULL,
    "nIstDatum" BIGINT NULL,
    "nIstAnzahl" BIGINT NULL
);
-- TAttribut
CREATE TABLE IF NOT EXISTS "tAttribut" (
    "kAttribut" BIGINT NOT NULL PRIMARY KEY,
    "nIstMehrsprachig" BIGINT NULL,
    "nIstFreifeld" BIGINT NULL,
    "nSortierung" BIGINT NULL,
    "cBeschreibung" TEXT NULL,
    "nBezugstyp" BIGINT NULL,
    "nAusgabeweg" BIGINT NULL,
    "nIstStandard" BIGINT NULL,
    "kFeldTyp" BIGINT NULL,
    "cRegEx" VARCHAR(255) NULL,
    "cGruppeName" VARCHAR(255) NULL,
    "kArtikel" BIGINT NULL,
    "kKategorie" BIGINT NULL,
    "kString" BIGINT NULL,
    "kText" BIGINT NULL,
    "kInt" BIGINT NULL,
    "kFloat" BIGINT NULL,
    "cName" VARCHAR(255) NULL,
    "cInternet" VARCHAR(255) NULL,
    "nPos" BIGINT NULL,
    "nDruck" BIGINT NULL
);
-- TAttributShop
CREATE TABLE IF NOT EXISTS "tAttributShop" (
    "kAttribut" BIGINT NULL,
    "kShop" BIGINT NULL
);
-- TAttributSprache
CREATE TABLE IF NOT EXISTS "tAttributSprache" (
    "kAttribut" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "cName" VARCHAR(255) NULL,
    "cWertListe" TEXT NULL
);
-- TBenutzer
CREATE TABLE IF NOT EXISTS "tbenutzer" (
    "kBenutzer" BIGINT NOT NULL PRIMARY KEY,
    "cLogin" VARCHAR(255) NULL,
    "cName" VARCHAR(255) NULL,
    "kFirma" BIGINT NULL,
    "nAktiv" BIGINT NULL
);
-- TBestelleigenschaft
CREATE TABLE IF NOT EXISTS "tbestelleigenschaft" (
    "kBestellEigenschaft" BIGINT NOT NULL PRIMARY KEY,
    "kEigenschaftWert" BIGINT NULL,
    "kBestellPos" BIGINT NULL,
    "kArtikel" BIGINT NULL,
    "fNettoPreis" DECIMAL(18,4) NULL,
    "cWert" VARCHAR(255) NULL,
    "cName" VARCHAR(255) NULL,
    "kEigenschaft" BIGINT NULL
);
-- TBestellHinweis
CREATE TABLE IF NOT EXISTS "tBestellHinweis" (
    "kBestellHinweis" BIGINT NOT NULL PRIMARY KEY,
    "cText" TEXT NULL
);
-- TBestellpos
CREATE TABLE IF NOT EXISTS "tbestellpos" (
    "kBestellPos" BIGINT NOT NULL PRIMARY KEY,
    "tArtikel_kArtikel" BIGINT NULL,
    "tBestellung_kBestellung" BIGINT NULL,
    "fVKPreis" DECIMAL(18,4) NULL,
    "fMwSt" DECIMAL(18,4) NULL,
    "nAnzahl" DECIMAL(18,4) NULL,
    "cString" VARCHAR(255) NULL,
    "fRabatt" DECIMAL(18,4) NULL,
    "fVKNetto" DECIMAL(18,4) NULL,
    "cArtNr" VARCHAR(255) NULL,
    "nType" BIGINT NULL,
    "cHinweis" TEXT NULL,
    "nHatUpload" BIGINT NULL,
    "cUnique" VARCHAR(255) NULL,
    "kKonfigitem" BIGINT NULL,
    "nDropshipping" BIGINT NULL,
    "fEKNetto" DECIMAL(18,4) NULL,
    "cOrderItemId" VARCHAR(255) NULL,
    "cItemID" VARCHAR(255) NULL,
    "cTransactionID" VARCHAR(255) NULL,
    "kAmazonBestellungPos" BIGINT NULL,
    "nSort" BIGINT NULL,
    "kBestellStueckliste" BIGINT NULL,
    "cStringStandard" VARCHAR(255) NULL
);
-- TBestellStueckliste
CREATE TABLE IF NOT EXISTS "tBestellStueckliste" (
    "kBestellStueckliste" BIGINT NOT NULL PRIMARY KEY,
    "kBestellPos" BIGINT NULL,
    "kStueckliste" BIGINT NULL,
    "kArtikel" BIGINT NULL,
    "fAnzahl" DECIMAL(18,4) NULL
);
-- TBestellung
CREATE TABLE IF NOT EXISTS "tBestellung" (
    "kBestellung" BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    "tRechnung_kRechnung" BIGINT NULL,
    "tBenutzer_kBenutzer" BIGINT NULL,
    "tAdresse_kAdresse" BIGINT NULL,
    "tText_kText" BIGINT NULL,
    "tKunde_kKunde" BIGINT NULL,
    "cBestellNr" VARCHAR(255) NULL,
    "cType" VARCHAR(255) NULL,
    "cAnmerkung" TEXT NULL,
    "dErstellt" DATETIME NULL,
    "nZahlungsziel" BIGINT NULL,
    "tVersandArt_kVersandArt" BIGINT NULL,
    "fVersandBruttoPreis" DECIMAL(18,4) NULL,
    "fRabatt" DECIMAL(18,4) NULL,
    "kInetBestellung" BIGINT NULL,
    "cVersandInfo" VARCHAR(255) NULL,
    "dVersandt" DATETIME NULL,
    "cIdentCode" VARCHAR(255) NULL,
    "cBeschreibung" TEXT NULL,
    "cInet" VARCHAR(255) NULL,
    "dLieferdatum" DATETIME NULL,
    "kBestellHinweis" BIGINT NULL,
    "cErloeskonto" VARCHAR(255) NULL,
    "cWaehrung" VARCHAR(255) NULL,
    "fFaktor" DECIMAL(18,4) NULL,
    "kShop" BIGINT NULL,
    "kFirma" BIGINT NULL,
    "kLogistik" BIGINT NULL,
    "nPlatform" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "fGutschein" DECIMAL(18,4) NULL,
    "dGedruckt" DATETIME NULL,
    "dMailVersandt" DATETIME NULL,
    "cInetBestellNr" VARCHAR(255) NULL,
    "kZahlungsArt" BIGINT NULL,
    "kLieferAdresse" BIGINT NULL,
    "kRechnungsAdresse" BIGINT NULL,
    "nIGL" BIGINT NULL,
    "nUStFrei" BIGINT NULL,
    "cStatus" VARCHAR(255) NULL,
    "dVersandMail" DATETIME NULL,
    "dZahlungsMail" DATETIME NULL,
    "cUserName" VARCHAR(255) NULL,
    "cVerwendungszweck" VARCHAR(255) NULL,
    "fSkonto" DECIMAL(18,4) NULL,
    "kColor" BIGINT NULL,
    "nStorno" BIGINT NULL,
    "cModulID" VARCHAR(255) NULL,
    "nZahlungsTyp" BIGINT NULL,
    "nHatUpload" BIGINT NULL,
    "fZusatzGewicht" DECIMAL(18,4) NULL,
    "nKomplettAusgeliefert" BIGINT NULL,
    "dBezahlt" DATETIME NULL,
    "kSplitBestellung" BIGINT NULL,
    "cPUIZahlungsdaten" VARCHAR(255) NULL,
    "nPrio" BIGINT NULL,
    "cVersandlandISO" VARCHAR(255) NULL,
    "cUstId" VARCHAR(255) NULL,
    "nPremium" BIGINT NULL,
    "cVersandlandWaehrung" VARCHAR(255) NULL,
    "fVersandlandWaehrungFaktor" DECIMAL(18,4) NULL,
    "kRueckhalteGrund" BIGINT NULL
);
-- TBestellungAlt
CREATE TABLE IF NOT EXISTS "tBestellungAlt" (
    "kBestellungAlt" BIGINT NOT NULL PRIMARY KEY,
    "kBestellung" BIGINT NULL,
    "cInetBestellNr" VARCHAR(255) NULL
);
-- TBestellungAttribute
CREATE TABLE IF NOT EXISTS "tBestellungAttribute" (
    "kBestellungAttribute" BIGINT NOT NULL PRIMARY KEY,
    "kBestellung" BIGINT NULL,
    "cName" VARCHAR(255) NULL,
    "cValue" TEXT NULL
);
-- TBestellungAttributeKey
CREATE TABLE IF NOT EXISTS "tBestellungAttributeKey" (
    "kBestellungAttributeKey" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL
);
-- TBestellungColor
CREATE TABLE IF NOT EXISTS "tBestellungColor" (
    "kColor" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL,
    "nColor" BIGINT NULL
);
-- TBestellungEckDaten
CREATE TABLE IF NOT EXISTS "tBestellungEckDaten" (
    "kBestellung" BIGINT NOT NULL PRIMARY KEY,
    "fWert" DECIMAL(18,4) NULL,
    "fZahlung" DECIMAL(18,4) NULL,
    "fGutschrift" DECIMAL(18,4) NULL,
    "fGutschein" DECIMAL(18,4) NULL,
    "fFaktor" DECIMAL(18,4) NULL,
    "cWaehrung" VARCHAR(255) NULL
);
-- TArtikelBildContent, TBild
CREATE TABLE IF NOT EXISTS "tBild" (
    "kBild" BIGINT NOT NULL PRIMARY KEY,
    "bBild" LONGBLOB NULL,
    "cQuelle" VARCHAR(255) NULL,
    "nDateigroesse" BIGINT NULL,
    "nBreite" BIGINT NULL,
    "nHoehe" BIGINT NULL,
    "cHash" VARCHAR(255) NULL,
    "cChecksum" VARCHAR(255) NULL,
    "nVorschauDateigroesse" BIGINT NULL,
    "nVorschauBreite" BIGINT NULL,
    "nVorschauHoehe" BIGINT NULL,
    "dErstellt" DATETIME NULL,
    "dAenderung" DATETIME NULL
);
-- TEigenschaft
CREATE TABLE IF NOT EXISTS "teigenschaft" (
    "kEigenschaft" BIGINT NOT NULL PRIMARY KEY,
    "kArtikel" BIGINT NULL,
    "cWaehlbar" VARCHAR(255) NULL,
    "nSort" BIGINT NULL,
    "cTyp" VARCHAR(255) NULL,
    "cAktiv" VARCHAR(255) NULL,
    "cName" VARCHAR(255) NULL
);
-- TEigenschaftKombiWert
CREATE TABLE IF NOT EXISTS "tEigenschaftKombiWert" (
    "kEigenschaftKombi" BIGINT NULL,
    "kEigenschaft" BIGINT NULL,
    "kEigenschaftWert" BIGINT NULL
);
-- TEigenschaftSprache
CREATE TABLE IF NOT EXISTS "tEigenschaftSprache" (
    "kEigenschaft" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "cName" VARCHAR(255) NULL
);
-- TEigenschaftwert
CREATE TABLE IF NOT EXISTS "teigenschaftwert" (
    "kEigenschaftWert" BIGINT NOT NULL PRIMARY KEY,
    "kEigenschaft" BIGINT NULL,
    "fAufpreis" DECIMAL(18,4) NULL,
    "fAufpreisNetto" DECIMAL(18,4) NULL,
    "fGewichtDiff" DECIMAL(18,4) NULL,
    "cArtNr" VARCHAR(255) NULL,
    "nSort" BIGINT NULL,
    "fLagerbestand" DECIMAL(18,4) NULL,
    "fPackeinheit" DECIMAL(18,4) NULL,
    "cBarcode" VARCHAR(255) NULL,
    "cAktiv" VARCHAR(255) NULL,
    "cInet" VARCHAR(255) NULL,
    "cName" VARCHAR(255) NULL
);
-- TEigenschaftWertPict
CREATE TABLE IF NOT EXISTS "tEigenschaftWertPict" (
    "kEigenschaftWertPict" BIGINT NOT NULL PRIMARY KEY,
    "kEigenschaftWert" BIGINT NULL,
    "kBild" BIGINT NULL,
    "nInet" BIGINT NULL,
    "kPlattform" BIGINT NULL,
    "kShop" BIGINT NULL
);
-- TEigenschaftWertSprache
CREATE TABLE IF NOT EXISTS "tEigenschaftWertSprache" (
    "kEigenschaftWert" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "cName" VARCHAR(255) NULL
);
-- TEinstellungen
CREATE TABLE IF NOT EXISTS "teinstellungen" (
    "kEinstellungen" BIGINT NOT NULL PRIMARY KEY,
    "cKopfPic" VARCHAR(255) NULL,
    "cDrucker" VARCHAR(255) NULL,
    "fMwSt" DECIMAL(18,4) NULL,
    "nZahlungsziel" BIGINT NULL,
    "cFax" VARCHAR(255) NULL,
    "cLagerbestand" VARCHAR(255) NULL,
    "cLootSize" VARCHAR(255) NULL,
    "cLagerKleinerNull" VARCHAR(255) NULL,
    "cFaxParam" VARCHAR(255) NULL,
    "cRechnung2x" VARCHAR(255) NULL,
    "cRechnungsDrucker" VARCHAR(255) NULL,
    "cUSt" VARCHAR(255) NULL,
    "cEtikettDrucker" VARCHAR(255) NULL,
    "nRunden" BIGINT NULL,
    "nLog" BIGINT NULL,
    "cLogPfad" VARCHAR(255) NULL,
    "cLieferschein2x" VARCHAR(255) NULL,
    "nLagerAnzahl" BIGINT NULL,
    "cBeschreibung" TEXT NULL,
    "nAuftragAendern" BIGINT NULL,
    "nSNAbfragen" BIGINT NULL
);
-- TExportVorlage
CREATE TABLE IF NOT EXISTS "tExportVorlage" (
    "kExportVorlage" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL,
    "cPathTemplate" VARCHAR(255) NULL,
    "cFilenameTemplate" VARCHAR(255) NULL
);
-- TFirma
CREATE TABLE IF NOT EXISTS "tfirma" (
    "kFirma" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL,
    "cUnternehmer" VARCHAR(255) NULL,
    "cStrasse" VARCHAR(255) NULL,
    "cPLZ" VARCHAR(255) NULL,
    "cOrt" VARCHAR(255) NULL,
    "cLand" VARCHAR(255) NULL,
    "cTel" VARCHAR(255) NULL,
    "cFax" VARCHAR(255) NULL,
    "cEMail" VARCHAR(255) NULL,
    "cWWW" VARCHAR(255) NULL,
    "cBLZ" VARCHAR(255) NULL,
    "cKontoNr" VARCHAR(255) NULL,
    "cBank" VARCHAR(255) NULL,
    "cSteuerNr" VARCHAR(255) NULL,
    "cInet" VARCHAR(255) NULL,
    "cIntrashipKdNr" VARCHAR(255) NULL,
    "cUPSKdNr" VARCHAR(255) NULL,
    "cIBAN" VARCHAR(255) NULL,
    "cBIC" VARCHAR(255) NULL,
    "cKopfGrafik" VARCHAR(255) NULL,
    "cFusszeile" VARCHAR(255) NULL,
    "cKontoInhaber" VARCHAR(255) NULL,
    "cAktiv" VARCHAR(255) NULL,
    "cGlaeubigerID" VARCHAR(255) NULL,
    "cLandISO" VARCHAR(255) NULL
);
-- TFirmaUstIdNr
CREATE TABLE IF NOT EXISTS "tFirmaUStIdNr" (
    "kFirmaUStIdNr" BIGINT NOT NULL PRIMARY KEY,
    "kFirma" BIGINT NULL,
    "cLandISO" VARCHAR(255) NULL,
    "cUStId" VARCHAR(255) NULL,
    "nLieferschwelleErreicht" BIGINT NULL
);
-- TEbayItem
CREATE TABLE IF NOT EXISTS "ebay_item" (
    "kEbayItem" BIGINT NOT NULL PRIMARY KEY,
    "ItemID" BIGINT NULL,
    "PrimaryCategoryId" BIGINT NULL
);
-- TFloat
CREATE TABLE IF NOT EXISTS "tfloat" (
    "kFloat" BIGINT NOT NULL PRIMARY KEY,
    "fValue" DECIMAL(18,4) NULL
);
-- THersteller
CREATE TABLE IF NOT EXISTS "tHersteller" (
    "kHersteller" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL,
    "cHomepage" VARCHAR(255) NULL,
    "nSort" BIGINT NULL,
    "cMetaTitle" VARCHAR(255) NULL,
    "cMetaKeywords" VARCHAR(255) NULL,
    "cMetaDescription" VARCHAR(255) NULL,
    "cBeschreibung" TEXT NULL,
    "cSeo" VARCHAR(255) NULL
);
-- THintergrundDienst
CREATE TABLE IF NOT EXISTS "tHintergrundDienst" (
    "nSek" BIGINT NULL,
    "nKeinShop" BIGINT NULL,
    "nKundenupdate" BIGINT NULL,
    "nAktiv" BIGINT NULL,
    "nReDrucken" BIGINT NULL,
    "nWebshopAuftrag" BIGINT NULL,
    "nKeinEbay" BIGINT NULL,
    "nEbaySmall" BIGINT NULL,
    "nEbayAuftrag" BIGINT NULL,
    "nKeinAmazon" BIGINT NULL,
    "nAmazonAuftrag" BIGINT NULL,
    "nEbayBestand" BIGINT NULL,
    "nWaehrung" BIGINT NULL,
    "nRepricer" BIGINT NULL,
    "nRetourenErstellen" BIGINT NULL,
    "nUpdateBilderBeschreibung" BIGINT NULL
);
-- TInetzahlungsinfo
CREATE TABLE IF NOT EXISTS "tinetzahlungsinfo" (
    "kInetZahlungsInfo" BIGINT NOT NULL PRIMARY KEY,
    "kInetBestellung" BIGINT NULL,
    "cBankName" VARCHAR(255) NULL,
    "cBLZ" VARCHAR(255) NULL,
    "cKontoNr" VARCHAR(255) NULL,
    "cKartenNr" VARCHAR(255) NULL,
    "cGueltigkeit" VARCHAR(255) NULL,
    "cCVV" VARCHAR(255) NULL,
    "cKartenTyp" VARCHAR(255) NULL,
    "cInhaber" VARCHAR(255) NULL,
    "kBestellung" BIGINT NULL,
    "kShop" BIGINT NULL,
    "cIBAN" VARCHAR(255) NULL,
    "cBIC" VARCHAR(255) NULL
);
-- TInt
CREATE TABLE IF NOT EXISTS "tint" (
    "kInt" BIGINT NOT NULL PRIMARY KEY,
    "nValue" BIGINT NULL
);
-- TKategorie, TKategorie2
CREATE TABLE IF NOT EXISTS "tkategorie" (
    "kKategorie" BIGINT NOT NULL PRIMARY KEY,
    "kOberKategorie" BIGINT NULL,
    "nSort" BIGINT NULL,
    "cAktiv" VARCHAR(255) NULL,
    "cName" VARCHAR(255) NULL,
    "cBeschreibung" TEXT NULL,
    "cInet" VARCHAR(255) NULL,
    "cDelInet" VARCHAR(255) NULL,
    "cSeo" VARCHAR(255) NULL
);
-- TKategorieartikel
CREATE TABLE IF NOT EXISTS "tkategorieartikel" (
    "kKategorieArtikel" BIGINT NOT NULL PRIMARY KEY,
    "kArtikel" BIGINT NULL,
    "kKategorie" BIGINT NULL
);
-- TKategorieAttribut
CREATE TABLE IF NOT EXISTS "tKategorieAttribut" (
    "kKategorieAttribut" BIGINT NOT NULL PRIMARY KEY,
    "kKategorie" BIGINT NULL,
    "kAttribut" BIGINT NULL,
    "kShop" BIGINT NULL
);
-- TKategorieAttribute
CREATE TABLE IF NOT EXISTS "tKategorieAttribute" (
    "kKategorieAttribute" BIGINT NOT NULL PRIMARY KEY,
    "kKategorie" BIGINT NULL,
    "cName" VARCHAR(255) NULL,
    "cValue" TEXT NULL
);
-- TKategorieAttributSprache
CREATE TABLE IF NOT EXISTS "tKategorieAttributSprache" (
    "kKategorieAttribut" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "cWertVarchar" VARCHAR(255) NULL,
    "nWertInt" BIGINT NULL,
    "fWertDecimal" DECIMAL(18,4) NULL,
    "dWertDateTime" DATETIME NULL
);
-- TKategoriepict
CREATE TABLE IF NOT EXISTS "tkategoriepict" (
    "kKategoriePict" BIGINT NOT NULL PRIMARY KEY,
    "tKategorie_kKategorie" BIGINT NULL,
    "cPath" VARCHAR(255) NULL,
    "cType" VARCHAR(255) NULL,
    "pict" BIGINT NULL,
    "size" BIGINT NULL,
    "DelInet" VARCHAR(255) NULL,
    "Inet" VARCHAR(255) NULL,
    "dMod" VARCHAR(255) NULL
);
-- TKategorieRabatt
CREATE TABLE IF NOT EXISTS "tKategorieRabatt" (
    "kKategorie" BIGINT NULL,
    "kKundenGruppe" BIGINT NULL,
    "fRabatt" DECIMAL(18,4) NULL
);
-- TKategorieShop
CREATE TABLE IF NOT EXISTS "tKategorieShop" (
    "kKategorie" BIGINT NULL,
    "kShop" BIGINT NULL,
    "cInet" VARCHAR(255) NULL,
    "nAktion" BIGINT NULL
);
-- TKategorieSprache
CREATE TABLE IF NOT EXISTS "tKategorieSprache" (
    "kKategorie" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "cName" VARCHAR(255) NULL,
    "cBeschreibung" TEXT NULL,
    "cTitleTag" VARCHAR(255) NULL,
    "cMetaKeywords" VARCHAR(255) NULL,
    "cMetaDescription" VARCHAR(255) NULL
);
-- TKonfiggruppe
CREATE TABLE IF NOT EXISTS "tkonfiggruppe" (
    "kKonfiggruppe" BIGINT NOT NULL PRIMARY KEY,
    "bild" LONGBLOB NULL,
    "nMin" BIGINT NULL,
    "nMax" BIGINT NULL,
    "nTyp" BIGINT NULL,
    "nSort" BIGINT NULL,
    "cKommentar" VARCHAR(255) NULL
);
-- TKonfiggruppesprache
CREATE TABLE IF NOT EXISTS "tkonfiggruppesprache" (
    "kKonfiggruppe" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "cName" VARCHAR(255) NULL,
    "cBeschreibung" TEXT NULL
);
-- TKonfigitem
CREATE TABLE IF NOT EXISTS "tkonfigitem" (
    "kKonfigitem" BIGINT NOT NULL PRIMARY KEY,
    "kKonfiggruppe" BIGINT NULL,
    "kArtikel" BIGINT NULL,
    "nSort" BIGINT NULL,
    "bName" BIGINT NULL,
    "bPreis" BIGINT NULL
);
-- TKonfigitempreis
CREATE TABLE IF NOT EXISTS "tkonfigitempreis" (
    "kKonfigitem" BIGINT NULL,
    "kKundengruppe" BIGINT NULL,
    "kSteuerklasse" BIGINT NULL,
    "fPreis" DECIMAL(18,4) NULL
);
-- TKonfigitemsprache
CREATE TABLE IF NOT EXISTS "tkonfigitemsprache" (
    "kKonfigitem" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "cName" VARCHAR(255) NULL,
    "cBeschreibung" TEXT NULL
);
-- TKontodaten
CREATE TABLE IF NOT EXISTS "tkontodaten" (
    "kKontoDaten" BIGINT NOT NULL PRIMARY KEY,
    "kKunde" BIGINT NULL,
    "cBankName" VARCHAR(255) NULL,
    "cBLZ" VARCHAR(255) NULL,
    "cKontoNr" VARCHAR(255) NULL,
    "cInhaber" VARCHAR(255) NULL,
    "cKartenNr" VARCHAR(255) NULL,
    "cGueltigkeit" VARCHAR(255) NULL,
    "cCVV" VARCHAR(255) NULL,
    "cKartenTyp" VARCHAR(255) NULL,
    "cIBAN" VARCHAR(255) NULL,
    "cBIC" VARCHAR(255) NULL
);
-- TKunde
CREATE TABLE IF NOT EXISTS "tkunde" (
    "kKunde" BIGINT NOT NULL PRIMARY KEY,
    "cKundenNr" VARCHAR(255) NULL,
    "kInetKunde" BIGINT NULL,
    "kKundenKategorie" BIGINT NULL,
    "cFirma" VARCHAR(255) NULL,
    "cZusatz" VARCHAR(255) NULL,
    "cTitel" VARCHAR(255) NULL,
    "cAnrede" VARCHAR(255) NULL,
    "cVorname" VARCHAR(255) NULL,
    "cName" VARCHAR(255) NULL,
    "cZHaenden" VARCHAR(255) NULL,
    "cTel" VARCHAR(255) NULL,
    "cMobil" VARCHAR(255) NULL,
    "cFax" VARCHAR(255) NULL,
    "cMail" VARCHAR(255) NULL,
    "cStrasse" VARCHAR(255) NULL,
    "cPLZ" VARCHAR(255) NULL,
    "cOrt" VARCHAR(255) NULL,
    "cBundesland" VARCHAR(255) NULL,
    "cLand" VARCHAR(255) NULL,
    "cISO" VARCHAR(255) NULL,
    "cEbayName" VARCHAR(255) NULL,
    "cAdressZusatz" VARCHAR(255) NULL,
    "cUSTID" VARCHAR(255) NULL,
    "cSperre" VARCHAR(255) NULL,
    "dGeburtstag" VARCHAR(255) NULL,
    "nBuyer" BIGINT NULL,
    "nKreditlimit" BIGINT NULL,
    "nDebitorennr" BIGINT NULL,
    "kZahlungsart" BIGINT NULL,
    "cNewsletter" VARCHAR(255) NULL,
    "fRabatt" DECIMAL(18,4) NULL,
    "dErstellt" DATETIME NULL,
    "nZahlungsziel" BIGINT NULL,
    "kKundenGruppe" BIGINT NULL,
    "nDrittland" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "cAktiv" VARCHAR(255) NULL,
    "nMahnstopp" BIGINT NULL,
    "nMahnrhythmus" BIGINT NULL,
    "cHerkunft" VARCHAR(255) NULL
);
-- TKundenAttribut
CREATE TABLE IF NOT EXISTS "tkundenattribut" (
    "kKundenAttribut" BIGINT NOT NULL PRIMARY KEY,
    "kKunde" BIGINT NULL,
    "cName" VARCHAR(255) NULL,
    "cValue" TEXT NULL
);
-- TKundenGruppe
CREATE TABLE IF NOT EXISTS "tKundenGruppe" (
    "kKundenGruppe" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL,
    "fRabatt" DECIMAL(18,4) NULL,
    "nStandard" BIGINT NULL
);
-- TLaufendeNummern
CREATE TABLE IF NOT EXISTS "tLaufendeNummern" (
    "kLaufendeNummer" BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    "cName" VARCHAR(255) NULL,
    "nNummer" BIGINT NULL,
    "cPrefix" VARCHAR(255) NULL,
    "cSuffix" VARCHAR(255) NULL,
    "kFirma" BIGINT NULL,
    "cTable" VARCHAR(255) NULL,
    "cColumn" VARCHAR(255) NULL
);
-- TLiefartikel
CREATE TABLE IF NOT EXISTS "tliefartikel" (
    "kLiefArtikel" BIGINT NOT NULL PRIMARY KEY,
    "tArtikel_kArtikel" BIGINT NULL,
    "tLieferant_kLieferant" BIGINT NULL,
    "nStandard" BIGINT NULL,
    "nDropShipping" BIGINT NULL,
    "fLagerbestand" DECIMAL(18,4) NULL,
    "nLieferzeit" BIGINT NULL,
    "fDurchschnittlicheLieferzeit" DECIMAL(18,4) NULL
);
-- TLieferadresse
CREATE TABLE IF NOT EXISTS "tlieferadresse" (
    "kLieferAdresse" BIGINT NOT NULL PRIMARY KEY,
    "kKunde" BIGINT NULL,
    "cFirma" VARCHAR(255) NULL,
    "cZusatz" VARCHAR(255) NULL,
    "cTitel" VARCHAR(255) NULL,
    "cAnrede" VARCHAR(255) NULL,
    "cVorname" VARCHAR(255) NULL,
    "cName" VARCHAR(255) NULL,
    "cTel" VARCHAR(255) NULL,
    "cMobil" VARCHAR(255) NULL,
    "cFax" VARCHAR(255) NULL,
    "cMail" VARCHAR(255) NULL,
    "cStrasse" VARCHAR(255) NULL,
    "cPLZ" VARCHAR(255) NULL,
    "cOrt" VARCHAR(255) NULL,
    "cBundesland" VARCHAR(255) NULL,
    "cLand" VARCHAR(255) NULL,
    "cISO" VARCHAR(255) NULL,
    "cAdressZusatz" VARCHAR(255) NULL
);
-- TLieferschein
CREATE TABLE IF NOT EXISTS "tLieferschein" (
    "kLieferschein" BIGINT NOT NULL PRIMARY KEY,
    "kBestellung" BIGINT NULL
);
-- TLieferscheinPos
CREATE TABLE IF NOT EXISTS "tLieferscheinPos" (
    "kLieferscheinPos" BIGINT NOT NULL PRIMARY KEY,
    "kLieferschein" BIGINT NULL,
    "kBestellPos" BIGINT NULL,
    "fAnzahl" DECIMAL(18,4) NULL
);
-- TLieferStatus
CREATE TABLE IF NOT EXISTS "tLieferStatus" (
    "kLieferStatus" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "cName" VARCHAR(255) NULL
);
-- TLog
CREATE TABLE IF NOT EXISTS "tLog" (
    "kLog" BIGINT NOT NULL PRIMARY KEY,
    "dDatum" DATETIME NULL,
    "kBenutzer" BIGINT NULL,
    "nTyp" BIGINT NULL,
    "cSchluessel" VARCHAR(255) NULL,
    "cText" TEXT NULL
);
-- TLogistik
CREATE TABLE IF NOT EXISTS "tlogistik" (
    "kLogistik" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL,
    "cURL" VARCHAR(255) NULL,
    "kExportVorlage" BIGINT NULL
);
-- TMassEinheit
CREATE TABLE IF NOT EXISTS "tMassEinheit" (
    "kMassEinheit" BIGINT NOT NULL PRIMARY KEY,
    "cCode" VARCHAR(255) NULL,
    "kBezugsMassEinheit" BIGINT NULL,
    "fBezugsMassEinheitFaktor" DECIMAL(18,4) NULL
);
-- TMedienDatei
CREATE TABLE IF NOT EXISTS "tMedienDatei" (
    "kMedienDatei" BIGINT NOT NULL PRIMARY KEY,
    "kArtikel" BIGINT NULL,
    "cPfad" VARCHAR(255) NULL,
    "cURL" VARCHAR(255) NULL,
    "cKategorie" VARCHAR(255) NULL,
    "cTyp" VARCHAR(255) NULL,
    "nSort" BIGINT NULL
);
-- TMedienDateiShop
CREATE TABLE IF NOT EXISTS "tMedienDateiShop" (
    "kMedienDatei" BIGINT NULL,
    "kShop" BIGINT NULL,
    "cInet" VARCHAR(255) NULL,
    "cDelInet" VARCHAR(255) NULL
);
-- TMedienDateiSprache
CREATE TABLE IF NOT EXISTS "tMedienDateiSprache" (
    "kMedienDatei" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "cName" VARCHAR(255) NULL,
    "cBeschreibung" TEXT NULL
);
-- TMerkmal
CREATE TABLE IF NOT EXISTS "tMerkmal" (
    "kMerkmal" BIGINT NOT NULL PRIMARY KEY,
    "nSort" BIGINT NULL,
    "cName" VARCHAR(255) NULL
);
-- TMerkmalSprache
CREATE TABLE IF NOT EXISTS "tMerkmalSprache" (
    "kMerkmal" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "cName" VARCHAR(255) NULL
);
-- TMerkmalWertSprache
CREATE TABLE IF NOT EXISTS "tMerkmalWertSprache" (
    "kMerkmalWert" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "cWert" VARCHAR(255) NULL,
    "cSeo" VARCHAR(255) NULL,
    "cMetaTitle" VARCHAR(255) NULL,
    "cMetaKeywords" VARCHAR(255) NULL,
    "cMetaDescription" VARCHAR(255) NULL,
    "cBeschreibung" TEXT NULL
);
-- TOptions
CREATE TABLE IF NOT EXISTS "tOptions" (
    "cKey" VARCHAR(255) NOT NULL PRIMARY KEY,
    "cValue" TEXT NULL
);
-- TPicklistePos
CREATE TABLE IF NOT EXISTS "tPicklistePos" (
    "kPicklistePos" BIGINT NOT NULL PRIMARY KEY,
    "kPickliste" BIGINT NULL,
    "kBestellPos" BIGINT NULL
);
-- TPreise
CREATE TABLE IF NOT EXISTS "tPreis" (
    "kPreis" BIGINT NOT NULL PRIMARY KEY,
    "kArtikel" BIGINT NULL,
    "kKundenGruppe" BIGINT NULL,
    "kShop" BIGINT NULL,
    "kKunde" BIGINT NULL
);
-- TPreisDetail
CREATE TABLE IF NOT EXISTS "tPreisDetail" (
    "kPreisDetail" BIGINT NOT NULL PRIMARY KEY,
    "kPreis" BIGINT NULL,
    "nAnzahlAb" BIGINT NULL,
    "fNettoPreis" DECIMAL(18,4) NULL
);
-- TQueue
CREATE TABLE IF NOT EXISTS "tQueue" (
    "kShop" BIGINT NULL,
    "kPlattform" BIGINT NULL,
    "cName" VARCHAR(255) NULL,
    "kWert" BIGINT NULL,
    "nAction" BIGINT NULL,
    "kOption1" BIGINT NULL,
    "kOption2" BIGINT NULL,
    "nInBearbeitung" BIGINT NULL
);
-- TRechnungsadresse
CREATE TABLE IF NOT EXISTS "trechnungsadresse" (
    "kRechnungsAdresse" BIGINT NOT NULL PRIMARY KEY,
    "kKunde" BIGINT NULL,
    "cFirma" VARCHAR(255) NULL,
    "cAnrede" VARCHAR(255) NULL,
    "cTitel" VARCHAR(255) NULL,
    "cVorname" VARCHAR(255) NULL,
    "cName" VARCHAR(255) NULL,
    "cStrasse" VARCHAR(255) NULL,
    "cPLZ" VARCHAR(255) NULL,
    "cOrt" VARCHAR(255) NULL,
    "cLand" VARCHAR(255) NULL,
    "cTel" VARCHAR(255) NULL,
    "cZusatz" VARCHAR(255) NULL,
    "cAdressZusatz" VARCHAR(255) NULL,
    "cPostID" VARCHAR(255) NULL,
    "cMobil" VARCHAR(255) NULL,
    "cMail" VARCHAR(255) NULL,
    "cFax" VARCHAR(255) NULL,
    "cBundesland" VARCHAR(255) NULL,
    "cISO" VARCHAR(255) NULL,
    "cKundenNr" VARCHAR(255) NULL,
    "cZHaenden" VARCHAR(255) NULL
);
-- TReserviert
CREATE TABLE IF NOT EXISTS "tReserviert" (
    "kArtikel" BIGINT NULL,
    "fAnzahl" DECIMAL(18,4) NULL,
    "kKey" BIGINT NULL,
    "kPlattform" BIGINT NULL,
    "kBestellung" BIGINT NULL,
    "fBestandReserviert" DECIMAL(18,4) NULL,
    "fBestandReserviertEigen" DECIMAL(18,4) NULL
);
-- TShop
CREATE TABLE IF NOT EXISTS "tShop" (
    "kShop" BIGINT NOT NULL PRIMARY KEY,
    "cAPIKey" VARCHAR(255) NULL,
    "cName" VARCHAR(255) NULL,
    "cServerWeb" VARCHAR(255) NULL,
    "cBenutzerWeb" VARCHAR(255) NULL,
    "cPasswortWeb" VARCHAR(255) NULL,
    "nHttpPut" BIGINT NULL,
    "nShopAuftragsNr" BIGINT NULL,
    "nGesperrt" BIGINT NULL,
    "kFirma" BIGINT NULL,
    "nAngebot" BIGINT NULL,
    "kKategorie" BIGINT NULL,
    "nTyp" BIGINT NULL,
    "kAlterShop" BIGINT NULL
);
-- TShopKundenGruppe
CREATE TABLE IF NOT EXISTS "tShopKundenGruppe" (
    "kShop" BIGINT NULL,
    "kKundenGruppe" BIGINT NULL
);
-- TSonderpreise
CREATE TABLE IF NOT EXISTS "tSonderpreise" (
    "kArtikelSonderpreis" BIGINT NOT NULL PRIMARY KEY,
    "kKundenGruppe" BIGINT NULL,
    "kShop" BIGINT NULL,
    "fNettoPreis" DECIMAL(18,4) NULL
);
-- TSprachen
CREATE TABLE IF NOT EXISTS "tSprachen" (
    "kSprache" BIGINT NOT NULL PRIMARY KEY,
    "cNameEng" VARCHAR(255) NULL,
    "cNameDeu" VARCHAR(255) NULL,
    "cISO" VARCHAR(255) NULL,
    "cKultur" VARCHAR(255) NULL,
    "cISO2" VARCHAR(255) NULL
);
-- TSpracheUsed
CREATE TABLE IF NOT EXISTS "tSpracheUsed" (
    "kSprache" BIGINT NOT NULL PRIMARY KEY,
    "cNameEng" VARCHAR(255) NULL,
    "cNameDeu" VARCHAR(255) NULL,
    "cISO" VARCHAR(255) NULL,
    "nStandard" BIGINT NULL,
    "cKultur" VARCHAR(255) NULL,
    "cISO2" VARCHAR(255) NULL
);
-- TSteuerklasse
CREATE TABLE IF NOT EXISTS "tSteuerklasse" (
    "kSteuerklasse" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL,
    "nStandard" BIGINT NULL,
    "nTyp" BIGINT NULL
);
-- TSteuersatz
CREATE TABLE IF NOT EXISTS "tSteuersatz" (
    "kSteuersatz" BIGINT NOT NULL PRIMARY KEY,
    "kSteuerzone" BIGINT NULL,
    "kSteuerklasse" BIGINT NULL,
    "fSteuersatz" DECIMAL(18,4) NULL,
    "nPrio" BIGINT NULL,
    "kStSchl" BIGINT NULL,
    "kStSchlIGL" BIGINT NULL,
    "kStSchlUStIGL" BIGINT NULL
);
-- TSteuerzoneLand, TSteuerzoneLand2
CREATE TABLE IF NOT EXISTS "tSteuerzoneLand" (
    "kSteuerzone" BIGINT NOT NULL PRIMARY KEY,
    "cISO" VARCHAR(255) NULL,
    "cKuerzelBundesland" VARCHAR(255) NULL,
    "nDefaultLand" BIGINT NULL
);
-- TString
CREATE TABLE IF NOT EXISTS "tstring" (
    "kString" BIGINT NOT NULL PRIMARY KEY,
    "cValue" TEXT NULL
);
-- TStringSprache
CREATE TABLE IF NOT EXISTS "tstringsprache" (
    "kString" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "cValue" TEXT NULL
);
-- TStueckliste
CREATE TABLE IF NOT EXISTS "tStueckliste" (
    "kStueckliste" BIGINT NOT NULL PRIMARY KEY,
    "kArtikel" BIGINT NULL,
    "fAnzahl" DECIMAL(18,4) NULL
);
-- TText
CREATE TABLE IF NOT EXISTS "tText" (
    "kText" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL,
    "cText" TEXT NULL,
    "nFontSize" BIGINT NULL,
    "cFontName" VARCHAR(255) NULL,
    "cType" VARCHAR(255) NULL,
    "cAktiv" VARCHAR(255) NULL
);
-- TTextattr
CREATE TABLE IF NOT EXISTS "ttextattr" (
    "kTextAttr" BIGINT NOT NULL PRIMARY KEY,
    "cValue" TEXT NULL
);
-- TTextattrSprache
CREATE TABLE IF NOT EXISTS "ttextattrsprache" (
    "kTextAttr" BIGINT NULL,
    "kSprache" BIGINT NULL,
    "cValue" TEXT NULL
);
-- TVersand
CREATE TABLE IF NOT EXISTS "tVersand" (
    "kVersand" BIGINT NOT NULL PRIMARY KEY,
    "kLieferschein" BIGINT NULL,
    "kBenutzer" BIGINT NULL,
    "kLogistik" BIGINT NULL,
    "cIdentCode" VARCHAR(255) NULL,
    "dErstellt" DATETIME NULL,
    "cHinweis" TEXT NULL,
    "fGewicht" DECIMAL(18,4) NULL,
    "kVersandArt" BIGINT NULL,
    "cLogistiker" VARCHAR(255) NULL,
    "cFulfillmentCenter" VARCHAR(255) NULL,
    "dAnkunftszeit" DATETIME NULL,
    "nVerpackZeitSek" BIGINT NULL,
    "dVersendet" DATETIME NULL,
    "nStatus" BIGINT NULL,
    "kVersandLabel" BIGINT NULL,
    "cShipmentId" VARCHAR(255) NULL,
    -- the datepart of DateAdd(mm, ...) in the query of the parcels (see DateAdd in sqlserver.sql)
    "mm" CHAR(2) AS ('mm') VIRTUAL INVISIBLE
);
-- TVersandart
CREATE TABLE IF NOT EXISTS "tversandart" (
    "kVersandArt" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL,
    "fPrice" DECIMAL(18,4) NULL,
    "cAktiv" VARCHAR(255) NULL,
    "cInet" VARCHAR(255) NULL,
    "cZahlungsInfo" VARCHAR(255) NULL,
    "fMwSt" DECIMAL(18,4) NULL,
    "cDruckText" TEXT NULL,
    "fVKFreiAB" DECIMAL(18,4) NULL,
    "cAuftragsText" TEXT NULL,
    "fZusatzGewicht" DECIMAL(18,4) NULL,
    "nEigeneVersandart" BIGINT NULL,
    "kMainVersandart" BIGINT NULL,
    "nVerwiegePflicht" BIGINT NULL,
    "nTrackingIDEingabePflicht" BIGINT NULL,
    "nExpress" BIGINT NULL,
    "cTrackingIDRegex" VARCHAR(255) NULL,
    "nTrackingIDVon" BIGINT NULL,
    "nTrackingIDBis" BIGINT NULL,
    "nPrioritaet" BIGINT NULL,
    "nEtikettenDrucken" BIGINT NULL,
    "nEtikettenStartRueckfrage" BIGINT NULL,
    "kEtikettenFormular" BIGINT NULL,
    "nVersandMailSenden" BIGINT NULL,
    "nVersandSchnittstelle" BIGINT NULL,
    "cTrackingUrlTemplate" VARCHAR(255) NULL,
    "cAmazonCarrierCode" VARCHAR(255) NULL,
    "cEbayCarrierCode" VARCHAR(255) NULL,
    "kVersanddatenExportVorlage" BIGINT NULL,
    "kVersanddatenImportVorlage" BIGINT NULL,
    "nVersanddienstleister" BIGINT NULL,
    "nAmazonPrime" BIGINT NULL,
    "kLogistik" BIGINT NULL,
    "kAdressdatenExportVorlage" BIGINT NULL
);
-- TVersandExportVorlage
CREATE TABLE IF NOT EXISTS "tVersanddatenExportVorlage" (
    "kVersanddatenExportVorlage" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL,
    "cContentXml" TEXT NULL,
    "cFilenameTemplate" VARCHAR(255) NULL,
    "nExistingFileAction" BIGINT NULL,
    "kAdressExportVorlage" BIGINT NULL,
    "nExpertenmodus" BIGINT NULL,
    "cPathTemplate" VARCHAR(255) NULL
);
-- TVersandklasse
CREATE TABLE IF NOT EXISTS "tVersandklasse" (
    "kVersandklasse" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL
);
-- TVersandLabel
CREATE TABLE IF NOT EXISTS "tVersandLabel" (
    "kVersandLabel" BIGINT NOT NULL PRIMARY KEY,
    "bLabel" LONGBLOB NULL,
    "cHash" VARCHAR(255) NULL,
    "dZeitstempel" DATETIME NULL,
    "bExportDoc" LONGBLOB NULL
);
-- TVersion
CREATE TABLE IF NOT EXISTS "tversion" (
    "cVersion" VARCHAR(255) NULL
);
-- TWaehrung
CREATE TABLE IF NOT EXISTS "tWaehrung" (
    "kWaehrung" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL,
    "cNameHTML" VARCHAR(255) NULL,
    "fFaktor" DECIMAL(18,4) NULL,
    "cEAMapping" VARCHAR(255) NULL,
    "nStandard" BIGINT NULL,
    "nVorBetrag" BIGINT NULL,
    "cTrennzeichenCent" VARCHAR(255) NULL,
    "cTrennzeichenTausend" VARCHAR(255) NULL,
    "dAktualisiert" DATETIME NULL
);
-- TWarenLagerPlatz
CREATE TABLE IF NOT EXISTS "tWarenLagerPlatz" (
    "kWarenLagerPlatz" BIGINT NOT NULL PRIMARY KEY,
    "kWarenLager" BIGINT NULL,
    "cName" VARCHAR(255) NULL
);
-- TWarenLagerPlatzArtikel
CREATE TABLE IF NOT EXISTS "tWarenLagerPlatzArtikel" (
    "kWarenLagerPlatz" BIGINT NOT NULL PRIMARY KEY,
    "kArtikel" BIGINT NULL,
    "fAnzahl" DECIMAL(18,4) NULL,
    "cKommentar_1" VARCHAR(255) NULL,
    "cKommentar_2" VARCHAR(255) NULL
);
-- TWorkerInfo
CREATE TABLE IF NOT EXISTS "tWorkerInfo" (
    "kWorkerInfo" BIGINT NOT NULL PRIMARY KEY,
    "nWartezeit" BIGINT NULL
);
-- TXSell
CREATE TABLE IF NOT EXISTS "tXSell" (
    "kXSell" BIGINT NOT NULL PRIMARY KEY,
    "kArtikel" BIGINT NULL,
    "kXSellArtikel" BIGINT NULL,
    "kXSellGruppe" BIGINT NULL
);
-- TZahlung
CREATE TABLE IF NOT EXISTS "tZahlung" (
    "kZahlung" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL,
    "dDatum" DATETIME NULL,
    "fBetrag" DECIMAL(18,4) NULL,
    "kBestellung" BIGINT NULL,
    "kBenutzer" BIGINT NULL,
    "nAnzahlung" BIGINT NULL,
    "cHinweis" TEXT NULL,
    "kZahlungsart" BIGINT NULL,
    "nKeinExport" BIGINT NULL,
    "cSKRManuell" VARCHAR(255) NULL,
    "cExternalTransactionId" VARCHAR(255) NULL
);
-- TZahlungsart
CREATE TABLE IF NOT EXISTS "tZahlungsart" (
    "kZahlungsart" BIGINT NOT NULL PRIMARY KEY,
    "cName" VARCHAR(255) NULL,
    "cPrtString" VARCHAR(255) NULL,
    "nLastschrift" BIGINT NULL,
    "cPrtStringVor" VARCHAR(255) NULL,
    "cPaymentOption" VARCHAR(255) NULL,
    "cKonto" VARCHAR(255) NULL,
    "nAusliefernVorZahlung" BIGINT NULL,
    "nPrioritaet" BIGINT NULL,
    "nMahnwesenAktiv" BIGINT NULL
);
-- TZustand
CREATE TABLE IF NOT EXISTS "tZustand" (
    "kZustand" BIGINT NOT NULL PRIMARY KEY,
    "cSuffix" VARCHAR(255) NULL,
    "nAktiv" BIGINT NULL,
    "cColor" VARCHAR(255) NULL,
    "nTyp" BIGINT NULL,
    "nEinschraenkung" BIGINT NULL,
    "nCode" BIGINT NULL,
    "nEbayCode" BIGINT NULL,
    "nAmazonCode" BIGINT NULL
);
-- TZustandKategorie
CREATE TABLE IF NOT EXISTS "tZustandKategorie" (
    "kZustandKategorie" BIGINT NOT NULL PRIMARY KEY,
    "kZustand" BIGINT NULL,
    "kKategorie" BIGINT NULL,
    "nIstMarkiert" BIGINT NULL
);
-- TZustandSprache
CREATE TABLE IF NOT EXISTS "tZustandSprache" (
    "kZustand" BIGINT NOT NULL PRIMARY KEY,
    "kSprache" BIGINT NULL,
    "cName" VARCHAR(255) NULL
);
-- TZustandWarengruppe
CREATE TABLE IF NOT EXISTS "tZustandWarengruppe" (
    "kZustandWarengruppe" BIGINT NOT NULL PRIMARY KEY,
    "kZustand" BIGINT NULL,
    "kWarengruppe" BIGINT NULL
);
-- VArtikelAttributSprachePlattform
CREATE TABLE IF NOT EXISTS "vArtikelAttributSprachePlattform" (
    "kAttribut" BIGINT NULL,
    "kArtikel" BIGINT NULL,
    "kShop" BIGINT NULL,
    "kArtikelAttribut" BIGINT NULL
);
-- VLagerbestandEx
CREATE TABLE IF NOT EXISTS "vLagerbestandEx" (
    "kArtikel" BIGINT NULL,
    "fLagerbestand" DECIMAL(18,4) NULL,
    "fLokalerBestand" DECIMAL(18,4) NULL
);
-- VLagerbestandProLager
CREATE TABLE IF NOT EXISTS "vLagerbestandProLager" (
    "kArtikel" BIGINT NOT NULL PRIMARY KEY,
    "fBestand" DECIMAL(18,4) NULL,
    "kWarenlager" BIGINT NULL
);
-- VStandardArtikel
CREATE TABLE IF NOT EXISTS "vStandardArtikel" (
    "kArtikel" BIGINT NULL,
    "cArtNr" VARCHAR(255) NULL,
    "cName" VARCHAR(255) NULL,
    "cAktiv" VARCHAR(255) NULL,
    "kVaterArtikel" BIGINT NULL,
    "dErscheinungsdatum" DATETIME NULL
);

-- The JTL procedures behind Draderel.Wawi.JTL.Procedures.Wawi (orders are written as rows with
-- keys from spgetandupdatepk; these do the rest). Parameters are named as the code passes them.
DELIMITER //

-- spBestellungEckdatenAktualisieren @kBestellung: the order's totals row, from its positions
-- (gross price less the position's discount percent, times quantity) and its payments.
CREATE OR REPLACE PROCEDURE spBestellungEckdatenAktualisieren(IN kBestellung BIGINT)
BEGIN
    DECLARE wert DECIMAL(18,4);
    DECLARE zahlung DECIMAL(18,4);
    SELECT IFNULL(SUM(IFNULL("tbestellpos"."fVKPreis", 0) * (1 - IFNULL("tbestellpos"."fRabatt", 0) / 100) * IFNULL("tbestellpos"."nAnzahl", 0)), 0)
        INTO wert FROM "tbestellpos" WHERE "tbestellpos"."tBestellung_kBestellung" = kBestellung;
    SELECT IFNULL(SUM("tZahlung"."fBetrag"), 0) INTO zahlung FROM "tZahlung" WHERE "tZahlung"."kBestellung" = kBestellung;
    INSERT INTO "tBestellungEckDaten" ("kBestellung", "fWert", "fZahlung", "fGutschrift", "fGutschein", "fFaktor")
        VALUES (kBestellung, wert, zahlung, 0, 0, 1)
        ON DUPLICATE KEY UPDATE "fWert" = wert, "fZahlung" = zahlung;
END //

-- spBestellposLoeschen @kBestellPos: a position with its properties; the order's totals follow.
CREATE OR REPLACE PROCEDURE spBestellposLoeschen(IN kBestellPos BIGINT)
BEGIN
    DECLARE bestellung BIGINT;
    SELECT "tbestellpos"."tBestellung_kBestellung" INTO bestellung FROM "tbestellpos" WHERE "tbestellpos"."kBestellPos" = kBestellPos;
    DELETE FROM "tbestelleigenschaft" WHERE "tbestelleigenschaft"."kBestellPos" = kBestellPos;
    DELETE FROM "tbestellpos" WHERE "tbestellpos"."kBestellPos" = kBestellPos;
    IF bestellung IS NOT NULL AND EXISTS (SELECT 1 FROM "tBestellungEckDaten" WHERE "tBestellungEckDaten"."kBestellung" = bestellung) THEN
        CALL spBestellungEckdatenAktualisieren(bestellung);
    END IF;
END //

-- spBestellungLoeschen @kBestellung: an order with its positions, their properties and its totals.
CREATE OR REPLACE PROCEDURE spBestellungLoeschen(IN kBestellung BIGINT)
BEGIN
    DELETE FROM "tbestelleigenschaft" WHERE "tbestelleigenschaft"."kBestellPos" IN
        (SELECT "tbestellpos"."kBestellPos" FROM "tbestellpos" WHERE "tbestellpos"."tBestellung_kBestellung" = kBestellung);
    DELETE FROM "tbestellpos" WHERE "tbestellpos"."tBestellung_kBestellung" = kBestellung;
    DELETE FROM "tBestellungEckDaten" WHERE "tBestellungEckDaten"."kBestellung" = kBestellung;
    DELETE FROM "tBestellung" WHERE "tBestellung"."kBestellung" = kBestellung;
END //

-- spGetNextNummer @cName, @kFirma, @nVorschau: prefix, number and suffix of the running number
-- cName of the company (else of company 0), counted up unless nVorschau; NULL when there is none.
CREATE OR REPLACE PROCEDURE spGetNextNummer(IN cName VARCHAR(255), IN kFirma BIGINT, IN nVorschau INT)
BEGIN
    DECLARE laufendeNummer BIGINT;
    SELECT "tLaufendeNummern"."kLaufendeNummer" INTO laufendeNummer FROM "tLaufendeNummern"
        WHERE "tLaufendeNummern"."cName" = cName AND "tLaufendeNummern"."kFirma" IN (kFirma, 0)
        ORDER BY "tLaufendeNummern"."kFirma" DESC LIMIT 1;
    SELECT CONCAT(IFNULL("tLaufendeNummern"."cPrefix", ''), "tLaufendeNummern"."nNummer", IFNULL("tLaufendeNummern"."cSuffix", ''))
        FROM "tLaufendeNummern" WHERE "tLaufendeNummern"."kLaufendeNummer" = laufendeNummer;
    IF laufendeNummer IS NOT NULL AND nVorschau = 0 THEN
        UPDATE "tLaufendeNummern" SET "nNummer" = "nNummer" + 1 WHERE "tLaufendeNummern"."kLaufendeNummer" = laufendeNummer;
    END IF;
END //

-- spAddAttribut @cGruppe, @cName, @cBeschreibung, @cWerte: a selection attribute (no free field,
-- for items) of the group, named in the standard language, with its values (one a line).
CREATE OR REPLACE PROCEDURE spAddAttribut(IN cGruppe VARCHAR(255), IN cName VARCHAR(255), IN cBeschreibung TEXT, IN cWerte TEXT)
BEGIN
    DECLARE attribut BIGINT;
    INSERT INTO "tPK" ("cName", "kKey") VALUES ('tAttribut', 1) ON DUPLICATE KEY UPDATE "kKey" = "kKey" + 1;
    SELECT "tPK"."kKey" INTO attribut FROM "tPK" WHERE "tPK"."cName" = 'tAttribut';
    INSERT INTO "tAttribut" ("kAttribut", "nIstMehrsprachig", "nIstFreifeld", "nSortierung", "cBeschreibung", "nBezugstyp", "nAusgabeweg", "nIstStandard", "kFeldTyp", "cGruppeName")
        VALUES (attribut, 1, 0, 0, cBeschreibung, 0, 0, 0, 0, cGruppe);
    INSERT INTO "tAttributSprache" ("kAttribut", "kSprache", "cName", "cWertListe")
        VALUES (attribut, IFNULL((SELECT "tSpracheUsed"."kSprache" FROM "tSpracheUsed" WHERE "tSpracheUsed"."nStandard" = 1 LIMIT 1), 0), cName, cWerte);
END //

-- spFinishArtikel @cArtikel, @kShop: the items (keys as "1, 2, 3") of the shop are transferred.
CREATE OR REPLACE PROCEDURE spFinishArtikel(IN cArtikel TEXT, IN kShop BIGINT)
BEGIN
    UPDATE "tArtikelShop" SET "cInet" = 'N', "nAktion" = 0, "nInBearbeitung" = 0
        WHERE "tArtikelShop"."kShop" = kShop AND FIND_IN_SET("tArtikelShop"."kArtikel", REPLACE(cArtikel, ' ', '')) > 0;
END //

DELIMITER ;
