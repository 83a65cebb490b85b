-- The views of the Wawi database that the program reads (009 Views).

CREATE OR REPLACE VIEW "draderel_vArtikel" AS
SELECT "kId", "kWawiId", "cStatus", "dChangedDate" FROM "draderel_tChangeCache" WHERE "cType" = 'Artikel';

CREATE OR REPLACE VIEW "draderel_vArtikelQuick" AS
SELECT "kId", "kWawiId", "cStatus", "dChangedDate" FROM "draderel_tChangeCache" WHERE "cType" = 'ArtikelQuick';

CREATE OR REPLACE VIEW "draderel_vKategorie" AS
SELECT "kId", "kWawiId", "cStatus", "dChangedDate" FROM "draderel_tChangeCache" WHERE "cType" = 'Kategorie';

CREATE OR REPLACE VIEW "draderel_vKundengruppe" AS
SELECT "kId", "kWawiId", "cStatus", "dChangedDate" FROM "draderel_tChangeCache" WHERE "cType" = 'Kundengruppe';

CREATE OR REPLACE VIEW "draderel_vVersand" AS
SELECT "kId", "kWawiId", "cStatus", "dChangedDate" FROM "draderel_tChangeCache" WHERE "cType" = 'Versand';

CREATE OR REPLACE VIEW "draderel_vKategorieName" AS
SELECT ks."kKategorie", ks."cName" FROM "tKategorieSprache" ks
WHERE ks."kSprache" = (SELECT MIN(k2."kSprache") FROM "tKategorieSprache" k2 WHERE k2."kKategorie" = ks."kKategorie");

-- The tracked articles (draderel_tExistingArtikel) that the Wawi no longer holds: their listings go.
CREATE OR REPLACE VIEW "draderel_vExistingArtikel" AS
SELECT e."kWawiId" FROM "draderel_tExistingArtikel" e
WHERE e."kWawiId" NOT IN (SELECT a."kArtikel" FROM "tArtikel" a);

-- The Wawi's top-level articles that are not tracked: variants are reached through their parent.
CREATE OR REPLACE VIEW "draderel_vNotExistingArtikel" AS
SELECT a."kArtikel" AS "kWawiId" FROM "tArtikel" a
WHERE COALESCE(a."kVaterArtikel", 0) = 0 AND a."kArtikel" NOT IN (SELECT e."kWawiId" FROM "draderel_tExistingArtikel" e);

-- The tracked articles that a Wawi shop no longer holds, per shop.
CREATE OR REPLACE VIEW "draderel_vExistingShopArtikel" AS
SELECT e."kWawiId", s."kShop" FROM "draderel_tExistingArtikel" e CROSS JOIN "tShop" s
WHERE NOT EXISTS (SELECT 1 FROM "tArtikelShop" a WHERE a."kArtikel" = e."kWawiId" AND a."kShop" = s."kShop");

CREATE OR REPLACE VIEW "draderel_vUnhandledWawiVersionUpdate" AS
SELECT "cVersion", "dInstallationDate" FROM "draderel_tWawiVersionHistory" WHERE "bHandled" = 0;

-- The category tree: each category with its name (of the lowest language id), the path of names
-- from the root, its level (1 = root) and its sort value.
CREATE OR REPLACE VIEW "draderel_vKategorieStruktur" AS
WITH RECURSIVE "struktur" ("kKategorie", "kOberKategorie", "kUnicornSort", "cName", "cPfad", "kEbene", "cAktiv") AS (
  SELECT k."kKategorie", k."kOberKategorie", k."nSort", n."cName", CAST(COALESCE(n."cName", '') AS CHAR(4000)), 1, k."cAktiv"
  FROM "tkategorie" k LEFT JOIN "draderel_vKategorieName" n ON n."kKategorie" = k."kKategorie"
  WHERE COALESCE(k."kOberKategorie", 0) = 0
  UNION ALL
  SELECT k."kKategorie", k."kOberKategorie", k."nSort", n."cName", CONCAT(s."cPfad", ' > ', COALESCE(n."cName", '')), s."kEbene" + 1, k."cAktiv"
  FROM "tkategorie" k JOIN "struktur" s ON k."kOberKategorie" = s."kKategorie"
  LEFT JOIN "draderel_vKategorieName" n ON n."kKategorie" = k."kKategorie"
)
SELECT "kKategorie", "kOberKategorie", "kUnicornSort", "cName", "cPfad", "kEbene", "cAktiv" FROM "struktur";
