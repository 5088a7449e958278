/*
 * Starts the service under mono-service and checks three things: the HTTP API, the php-cgi and
 * nginx handling on start and stop, and the in-process command-line parser.
 */
using DaldeRel.Extentions;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DaldeRel.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartedUnderMonoServiceTheApiAnswers()
        {
            using (var server = new LogServer().Start())
            {
                // A plain GET to Status, outside Post, must answer 200.
                var status = (HttpWebResponse)WebRequest.Create("http://localhost:10079/Status").GetResponse();
                Assert.Equal(HttpStatusCode.OK, status.StatusCode);
                Assert.Equal("[]", server.Post("ProcessList"));
                var size = new FileInfo(Path.Combine(server.Dir, "dpclogs.db")).Length;
                // GetInfos returns the database file's size in bytes as a JSON string.
                Assert.Equal("\"" + size + "\"", server.Post("GetInfos"));
            }
        }

        static void Nginx(string args) => Process.Start(new ProcessStartInfo("/usr/sbin/nginx", args) { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();

        static bool PhpCgiListens()
        {
            try
            {
                // A refused connection throws SocketException, so false means nothing listens on
                // port 9123.
                using (new TcpClient("127.0.0.1", 9123))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void StopEndsTheProcessAndThePhpServerAndNginxIsReloadedOnTheNextStart()
        {
            // nginx is stopped first so this start launches it and logs "Nginx server started".
            // The finally block stops it again.
            Nginx("-s stop");
            try
            {
                using (var server = new LogServer(new Settings { PhpCgiPath = "/usr/bin/php-cgi", NginxPath = "/usr/sbin/nginx" }))
                {
                    server.Start("Nginx server started");
                    server.Until(() => PhpCgiListens() && File.Exists("/run/nginx.pid"), "php-cgi to listen and nginx to run");

                    Assert.True(server.Stop(), "the stop ends the process");
                    // Stopping the service must also end php-cgi.
                    Assert.False(PhpCgiListens());

                    // nginx still runs from the first start, so this start must find and reload
                    // it. The awaited text keeps its two spaces to match the log.
                    server.Start("find nginx  - reload.");
                    Assert.Equal("[]", server.Post("ProcessList"));
                }
            }
            finally
            {
                Nginx("-s stop");
            }
        }

        [Fact]
        public void CommandLine()
        {
            var install = new CmdLineArgs(@"--install --logserver C:\dpc\logs");
            Assert.True(install["install"].IsSet());
            Assert.Equal(@"C:\dpc\logs", install["logserver"]);
            // A flag given without its own value reads as "logfiles", an absent one reads as
            // "false", and IsSet tells them apart.
            Assert.Equal("logfiles", install["install"]);
            Assert.Equal("false", install["uninstall"]);
            Assert.False(install["uninstall"].IsSet());
            Assert.True(new CmdLineArgs("--uninstall")["uninstall"].IsSet());
            Assert.Equal(@"C:\dpc\logs", new CmdLineArgs(@"--install --logserver=C:\dpc\logs")["logserver"]);
            // The value may follow a space, "=" or ":". Here the drive letter's colon stays in the
            // value.
            Assert.Equal(@"C:\dpc\logs", new CmdLineArgs(@"--logserver:C:\dpc\logs --install")["logserver"]);
        }
    }
}
