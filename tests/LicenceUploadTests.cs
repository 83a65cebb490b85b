/*
 * Tests the licence checks against a freshly recreated tLicence table, the upload chain run by
 * UploadManager, a media upload with empty data and the version comparison used by the updater.
 * The constructor runs before every test: it drops tLicence and reruns the licence schema script,
 * so each test starts with an empty table. RecordingTask records the order in which linked tasks
 * run. It takes a lock because UploadManager runs them while the test thread polls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Licence;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Upload;
using Draderel.Common.Utils;
using Draderel.Licence;
using Xunit;

namespace Draderel.Tests {
    /// <summary>
    /// The licence check against the LICENCE database of the MariaDB stand-in (stubs/mariadb.sh),
    /// with the product's licence schema and no licence in it; the upload chain and the version
    /// rules the update relies on.
    /// </summary>
    public class LicenceUploadTests {
        private static readonly ILogin Login = StandIn.LoginTo("licence");

        public LicenceUploadTests() {
            DatabaseConnector.DoWith(db => {
                db.Execute("DROP TABLE IF EXISTS \"tLicence\"");
                db.Execute(Draderel.Properties.Resources.licence);
            }, Login);
        }

        [Fact]
        public void TheStandInsLicenceDatabaseHoldsNoValidLicence() {
            DatabaseConnector.DoWith(licence => {
                // With no row, GetLicence gives null, CheckFullLicence is false and Validate
                // throws InvalidOperationException; text spinning is off and comment HTML gets the
                // small "Erstellt mit unicorn 2" footer.
                Assert.Null(Lic.GetLicence(licence));
                Assert.False(Lic.CheckFullLicence(licence, Lic.GetLicence(licence)));
                Assert.Throws<InvalidOperationException>(() => Lic.Validate(licence));
                Assert.False(Lic.IsTextSpinning(licence));
                Assert.Equal("Text<p style=\"font-size:small\">Erstellt mit unicorn 2</p>", Lic.PrepareCommentHtml(licence, "Text"));
            }, Login);
        }

        /// <summary>Records its runs; fails in OnCreate when asked to.</summary>
        private class RecordingTask : LinkedUploadTask {
            private readonly List<string> runs;
            private readonly string name;
            private readonly bool fail;

            public RecordingTask(List<string> runs, string name, bool fail = false) {
                this.runs = runs;
                this.name = name;
                this.fail = fail;
            }

            public override void OnCreate() {
                // The lock is needed because a worker adds to runs while the test thread later
                // reads it.
                lock (runs) {
                    runs.Add(name);
                }
                // The throw comes after the record, so a failing node still appears in runs.
                if (fail) {
                    throw new InvalidOperationException(name);
                }
            }
        }

        [Fact]
        public void AnUploadChainRunsInOrderPastAFailedNodeAndThenMarksItsHeadFinished() {
            var runs = new List<string>();
            var tasks = new List<RecordingTask> { new RecordingTask(runs, "a"), new RecordingTask(runs, "b", true), new RecordingTask(runs, "c") };
            // LinkNodes links the tasks in list order and returns the first one, typed as
            // RecordingTask.
            RecordingTask head = LinkedUploadTask.LinkNodes(tasks);
            Assert.False(head.Finished);

            // Init is called before Addd so the manager is set up when the chain is added.
            UploadManager.Init(1, 0);
            UploadManager.Addd(head);
            var watch = Stopwatch.StartNew();
            // Polls for up to ten seconds; on timeout the asserts below fail instead of the test
            // hanging.
            while (!head.Finished && watch.Elapsed < TimeSpan.FromSeconds(10)) {
                Thread.Sleep(10);
            }

            Assert.True(head.Finished);
            // b throws, yet c still runs and the head ends Finished.
            Assert.Equal(new[] { "a", "b", "c" }, runs);
        }

        [Fact]
        public void AMediaUploadWithoutDataReportsTheErrorAndNoUrl() {
            string url = null;
            Exception error = null;
            // With an empty byte array, OnCreate passes an ArgumentException to the error callback
            // and never calls the url callback.
            new MediaUploadTask(new MediaFile(MediaFileType.TXT, new byte[0]), "key", u => url = u, e => error = e).OnCreate();
            Assert.Null(url);
            Assert.IsType<ArgumentException>(error);
        }

        [Fact]
        public void TheUpdaterTakesAPackageAtOrAboveTheInstalledVersionOnly() {
            Assert.True(VersionComparer.IsVersionHeigherOrEqual(new Version("2.1.0.30"), new Version("2.1.0.31")));
            Assert.True(VersionComparer.IsVersionHeigherOrEqual(VersionUtils.Standardversion, VersionUtils.Standardversion));
            Assert.False(VersionComparer.IsVersionHeigherOrEqual(new Version("2.1.0.31"), new Version("2.1.0.4")));
        }
    }
}
