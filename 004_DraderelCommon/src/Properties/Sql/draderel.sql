-- The Unicorn database of the product: the sync state of articles, variants, categories and
-- orders per shop, the settings, the task overview and the tables beside them. One CREATE TABLE
-- block per table class (TableName and RegisterColumn names), one column a line, as
-- CoreService.UpdateDatabase reads it to create a missing table or add a missing column.

CREATE TABLE "tShop" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "cName" VARCHAR(255),
  "cMarketplace" VARCHAR(50)
);

CREATE TABLE "tArtikel" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "bPlayground" TINYINT(1),
  "kWawiArtId" BIGINT,
  "kSubWawiArtId" BIGINT,
  "cArtNr" VARCHAR(255),
  "cEan" VARCHAR(255),
  "cShopArtId" VARCHAR(255),
  "kShopId" BIGINT,
  "cType" VARCHAR(50),
  "cAction" VARCHAR(20),
  "cStatus" VARCHAR(20),
  "cError" VARCHAR(50),
  "cMessage" LONGTEXT,
  "dLastCheck" DATETIME,
  "dLatestNextCheck" DATETIME,
  "cHash" VARCHAR(255),
  "kBestand" BIGINT,
  "fFinalPreis" DECIMAL(18,4),
  "kPosition" BIGINT,
  "dSuppressUntil" DATETIME,
  "dLastProcess" DATETIME,
  "kErrorCount" BIGINT,
  "cErrorCodes" LONGTEXT,
  "cHashArtikel" VARCHAR(255),
  "cFlags" VARCHAR(1000),
  "dLastError" DATETIME,
  "bEmulated" TINYINT(1),
  "cScheduledReason" VARCHAR(1000),
  "cInactiveReason" VARCHAR(1000),
  "cPortalId" VARCHAR(255),
  "cCondition" VARCHAR(50)
);

CREATE TABLE "tVariant" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "bPlayground" TINYINT(1),
  "kWawiArtId" BIGINT,
  "kSubWawiArtId" BIGINT,
  "kSubSubWawiArtId" BIGINT,
  "cShopArtId" VARCHAR(255),
  "kShopId" BIGINT,
  "cOriginId" VARCHAR(255),
  "cOriginName" VARCHAR(1000),
  "cOriginBoth" LONGTEXT,
  "cType" VARCHAR(50),
  "cAction" VARCHAR(20),
  "cStatus" VARCHAR(20),
  "cError" VARCHAR(50),
  "cMessage" LONGTEXT,
  "dLastCheck" DATETIME,
  "dLatestNextCheck" DATETIME,
  "cHash" VARCHAR(255),
  "kBestand" BIGINT,
  "fFinalPreis" DECIMAL(18,4),
  "dSuppressUntil" DATETIME,
  "kErrorCount" BIGINT,
  "cErrorCodes" LONGTEXT,
  "cFlags" VARCHAR(1000),
  "cScheduledReason" VARCHAR(1000),
  "cInactiveReason" VARCHAR(1000)
);

CREATE TABLE "tKategorie" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "bPlayground" TINYINT(1),
  "kWawiKatId" BIGINT,
  "cShopKatId" VARCHAR(255),
  "kShopId" BIGINT,
  "cType" VARCHAR(50),
  "cAction" VARCHAR(20),
  "cStatus" VARCHAR(20),
  "cError" VARCHAR(50),
  "cMessage" LONGTEXT,
  "dLastCheck" DATETIME,
  "cHash" VARCHAR(255),
  "cErrorCodes" LONGTEXT,
  "dSuppressUntil" DATETIME,
  "kErrorCount" BIGINT,
  "cScheduledReason" VARCHAR(1000),
  "kOberKatId" BIGINT
);

CREATE TABLE "tBestellung" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "bPlayground" TINYINT(1),
  "cMarketplace" VARCHAR(50),
  "kShopId" BIGINT,
  "cWawiOrderId" VARCHAR(255),
  "cMarketplaceOrderId" VARCHAR(255),
  "dOrderDate" DATETIME,
  "fValue" DECIMAL(18,4),
  "bSend" TINYINT(1),
  "bPaid" TINYINT(1),
  "bCanceled" TINYINT(1),
  "bFinished" TINYINT(1),
  "bStatistic" TINYINT(1),
  "bFeedback" TINYINT(1),
  "bOrderConfirmation" TINYINT(1),
  "cKdNrMarketplace" VARCHAR(255),
  "cShopArtIds" VARCHAR(5000),
  "bTracking" TINYINT(1),
  "bInLogistics" TINYINT(1)
);

CREATE TABLE "tBenachrichtigung" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "cMarketplace" VARCHAR(50),
  "kShopId" BIGINT,
  "cWawiOrderId" VARCHAR(255),
  "cMarketplaceOrderId" VARCHAR(255),
  "dOrderDate" DATETIME,
  "cLogistiker" VARCHAR(255),
  "cIdentCode" VARCHAR(255),
  "cSMS" VARCHAR(255),
  "cEMail" VARCHAR(255),
  "dSendDate" DATETIME
);

CREATE TABLE "tBinariesShop" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "kShopId" BIGINT,
  "cKey" VARCHAR(255),
  "xBinary" LONGBLOB,
  "cVersion" VARCHAR(255)
);

CREATE TABLE "tEAN" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "kEAN" VARCHAR(255),
  "bSync" CHAR(1),
  "cMPN" VARCHAR(255),
  "cHersteller" VARCHAR(255),
  "cProduktbezeichnung" VARCHAR(1000),
  "cKurzbeschreibung" LONGTEXT,
  "cLangbeschreibung" LONGTEXT,
  "cAttribute" LONGTEXT
);

CREATE TABLE "tKurs" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "cWaehrung" VARCHAR(10),
  "fKurs" DECIMAL(18,4),
  "dLastCheck" DATETIME
);

