-- The product's objects in the Wawi database: the change cache its triggers fill
-- (draderel_tChangeCache, read through the draderel_v* views), the Wawi version history and the
-- triggers on the Wawi tables.

CREATE TABLE "draderel_tChangeCache" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "kWawiId" BIGINT,
  "cStatus" VARCHAR(20),
  "cType" VARCHAR(50),
  "cProperty" VARCHAR(50),
  "dChangedDate" DATETIME
);

CREATE TABLE "draderel_tExistingArtikel" (
  "kWawiId" BIGINT PRIMARY KEY
);

CREATE TABLE "draderel_tWawiVersionHistory" (
  "kId" BIGINT AUTO_INCREMENT PRIMARY KEY,
  "cVersion" VARCHAR(50),
  "dInstallationDate" DATETIME,
  "bHandled" TINYINT(1) NOT NULL DEFAULT 0
);

CREATE OR REPLACE TRIGGER "draderel_trArtikelInsert" AFTER INSERT ON "tArtikel" FOR EACH ROW
INSERT INTO "draderel_tChangeCache" ("kWawiId", "cStatus", "cType", "dChangedDate") VALUES (NEW."kArtikel", 'Insert', 'Artikel', CURRENT_TIMESTAMP);

CREATE OR REPLACE TRIGGER "draderel_trArtikelUpdate" AFTER UPDATE ON "tArtikel" FOR EACH ROW
INSERT INTO "draderel_tChangeCache" ("kWawiId", "cStatus", "cType", "dChangedDate") VALUES (NEW."kArtikel", 'Update', 'Artikel', CURRENT_TIMESTAMP);

CREATE OR REPLACE TRIGGER "draderel_trArtikelDelete" AFTER DELETE ON "tArtikel" FOR EACH ROW
INSERT INTO "draderel_tChangeCache" ("kWawiId", "cStatus", "cType", "dChangedDate") VALUES (OLD."kArtikel", 'Delete', 'Artikel', CURRENT_TIMESTAMP);

CREATE OR REPLACE TRIGGER "draderel_trKategorieInsert" AFTER INSERT ON "tkategorie" FOR EACH ROW
INSERT INTO "draderel_tChangeCache" ("kWawiId", "cStatus", "cType", "dChangedDate") VALUES (NEW."kKategorie", 'Insert', 'Kategorie', CURRENT_TIMESTAMP);

CREATE OR REPLACE TRIGGER "draderel_trKategorieUpdate" AFTER UPDATE ON "tkategorie" FOR EACH ROW
INSERT INTO "draderel_tChangeCache" ("kWawiId", "cStatus", "cType", "dChangedDate") VALUES (NEW."kKategorie", 'Update', 'Kategorie', CURRENT_TIMESTAMP);

CREATE OR REPLACE TRIGGER "draderel_trKategorieDelete" AFTER DELETE ON "tkategorie" FOR EACH ROW
INSERT INTO "draderel_tChangeCache" ("kWawiId", "cStatus", "cType", "dChangedDate") VALUES (OLD."kKategorie", 'Delete', 'Kategorie', CURRENT_TIMESTAMP);

CREATE OR REPLACE TRIGGER "draderel_trKundengruppeInsert" AFTER INSERT ON "tKundenGruppe" FOR EACH ROW
INSERT INTO "draderel_tChangeCache" ("kWawiId", "cStatus", "cType", "dChangedDate") VALUES (NEW."kKundenGruppe", 'Insert', 'Kundengruppe', CURRENT_TIMESTAMP);

CREATE OR REPLACE TRIGGER "draderel_trKundengruppeUpdate" AFTER UPDATE ON "tKundenGruppe" FOR EACH ROW
INSERT INTO "draderel_tChangeCache" ("kWawiId", "cStatus", "cType", "dChangedDate") VALUES (NEW."kKundenGruppe", 'Update', 'Kundengruppe', CURRENT_TIMESTAMP);

CREATE OR REPLACE TRIGGER "draderel_trKundengruppeDelete" AFTER DELETE ON "tKundenGruppe" FOR EACH ROW
INSERT INTO "draderel_tChangeCache" ("kWawiId", "cStatus", "cType", "dChangedDate") VALUES (OLD."kKundenGruppe", 'Delete', 'Kundengruppe', CURRENT_TIMESTAMP);

-- A new shipment of the Wawi is noted for the marketplaces (draderel_vVersand).
CREATE OR REPLACE TRIGGER "draderel_trVersandInsert" AFTER INSERT ON "tVersand" FOR EACH ROW
INSERT INTO "draderel_tChangeCache" ("kWawiId", "cStatus", "cType", "dChangedDate") VALUES (NEW."kVersand", 'Insert', 'Versand', CURRENT_TIMESTAMP);
