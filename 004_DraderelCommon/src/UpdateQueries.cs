/*
 * Runs one-off SQL changes against two databases, reached through the DatabaseConnector handed to
 * CheckUnicorn or CheckWawi, once per program version. Each method reads its own list of finished
 * version strings from ApplicationSettings and walks VersionUtils.Versions from oldest to newest.
 * For every version not yet listed, it sends the statements stored under that version's string in
 * its dictionary, one Execute call per statement. A visited version is recorded as finished
 * whether or not it had statements or they failed, and the updated list is assigned back to the
 * settings object at the end of the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Draderel.Common.Database;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;

namespace Draderel.Common
{
    /// <summary>
    /// Everything here is static: two lookup tables built once when the type is first used, and two
    /// methods that share nothing but the ApplicationSettings instance passed in. Each method reads
    /// and writes a different finished-list property on that instance. An entry in a table takes
    /// effect only when VersionUtils.Versions yields a version whose ToString form equals its key
    /// exactly. A new migration therefore needs both a key in the right dictionary and that version
    /// in the list, and it must not use a version string that installations have already recorded.
    /// </summary>
    public class UpdateQueries
    {
        private static readonly Dictionary<string, List<string>> wawiVersionQueries = new Dictionary<string, List<string>> {
                                                                                                                                 {
                                                                                                                                     "2.1.0.31", new List<string> {
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetAllArticleShopInactive"
                                                                                                                                                                 }
                                                                                                                                 },
                                                                                                                                 {
                                                                                                                                     "2.1.0.30", new List<string> {
                                                                                                                                                                    "DROP PROCEDURE draderel_spSetAllArticleShopInactive"
                                                                                                                                                              }
                                                                                                                                 },
                                                                                                                                 {
                                                                                                                                     "2.1.0.29", new List<string> {
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetAllArticleShopInactive"
                                                                                                                                                                 }
                                                                                                                                 },
                                                                                                                                 {
                                                                                                                                     "2.1.0.28", new List<string> {
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetAllArticleUnicornShopInactive",   
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetAllArticleUnicornShopActive",
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetAllArticleShopActive", 
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetAllArticleShopInactive",
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetSpecificArticleShopInactive", 
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetSpecificArticleShopActive" 
                                                                                                                                                                 }
                                                                                                                                 },
                                                                                                                                 {
                                                                                                                                     "2.1.0.27", new List<string> {
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetAllArticleUnicornShopInactive",   
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetAllArticleUnicornShopActive",
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetAllArticleShopActive", 
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetAllArticleShopInactive",
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetSpecificArticleShopInactive", 
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetSpecificArticleShopActive" 
                                                                                                                                                                 }
                                                                                                                                 },
                                                                                                                                 {
                                                                                                                                     "2.1.0.22", new List<string> {
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetAllArticleShopActive",
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetAllArticleShopInactive",
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetSpecificArticleShopInactive",  
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetSpecificArticleShopActive", 
                                                                                                                                                                     @"IF NOT EXISTS (SELECT * FROM sysobjects WITH (NOLOCK) WHERE name = 'draderel_vKategorieStruktur')
EXEC('
    CREATE VIEW draderel_vKategorieStruktur
    AS
        SELECT
			tKategorie.kKategorie AS kKategorie,
			tKategorie.kOberKategorie AS kOberKategorie,
			ROW_NUMBER() OVER(ORDER BY vKategorien.Ebene, tKategorie.nSort, vKategorien.cName) AS kUnicornSort,
			vKategorien.cName AS cName,
			vKategorien.Pfad AS cPfad,
			vKategorien.Ebene AS kEbene,
			tKategorie.cAktiv AS cAktiv
		FROM vKategorien
		JOIN tKategorie
			ON tKategorie.kKategorie = vKategorien.kKategorie;
');"
                                                                                                                                 }
                                                                                                                             },
                                                                                                                                 {
                                                                                                                                     "2.1.0.21", new List<string> {
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetAllArticleShopActive",
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetAllArticleShopInactive",
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetSpecificArticleShopInactive",  
                                                                                                                                                                     "DROP PROCEDURE draderel_spSetSpecificArticleShopActive", 
                                                                                                                                                                     @"IF NOT EXISTS (SELECT * FROM sysobjects WITH (NOLOCK) WHERE name = 'draderel_vKategorieStruktur')
EXEC('
    CREATE VIEW draderel_vKategorieStruktur
    AS
        SELECT
			tKategorie.kKategorie AS kKategorie,
			tKategorie.kOberKategorie AS kOberKategorie,
			ROW_NUMBER() OVER(ORDER BY vKategorien.Ebene, tKategorie.nSort, vKategorien.cName) AS kUnicornSort,
			vKategorien.cName AS cName,
			vKategorien.Pfad AS cPfad,
			vKategorien.Ebene AS kEbene,
			tKategorie.cAktiv AS cAktiv
		FROM vKategorien
		JOIN tKategorie
			ON tKategorie.kKategorie = vKategorien.kKategorie;
');"
                                                                                                                                 }
                                                                                                                             },
                                                                                                                             {
                                                                                                                                 "2.0.4.1", new List<string> {
                                                                                                                                                                 "ALTER TABLE draderel_tChangeCache ALTER COLUMN cStatus VARCHAR(10) NULL",
                                                                                                                                                                 "ALTER TABLE draderel_tChangeCache ALTER COLUMN cType VARCHAR(50) NULL",
                                                                                                                                                                 "ALTER TABLE draderel_tChangeCache ALTER COLUMN cProperty VARCHAR(50) NULL",
                                                                                                                                                                 "ALTER TABLE draderel_tChangeCache ALTER COLUMN kWawiId INT NULL" 
                                                                                                                                                             }
                                                                                                                             }
                                                                                                                         };

        private static readonly Dictionary<string, List<string>> unicornVersionQueries = new Dictionary<string, List<string>> {
                                                                                                                                    {
                                                                                                                                   "2.1.0.22", new List<string> {
                                                                                                                                                                   "DROP TRIGGER trDeleteOnArtikel",
                                                                                                                                                                   @"DELETE FROM tArtikel WHERE cAction IS NULL",
                                                                                                                                                                   @"DELETE FROM tKategorie WHERE cAction IS NULL",
                                                                                                                                                                   @"DELETE FROM tVariant WHERE cAction IS NULL",
                                                                                                                                                                   "DROP TRIGGER trDeleteOnArtikel",
                                                                                                                                                                   @"CREATE TRIGGER trDeleteOnArtikel on tArtikel
                        FOR DELETE
                        AS
                            DECLARE @kPk INT
                            DECLARE @kShopId INT
                            DECLARE @cType VARCHAR(50)

                            DECLARE del8 CURSOR READ_ONLY FAST_FORWARD FOR SELECT deleted.kWawiArtId, deleted.kShopId, deleted.cType FROM deleted

                            OPEN del8
                            FETCH NEXT FROM del8 INTO @kPk, @kShopId, @cType

                                WHILE (@@FETCH_STATUS = 0)
                                    BEGIN
                                    IF(@cType = 'Artikel')
                                        BEGIN
                                            DELETE FROM tArtikel              WHERE kWawiArtId = @kPk AND kShopId = @kShopId AND cType != @cType
                                            DELETE FROM tMapping              WHERE kArtId     = @kPk AND kShopId = @kShopId
                                            DELETE FROM tArtikelbeschreibung  WHERE kWawiArtId = @kPk AND kShopId = @kShopId
                                            DELETE FROM tVariant              WHERE kWawiArtId = @kPk AND kShopId = @kShopId
                                        END
                                    FETCH NEXT FROM del8 INTO @kPk, @kShopId, @cType
                                    END

                            CLOSE del8
                            DEALLOCATE del8",
                                                                                                                                   @"DELETE FROM tEinstellungen WHERE kId IN
                                  (
                                    SELECT T1.kId FROM tEinstellungen T1, tEinstellungen T2
                                    WHERE T1.cGroup = T2.cGroup AND T1.cKey = T2.cKey AND T1.kId > T2.kId
                                  )",
                                                                                                                                   @"DELETE FROM tEinstellungenShop WHERE kId IN
                                  (
                                    SELECT T1.kId FROM tEinstellungenShop T1, tEinstellungenShop T2
                                    WHERE T1.kShopId = T2.kShopId AND T1.cGroup = T2.cGroup AND T1.cKey = T2.cKey AND T1.cGroup != 'ShopAccess' AND T1.kId > T2.kId
                                  )",
                                                                                                                                   @"DELETE FROM tEinstellungenArtikel WHERE kId IN
                                  (
                                    SELECT T1.kId FROM tEinstellungenArtikel T1, tEinstellungenArtikel T2
                                    WHERE T1.kShopId = T2.kShopId AND T1.kWawiArtId = T2.kWawiArtId AND T1.cGroup = T2.cGroup AND T1.cKey = T2.cKey AND T1.kId > T2.kId
                                  )",
                                                                                                                                   @"DELETE FROM tEinstellungenKategorie WHERE kId IN
                                  (
                                    SELECT T1.kId FROM tEinstellungenKategorie T1, tEinstellungenKategorie T2
                                    WHERE T1.kShopId = T2.kShopId AND T1.kWawiKatId = T2.kWawiKatId AND T1.cGroup = T2.cGroup AND T1.cKey = T2.cKey AND T1.kId > T2.kId
                                  )",
                                                                                                                                   @"DELETE FROM tEinstellungenMarketplace WHERE kId IN
                                  (
                                    SELECT T1.kId FROM tEinstellungenMarketplace T1, tEinstellungenMarketplace T2
                                    WHERE T1.kMarketplaceId = T2.kMarketplaceId AND T1.cGroup = T2.cGroup AND T1.cKey = T2.cKey AND T1.kId > T2.kId
                                  )"
                                                                                                                               }
                                                                                                                                   },
                                                                                                                                   {
                                                                                                                                   "2.1.0.21", new List<string> {
                                                                                                                                                                   "DROP TRIGGER trDeleteOnArtikel",
                                                                                                                                                                   @"DELETE FROM tArtikel WHERE cAction IS NULL",
                                                                                                                                                                   @"DELETE FROM tKategorie WHERE cAction IS NULL",
                                                                                                                                                                   @"DELETE FROM tVariant WHERE cAction IS NULL",
                                                                                                                                                                   "DROP TRIGGER trDeleteOnArtikel",
                                                                                                                                                                   @"CREATE TRIGGER trDeleteOnArtikel on tArtikel
                        FOR DELETE
                        AS
                            DECLARE @kPk INT
                            DECLARE @kShopId INT
                            DECLARE @cType VARCHAR(50)

                            DECLARE del8 CURSOR READ_ONLY FAST_FORWARD FOR SELECT deleted.kWawiArtId, deleted.kShopId, deleted.cType FROM deleted

                            OPEN del8
                            FETCH NEXT FROM del8 INTO @kPk, @kShopId, @cType

                                WHILE (@@FETCH_STATUS = 0)
                                    BEGIN
                                    IF(@cType = 'Artikel')
                                        BEGIN
                                            DELETE FROM tArtikel              WHERE kWawiArtId = @kPk AND kShopId = @kShopId AND cType != @cType
                                            DELETE FROM tMapping              WHERE kArtId     = @kPk AND kShopId = @kShopId
                                            DELETE FROM tArtikelbeschreibung  WHERE kWawiArtId = @kPk AND kShopId = @kShopId
                                            DELETE FROM tVariant              WHERE kWawiArtId = @kPk AND kShopId = @kShopId
                                        END
                                    FETCH NEXT FROM del8 INTO @kPk, @kShopId, @cType
                                    END

                            CLOSE del8
                            DEALLOCATE del8",
                                                                                                                                   @"DELETE FROM tEinstellungen WHERE kId IN
                                  (
                                    SELECT T1.kId FROM tEinstellungen T1, tEinstellungen T2
                                    WHERE T1.cGroup = T2.cGroup AND T1.cKey = T2.cKey AND T1.kId > T2.kId
                                  )",
                                                                                                                                     @"DELETE FROM tEinstellungenShop WHERE kId IN
                                  (
                                    SELECT T1.kId FROM tEinstellungenShop T1, tEinstellungenShop T2
                                    WHERE T1.kShopId = T2.kShopId AND T1.cGroup = T2.cGroup AND T1.cKey = T2.cKey AND T1.cGroup != 'ShopAccess' AND T1.kId > T2.kId
                                  )",
                                                                                                                                     @"DELETE FROM tEinstellungenArtikel WHERE kId IN
                                  (
                                    SELECT T1.kId FROM tEinstellungenArtikel T1, tEinstellungenArtikel T2
                                    WHERE T1.kShopId = T2.kShopId AND T1.kWawiArtId = T2.kWawiArtId AND T1.cGroup = T2.cGroup AND T1.cKey = T2.cKey AND T1.kId > T2.kId
                                  )",
                                                                                                                                     @"DELETE FROM tEinstellungenKategorie WHERE kId IN
                                  (
                                    SELECT T1.kId FROM tEinstellungenKategorie T1, tEinstellungenKategorie T2
                                    WHERE T1.kShopId = T2.kShopId AND T1.kWawiKatId = T2.kWawiKatId AND T1.cGroup = T2.cGroup AND T1.cKey = T2.cKey AND T1.kId > T2.kId
                                  )",
                                                                                                                                     @"DELETE FROM tEinstellungenMarketplace WHERE kId IN
                                  (
                                    SELECT T1.kId FROM tEinstellungenMarketplace T1, tEinstellungenMarketplace T2
                                    WHERE T1.kMarketplaceId = T2.kMarketplaceId AND T1.cGroup = T2.cGroup AND T1.cKey = T2.cKey AND T1.kId > T2.kId
                                  )"
                                                                                                                               }
                                                                                                                                   },
                                                                                                                                 {
                                                                                                                                   "2.1.0.15", new List<string> {
                                                                                                                                                                   "ALTER TABLE tStorage ALTER COLUMN cHash VARCHAR(255) NULL"
                                                                                                                               }
                                                                                                                                   },
                                                                                                                                 {
                                                                                                                                   "2.1.0.14", new List<string> {
                                                                                                                                                                   "ALTER TABLE tStorage ALTER COLUMN cHash VARCHAR(255) NULL"
                                                                                                                               }
                                                                                                                                   },
                                                                                                                                 {
                                                                                                                                   "2.1.0.7", new List<string> {
                                                                                                                                                                   "ALTER TABLE tArtikel ALTER COLUMN cAction VARCHAR(20) NULL", 
                                                                                                                                                                   "ALTER TABLE tVariant ALTER COLUMN cAction VARCHAR(20) NULL",
                                                                                                                                                                   "ALTER TABLE tKategorie ALTER COLUMN cAction VARCHAR(20) NULL"
                                                                                                                               }
                                                                                                                                   },
                                                                                                                                 {
                                                                                                                                   "2.1.0.6", new List<string> {
                                                                                                                                                                   "ALTER TABLE tBestellung ALTER COLUMN cShopArtIds VARCHAR(5000)"
                                                                                                                                                               }
                                                                                                                                 },
                                                                                                                                 {
                                                                                                                                   "2.1.0.4", new List<string> {
                                                                                                                                                                   @"CREATE NONCLUSTERED INDEX _dta_index_tTask_nc1 ON tTask
                    (
	                    ""kShopId"" ASC,
                        ""cType"" ASC,
                        ""cSyncType"" ASC,
                        ""cModulo"" ASC
                    )
                    WITH
                    (
                        SORT_IN_TEMPDB = OFF,
                        IGNORE_DUP_KEY = OFF,
                        DROP_EXISTING = OFF,
                        ONLINE = OFF
                    ) ON [PRIMARY]",
                                                                                                                                                                   @"CREATE NONCLUSTERED INDEX _dta_index_tVariant_nc1 ON tVariant
                    (
	                    ""bPlayground"" ASC,
                        ""kWawiArtId"" ASC,
                        ""kSubWawiArtId"" ASC,
                        ""kSubSubWawiArtId"" ASC,
                        ""kShopId"" ASC,
                        ""cType"" ASC
                    )
                    INCLUDE
                    (
                        ""kId"",
                        ""cShopArtId"",
                        ""cMessage"",
                        ""dLastCheck"",
                        ""dLatestNextCheck"",
                        ""cHash"",
                        ""kBestand"",
                        ""fFinalPreis"",
                        ""cAction"",
                        ""cError"",
                        ""dSuppressUntil"",
                        ""kErrorCount"",
                        ""cErrorCodes"",
                        ""cFlags""
                    )
                    WITH
                    (
                        SORT_IN_TEMPDB = OFF,
                        IGNORE_DUP_KEY = OFF,
                        DROP_EXISTING = OFF,
                        ONLINE = OFF
                    ) ON [PRIMARY]",
                                                                                                                                                                   @"CREATE CLUSTERED INDEX _dta_index_tEinstellungenShop ON tEinstellungenShop
                    (
	                    ""kShopId"" ASC
                    )", @"DROP INDEX _dta_index_tArtikel ON tArtikel", 
                                                                            @"CREATE CLUSTERED INDEX _dta_index_tArtikel ON tArtikel
                    (
                        ""kWawiArtId"" ASC,
                        ""kShopId"" ASC,
                        ""bPlayground"" ASC,
                        ""cStatus"" ASC,
                        ""cType"" ASC,
                        ""dLatestNextCheck"" ASC
                    )",
                                                                                                                                                                   @"CREATE NONCLUSTERED INDEX _dta_index_tArtikel_nc1 ON tArtikel
                    (
	                    ""bPlayground"" ASC,
                        ""kSubWawiArtId"" ASC,
                        ""kShopId"" ASC,
                        ""cArtNr"" ASC,
                        ""cType"" ASC,
                        ""cStatus"" ASC
                    )
                    INCLUDE
                    (
                        ""kId"",
                        ""kWawiArtId"",
                        ""cShopArtId"",
                        ""cMessage"",
                        ""dLastCheck"",
                        ""dLatestNextCheck"",
                        ""cHash"",
                        ""kBestand"",
                        ""fFinalPreis"",
                        ""cAction"",
                        ""cError"",
                        ""kPosition"",
                        ""dSuppressUntil"",
                        ""dLastProcess"",
                        ""kErrorCount"",
                        ""cEan"",
                        ""cErrorCodes"",
                        ""cHashArtikel"",
                        ""cFlags"",
                        ""dLastError""
                    )
                    WITH
                    (
                        SORT_IN_TEMPDB = OFF,
                        IGNORE_DUP_KEY = OFF,
                        DROP_EXISTING = OFF,
                        ONLINE = OFF
                    ) ON [PRIMARY];"
                                                                                               }
                                                                                                 
                                                                                                 },
                                                                                                 {
                                                                                                     "2.0.4.1", new List<string> {
                                                                                                                                     "ALTER TABLE tEinstellungen ALTER COLUMN cValue TEXT NULL"
                                                                                                 }
                                                                                                 }
                                                                                             };

        public static void CheckUnicorn(ApplicationSettings applicationSettings, DatabaseConnector unicorn)
        {
            // The finished list holds version strings such as 2.1.0.22. Contains and Add are
            // called on it directly, so the code relies on the getter returning a list and never
            // null. Whether the getter hands out the stored list or a copy, the assignment at the
            // end passes the final contents back either way.
            List<string> finishedQueriesUnicorn = applicationSettings.FinishedVersionQueriesUnicorn;

            // loop through all the versions we need to scan
            foreach (Version I_Version in VersionUtils.Versions.OrderBy(v=>v)) 
            {
                if (!finishedQueriesUnicorn.Contains(I_Version.ToString())) 
                {
                    if (unicornVersionQueries.ContainsKey(I_Version.ToString())) 
                    {
                        // execute unicorn version related querys
                        foreach (string query in unicornVersionQueries[I_Version.ToString()])
                        {
                            try
                            {
                                Log.Info("Execute " + query);
                                // Execute gets the literal text from the dictionary with no
                                // parameters, one statement per call. CREATE TRIGGER must begin
                                // its own batch in SQL Server, which holds here because the
                                // trigger script is a list entry of its own. Likewise, the
                                // clustered tArtikel index is created only after the DROP INDEX
                                // before it in the same list, since a table can hold just one
                                // clustered index; with the old index still present, the CREATE
                                // would throw and be logged.
                                unicorn.Execute(query);
                            }
                            catch (Exception ex)
                            {
                                // Logging the exception at warning level is the only record of a
                                // failed statement. Nothing stores which statements failed, and
                                // because the version is marked finished right after the loop, a
                                // failed change is not retried by later calls.
                                Log.Warning(ex);
                            }
                        }
                    }

                    finishedQueriesUnicorn.Add(I_Version.ToString());
                }
                
            }

            // The list goes back to the settings object once, after every version has been
            // visited, so whatever the setter does with it happens a single time per call. A later
            // call on the same settings object then skips every version handled in this one.
            applicationSettings.FinishedVersionQueriesUnicorn = finishedQueriesUnicorn;
        }

        /// <summary>
        /// Brings the Wawi database up to date in the same way, using wawiVersionQueries and the
        /// separate FinishedVersionQueriesWawi list. It takes its own DatabaseConnector, so Wawi
        /// statements never go to the Unicorn connector. Because the two lists are kept apart, a
        /// version can be finished for one database while still pending for the other, for example
        /// when only one of the two Check methods has been called since that version appeared.
        /// </summary>
        public static void CheckWawi(ApplicationSettings applicationSettings, DatabaseConnector wawi)
        {
            // Like the Unicorn list, this must be a list and not null. When it is empty, no
            // version has been handled yet, so the first call walks every version
            // VersionUtils.Versions yields and sends each Wawi entry in ascending order.
            List<string> finishedQueriesWawi = applicationSettings.FinishedVersionQueriesWawi;

            // loop through all the versions we need to scan
            foreach (Version I_Version in VersionUtils.Versions.OrderBy(v=>v)) 
            {
                if (!finishedQueriesWawi.Contains(I_Version.ToString())) 
                {
                    if (wawiVersionQueries.ContainsKey(I_Version.ToString())) 
                    {
                        // execute wawi version related querys
                        foreach (string query in wawiVersionQueries[I_Version.ToString()])
                        {
                            try
                            {
                                // The statement is logged at Info level before it is sent to the
                                // Wawi connector, so the log shows the exact text tried.
                                Log.Info("Execute " + query);
                                // The view script is one string sent in one call: the EXEC wraps
                                // CREATE VIEW, which would otherwise have to start a batch, and
                                // the IF NOT EXISTS test against sysobjects skips creation when
                                // the name is taken. The view joins vKategorien to tKategorie on
                                // kKategorie and numbers rows with ROW_NUMBER ordered by Ebene,
                                // then nSort, then cName. As a result, rows with a lower Ebene
                                // always get smaller kUnicornSort values.
                                wawi.Execute(query);
                            }
                            catch (Exception ex)
                            {
                                // This warning is the only trace left by a failed Wawi statement;
                                // the version is recorded below regardless, so the statement is
                                // not sent again.
                                Log.Warning(ex);
                            }
                        }
                    }

                    // Each visited version is added, so after the call the list holds every
                    // version string VersionUtils.Versions yielded, plus anything it held before.
                    // Versions are stored with ToString, the same form used for lookup, so the
                    // Contains test above matches them on the next call.
                    finishedQueriesWawi.Add(I_Version.ToString());
                }
                
            }
            // Written back once after the loop; this method touches only the Wawi property, so the
            // Unicorn list is never changed here.
            applicationSettings.FinishedVersionQueriesWawi = finishedQueriesWawi;

        }
    }
}
