-- The procedures of the Unicorn database that the code runs by name.

-- Rows a stopped service left in progress are scheduled again (UArtikel.ReSchedule, at start).
CREATE OR REPLACE PROCEDURE "draderel_spReScheduleArtikel"()
UPDATE "tArtikel" SET "cStatus" = 'Scheduled', "cScheduledReason" = 'draderel_spReScheduleArtikel'
WHERE "cStatus" IN ('Progress', 'InProgress');

CREATE OR REPLACE PROCEDURE "draderel_spReScheduleVariant"()
UPDATE "tVariant" SET "cStatus" = 'Scheduled', "cScheduledReason" = 'draderel_spReScheduleVariant'
WHERE "cStatus" IN ('Progress', 'InProgress');

CREATE OR REPLACE PROCEDURE "draderel_spReScheduleKategorie"()
UPDATE "tKategorie" SET "cStatus" = 'Scheduled', "cScheduledReason" = 'draderel_spReScheduleKategorie'
WHERE "cStatus" IN ('Progress', 'InProgress');

-- Uploaded rows not checked for 30 days are sent again as an update (UArtikel.ReScheduleOld).
CREATE OR REPLACE PROCEDURE "draderel_spReScheduleOldArtikel"()
UPDATE "tArtikel" SET "cAction" = 'Modified', "cStatus" = 'Scheduled', "cScheduledReason" = 'draderel_spReScheduleOldArtikel'
WHERE "cStatus" = 'Uploaded' AND "dLastCheck" < CURRENT_TIMESTAMP - INTERVAL 30 DAY;

CREATE OR REPLACE PROCEDURE "draderel_spReScheduleOldVariant"()
UPDATE "tVariant" SET "cAction" = 'Modified', "cStatus" = 'Scheduled', "cScheduledReason" = 'draderel_spReScheduleOldVariant'
WHERE "cStatus" = 'Uploaded' AND "dLastCheck" < CURRENT_TIMESTAMP - INTERVAL 30 DAY;

-- Labels older than 30 days that are not being printed are deleted (ULabel.DeleteOldLabels).
CREATE OR REPLACE PROCEDURE "draderel_spDeleteOldLabels"()
DELETE FROM "tLabel" WHERE "dDateTime" < CURRENT_TIMESTAMP - INTERVAL 30 DAY AND COALESCE("bInProcess", 0) = 0;
