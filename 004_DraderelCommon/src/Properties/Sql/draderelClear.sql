-- Drops the procedures and views of the Unicorn database before they are created anew.
DROP PROCEDURE IF EXISTS "draderel_spReScheduleArtikel";
DROP PROCEDURE IF EXISTS "draderel_spReScheduleVariant";
DROP PROCEDURE IF EXISTS "draderel_spReScheduleKategorie";
DROP PROCEDURE IF EXISTS "draderel_spReScheduleOldArtikel";
DROP PROCEDURE IF EXISTS "draderel_spReScheduleOldVariant";
DROP PROCEDURE IF EXISTS "draderel_spDeleteOldLabels";
DROP VIEW IF EXISTS "vSonderpreisDatum";
