/*
 * Checks that UpdateSettings reads and writes values over HTTP and that they survive a restart. It
 * also checks that Login and ChangePw work through the service, and it checks PwordManager's
 * return codes in-process.
 */
using Newtonsoft.Json;
using System;
using Xunit;

namespace DaldeRel.Tests
{
    public class SettingsTests
    {
        const string DefaultHash = "\"PLACEHOLDER_DEFAULT_PASSWORD_HASH\"";
        /// <summary>
        /// Every field is a single blank, so UpdateSettings changes nothing and answers with the
        /// current values.
        /// </summary>
        const string ReadAll = "{\"dbSize\":\" \",\"dbPeriod\":\" \",\"dbDate\":\" \",\"dbDeletePercent\":\" \",\"maxSegments\":\" \",\"maxErrors\":\" \"}";

        static DateTime Login(LogServer server, string password) => JsonConvert.DeserializeObject<DateTime>(server.Post("Login", password));

        [Fact]
        public void UpdateSettingsReadsUpdatesAndKeepsTheValues()
        {
            var settings = new Settings { DbSize = 1234 };
            using (var server = new LogServer(settings))
            {
                ImportTests.WriteImportA(server);
                server.Start();
                // The answer lists dbSize, dbPeriod, dbDate, dbDeletePercent, maxSegments and
                // maxErrors. settings.DbPeriod is read because the LogServer constructor may have
                // moved it on this same object.
                Assert.Equal("[\"1234\",\"" + settings.DbPeriod + "\",\"180\",\"10\",\"50\",\"100\"]", server.Post("UpdateSettings", ReadAll));

                // Blank fields keep their values, so only dbSize, dbPeriod and maxSegments change.
                Assert.Equal("1", server.Post("UpdateSettings", "{\"dbSize\":\"100\",\"dbPeriod\":\"4\",\"dbDate\":\" \",\"dbDeletePercent\":\" \",\"maxSegments\":\"1\",\"maxErrors\":\" \"}"));
                Assert.Equal("[\"100\",\"4\",\"180\",\"10\",\"1\",\"100\"]", server.Post("UpdateSettings", ReadAll));
                // With maxSegments at 1, only ImportA's first segment comes back.
                Assert.Equal("invoice1.pdf:3", ImportTests.Segments(server, "ImportA"));

                server.Restart();
                Assert.Equal("[\"100\",\"4\",\"180\",\"10\",\"1\",\"100\"]", server.Post("UpdateSettings", ReadAll));
            }
        }

        [Fact]
        public void LoginAndChangedPasswordLastAcrossARestart()
        {
            var settings = new Settings();
            using (var server = new LogServer(settings).Start())
            {
                var firstLogin = DateTime.Now;
                // The first login returns the last login stored in the settings, and the second
                // login returns the time of the first.
                Assert.Equal(settings.LastLogin, Login(server, DefaultHash), TimeSpan.FromMilliseconds(10));
                Assert.InRange(Login(server, DefaultHash), firstLogin, DateTime.Now);

                Assert.Equal("0", server.Post("ChangePw", "[" + DefaultHash + ",\"new\"]"));
                server.Restart();
                // A failed login returns 1970-01-01, so after the restart the new password passes
                // and the old one fails.
                Assert.NotEqual(new DateTime(1970, 1, 1), Login(server, "\"new\""));
                Assert.Equal(new DateTime(1970, 1, 1), Login(server, DefaultHash));
            }
        }

        [Fact]
        public void PasswordRules()
        {
            // This test runs in-process on a fresh default configuration, without a server.
            Settings.CurrentConfiguration = new Settings();
            // The codes are: 1 for a wrong old password, 2 for a new password equal to the old, 3
            // for an empty new or null old password, 4 for a null array and 5 for a single entry.
            Assert.Equal(1, PwordManager.ChangePwd(new[] { "wrong", "new" }));
            Assert.Equal(2, PwordManager.ChangePwd(new[] { "PLACEHOLDER_DEFAULT_PASSWORD_HASH", "PLACEHOLDER_DEFAULT_PASSWORD_HASH" }));
            Assert.Equal(3, PwordManager.ChangePwd(new[] { "PLACEHOLDER_DEFAULT_PASSWORD_HASH", "" }));
            Assert.Equal(3, PwordManager.ChangePwd(new[] { null, "new" }));
            Assert.Equal(4, PwordManager.ChangePwd(null));
            Assert.Equal(5, PwordManager.ChangePwd(new[] { "PLACEHOLDER_DEFAULT_PASSWORD_HASH" }));

            Assert.Equal(new DateTime(1970, 1, 1), PwordManager.Login("wrong"));
            Assert.Equal(new DateTime(1970, 1, 1), PwordManager.Login(""));
            Assert.Equal(new DateTime(1970, 1, 1), PwordManager.Login(null));
            // None of the failed calls changed the stored hash.
            Assert.Equal("PLACEHOLDER_DEFAULT_PASSWORD_HASH", Settings.CurrentConfiguration.PasswordHash);
        }
    }
}
