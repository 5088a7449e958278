/*
 * Runs a database cleanup end to end on a running server and checks the result. Each test writes
 * an ImportB log dated in the past and an ImportA log dated today, then starts the server and
 * starts a cleanup. One test starts it through the API and the other through the deletion timer.
 * Afterwards the old segment must be gone, today's segment must remain, and the database folder
 * must hold no other dpclogs file.
 */
using System;
using System.IO;
using Xunit;

namespace DaldeRel.Tests
{
    public class CleanupTests
    {
        static readonly DateTime Day = DateTime.Today;
        /// <summary>
        /// Searches start this far back because Segments otherwise covers today only, which would
        /// hide the old segment.
        /// </summary>
        static readonly DateTime Long = Day.AddDays(-1000);

        static void WriteOldAndNew(LogServer server, DateTime old)
        {
            server.WriteLogFile("1_ImportB.xml",
                (old.AddHours(10), "MSG", "EINGANGSDATEI GEFUNDEN [old.pdf]"),
                (old.AddHours(11), "ERR", "old error"));
            server.WriteLogFile("2_ImportA.xml",
                (Day.AddHours(10), "MSG", "EINGANGSDATEI GEFUNDEN [new.pdf]"),
                (Day.AddHours(11), "ERR", "new error"));
        }

        static void AssertNewKeptAndNoBackup(LogServer server, string dbFile = "dpclogs.db")
        {
            Assert.Equal("new.pdf:2", ImportTests.Segments(server, "ImportA", start: Long));
            // Path.GetDirectoryName of a bare file name is empty, so the search runs in the server
            // folder itself, and the database is the only match allowed.
            Assert.Equal(new[] { Path.Combine(server.Dir, dbFile) }, Directory.GetFiles(Path.Combine(server.Dir, Path.GetDirectoryName(dbFile)), "dpclogs*.db"));
        }

        /// <summary>By age (older than DbDate 180 days, cache on) and by size (DbSize 0: steps of 18 days, DBFile in a folder).</summary>
        [Theory]
        [InlineData(2000, 200, true, "dpclogs.db")]
        [InlineData(0, 30, false, "db/dpclogs.db")]
        public void CleanupThroughTheApiDeletesOldSegmentsAndLeavesNoBackup(int dbSize, int oldDays, bool fullCache, string dbFile)
        {
            using (var server = new LogServer(new Settings { DbSize = dbSize, DbDate = 180, DeletePercent = 10, EnableFullCache = fullCache, DBFile = dbFile }))
            {
                Directory.CreateDirectory(Path.Combine(server.Dir, "db"));
                WriteOldAndNew(server, Day.AddDays(-oldDays));
                server.Start();
                // This is checked first, so an empty answer later means the segment was removed
                // rather than never imported.
                Assert.Equal("old.pdf:2", ImportTests.Segments(server, "ImportB", start: Long));
                Assert.Equal("1", server.Post("ExecuteDatabaseCleanup"));
                // The result is polled for rather than checked once: ImportB must have no segment
                // and the compression state must parse to 0.
                server.Until(() => ImportTests.Segments(server, "ImportB", start: Long) == "" && double.Parse(server.Post("GetDatabaseCompressionState")) == 0, "cleanup");
                AssertNewKeptAndNoBackup(server, dbFile);
            }
        }

        [Fact]
        public void DeletionTimerCleansUpInTheHourOfDbPeriod()
        {
            var settings = new Settings();
            using (var server = new LogServer(settings))
            {
                // This is set after construction because the constructor moves a DbPeriod equal to
                // the current hour twelve hours away. Configure then rewrites the file with this
                // hour.
                settings.DbPeriod = DateTime.Now.Hour;
                server.Configure(settings);
                // 200 days is more than the default DbDate of 180.
                WriteOldAndNew(server, Day.AddDays(-200));
                server.Start();
                server.Until(() => server.Log.Contains("Finished removing"), "the timer's cleanup");
                Assert.Equal("", ImportTests.Segments(server, "ImportB", start: Long));
                AssertNewKeptAndNoBackup(server);
            }
        }
    }
}
