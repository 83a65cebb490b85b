-- The LICENCE database: the licence of the installation (ULicence). Key, company, owner, mail
-- and state are stored encrypted (Crypter); Lic checks them.

CREATE TABLE "tLicence" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "cKdNr" VARCHAR(255),
  "cLicenceKey" VARCHAR(1000),
  "cFirma" VARCHAR(1000),
  "cInhaber" VARCHAR(1000),
  "cEMail" VARCHAR(1000),
  "cActive" VARCHAR(1000),
  "nLicenceType" INT,
  "cTextSpinning" VARCHAR(1000),
  "cBrandfree" VARCHAR(1000),
  "cKomBasSerial" VARCHAR(1000),
  "dValidUntil" DATETIME,
  "cChecksum" VARCHAR(1000)
);
