-- Stand-in for SQL Server: what the SQL of the code needs of SQL Server (and of the JTL-Wawi
-- database), defined as MariaDB functions and procedures. stubs/mariadb.sh loads this file into
-- every database the logins use; it runs with sql_mode=ANSI_QUOTES and is safe to load twice.

-- GETDATE(): the current date and time.
CREATE OR REPLACE FUNCTION GETDATE() RETURNS DATETIME NOT DETERMINISTIC RETURN NOW();

-- len(s): the length in characters without trailing blanks, as SQL Server counts it.
CREATE OR REPLACE FUNCTION len(s LONGTEXT) RETURNS INT DETERMINISTIC RETURN CHAR_LENGTH(RTRIM(s));

-- SCOPE_IDENTITY(): the identity the last insert of this connection generated.
CREATE OR REPLACE FUNCTION SCOPE_IDENTITY() RETURNS BIGINT NOT DETERMINISTIC RETURN LAST_INSERT_ID();

-- DateAdd(datepart, number, date): the date moved by number dateparts; of SQL Server's dateparts
-- the one the code's SQL uses, mm (month). SQL Server takes the datepart as a bare name, which
-- MariaDB reads as a column: the tables queried with it have it as a hidden column (jtlwawi.sql).
CREATE OR REPLACE FUNCTION DateAdd(datepart VARCHAR(20), number INT, d DATETIME) RETURNS DATETIME DETERMINISTIC
    RETURN CASE datepart WHEN 'mm' THEN d + INTERVAL number MONTH END;

-- spgetandupdatepk @cName: the JTL procedure that hands out the next primary key of table cName
-- (as the only row and column of its result) and counts it up.
CREATE TABLE IF NOT EXISTS "tPK" ("cName" VARCHAR(255) NOT NULL PRIMARY KEY, "kKey" BIGINT NOT NULL);
DELIMITER //
CREATE OR REPLACE PROCEDURE spgetandupdatepk(IN cName VARCHAR(255))
BEGIN
    INSERT INTO "tPK" ("cName", "kKey") VALUES (cName, 1) ON DUPLICATE KEY UPDATE "kKey" = "kKey" + 1;
    SELECT "kKey" FROM "tPK" WHERE "tPK"."cName" = cName;
END //
DELIMITER ;