CREATE TABLE "tLabel" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "kShopId" BIGINT,
  "kWawiId" BIGINT,
  "cLieferscheinNr" VARCHAR(255),
  "dDateTime" DATETIME,
  "cComputerName" VARCHAR(255),
  "bInProcess" TINYINT(1),
  "bAbort" TINYINT(1),
  "bPrint" TINYINT(1),
  "bError" TINYINT(1),
  "xLabel" LONGBLOB,
  "cMessage" LONGTEXT
);

CREATE TABLE "tLastError" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "dDateTime" DATETIME,
  "kType" INT,
  "cMessage" LONGTEXT
);

CREATE TABLE "tMonitor" (
  "kShopId" BIGINT NOT NULL,
  "kCount" BIGINT,
  "dDatetime" DATETIME
);

CREATE TABLE "tArtikelbeschreibung" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "kWawiArtId" BIGINT,
  "kShopId" BIGINT,
  "cOriginalHash" VARCHAR(255),
  "cReplaced" LONGTEXT,
  "cSpinned" LONGTEXT
);

CREATE TABLE "tTask" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "kShopId" BIGINT,
  "cType" VARCHAR(255),
  "cSyncType" VARCHAR(50),
  "kSplit" BIGINT,
  "cExecutor" VARCHAR(255),
  "cStatus" LONGTEXT,
  "cJob" LONGTEXT,
  "dChanged" DATETIME
);

CREATE TABLE "tTaskLog" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "dDateTime" DATETIME,
  "cTask" VARCHAR(255),
  "bError" TINYINT(1),
  "cMessage" LONGTEXT
);

CREATE TABLE "tMapping" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "kShopId" BIGINT,
  "kWawiArtId" BIGINT,
  "cMapping" VARCHAR(255)
);

CREATE TABLE "tStorage" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "cHash" VARCHAR(255),
  "kWawiPicId" BIGINT,
  "kSize" BIGINT,
  "cUrl" VARCHAR(1000)
);

CREATE TABLE "tTemplate" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "kShopId" BIGINT,
  "cName" VARCHAR(255),
  "cCode" LONGTEXT,
  "bActive" TINYINT(1),
  "cVars" LONGTEXT
);

CREATE TABLE "tPortal" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "cMarketplace" VARCHAR(50),
  "kWawiArtId" BIGINT,
  "cEan" VARCHAR(255),
  "cPortalId" VARCHAR(255),
  "cPortalName" VARCHAR(255),
  "dDateTime" DATETIME
);

CREATE TABLE "tVersand" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "kShopId" BIGINT,
  "cWawiOrderId" VARCHAR(255),
  "cMarketplaceOrderId" VARCHAR(255),
  "kWawiVersandId" BIGINT,
  "cTrackingNummer" VARCHAR(255),
  "dDateTime" DATETIME
);

CREATE TABLE "tVersion" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "kpKey" BIGINT,
  "kvKey" BIGINT
);

CREATE TABLE "tFilterArtikel" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "kShopId" BIGINT,
  "nType" INT,
  "bActive" TINYINT(1),
  "nAction" INT,
  "nPosition" INT,
  "cOptions" LONGTEXT
);

CREATE TABLE "tOrderDatabase" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "kShopId" BIGINT,
  "cName" VARCHAR(255)
);

CREATE TABLE "tShopErrors" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "kShopId" BIGINT,
  "dDateTime" DATETIME,
  "cMessage" LONGTEXT
);

CREATE TABLE "tSex" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "cVorname" VARCHAR(255),
  "cGeschlecht" VARCHAR(20)
);

CREATE TABLE "tEinstellungen" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "cGroup" VARCHAR(255) NOT NULL,
  "cKey" VARCHAR(255) NOT NULL,
  "cValue" LONGTEXT,
  "cUser" VARCHAR(255),
  "dChanged" DATETIME,
  UNIQUE ("cGroup", "cKey")
);

CREATE TABLE "tEinstellungenShop" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "cGroup" VARCHAR(255) NOT NULL,
  "cKey" VARCHAR(255) NOT NULL,
  "cValue" LONGTEXT,
  "cUser" VARCHAR(255),
  "dChanged" DATETIME,
  "kShopId" BIGINT NOT NULL,
  UNIQUE ("kShopId", "cGroup", "cKey")
);

CREATE TABLE "tEinstellungenArtikel" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "cGroup" VARCHAR(255) NOT NULL,
  "cKey" VARCHAR(255) NOT NULL,
  "cValue" LONGTEXT,
  "cUser" VARCHAR(255),
  "dChanged" DATETIME,
  "kShopId" BIGINT NOT NULL,
  "kWawiArtId" BIGINT NOT NULL,
  UNIQUE ("kShopId", "kWawiArtId", "cGroup", "cKey")
);

CREATE TABLE "tEinstellungenKategorie" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "cGroup" VARCHAR(255) NOT NULL,
  "cKey" VARCHAR(255) NOT NULL,
  "cValue" LONGTEXT,
  "cUser" VARCHAR(255),
  "dChanged" DATETIME,
  "kShopId" BIGINT NOT NULL,
  "kWawiKatId" BIGINT NOT NULL,
  UNIQUE ("kShopId", "kWawiKatId", "cGroup", "cKey")
);

CREATE TABLE "tEinstellungenMarketplace" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "cGroup" VARCHAR(255) NOT NULL,
  "cKey" VARCHAR(255) NOT NULL,
  "cValue" LONGTEXT,
  "cUser" VARCHAR(255),
  "dChanged" DATETIME,
  "kMarketplaceId" VARCHAR(50) NOT NULL,
  UNIQUE ("kMarketplaceId", "cGroup", "cKey")
);
