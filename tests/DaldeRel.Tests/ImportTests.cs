/*
 * Checks that log files become searchable segments, both when present at start and when written
 * while the server runs, with and without the full cache. A segment opens at each EINGANGSDATEI
 * GEFUNDEN line and takes its file name from the brackets. It collects the lines that follow, even
 * from a later file of the same process. The process name comes from the file name, as ImportA
 * from 20261213_ImportA.xml. Lines and files that cannot be placed end up in ThrownoutLines.txt.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace DaldeRel.Tests
{
    public class ImportTests
    {
        static readonly DateTime Day = DateTime.Today;
        static DateTime At(int h, int m, int s) => Day.AddHours(h).AddMinutes(m).AddSeconds(s);

        /// <summary>
        /// invoice1 gets three lines, including the error, and invoice2 gets two. The assertions
        /// count these as invoice1.pdf:3 invoice2.pdf:2.
        /// </summary>
        internal static void WriteImportA(LogServer server) => server.WriteLogFile("20261213_ImportA.xml",
            (At(10, 0, 0), "MSG", "EINGANGSDATEI GEFUNDEN [invoice1.pdf]"),
            (At(10, 0, 1), "MSG", "processing invoice1"),
            (At(10, 0, 2), "ERR", "could not read barcode"),
            (At(10, 1, 0), "MSG", "EINGANGSDATEI GEFUNDEN [invoice2.pdf]"),
            (At(10, 1, 1), "MSG", "done invoice2"));

        /// <summary>ShowLogSegment's answer as "file:messages" in the order sent.</summary>
        internal static string Segments(LogServer server, string process, string term = "", DateTime? start = null, DateTime? end = null)
        {
            // Without bounds the search covers today, from midnight to the next midnight.
            var filter = new Filter { SearchTerm = term, Start = start ?? Day, End = end ?? Day.AddDays(1), Process = new List<string> { process } };
            // An empty answer array joins to "", which the tests read as no segment.
            return string.Join(" ", JArray.Parse(server.Post("ShowLogSegment", JsonConvert.SerializeObject(filter)))
                .Select(s => s["FileName"] + ":" + ((JArray)s["Messages"]).Count));
        }

        static List<ErrorMessage> Errors(LogServer server, DateTime since) => JsonConvert.DeserializeObject<List<ErrorMessage>>(server.Post("ErrorsOccurred", JsonConvert.SerializeObject(since)));

        static void AssertImportA(LogServer server)
        {
            Assert.Equal("[\"ImportA\"]", server.Post("ProcessList"));
            Assert.Equal("invoice1.pdf:3 invoice2.pdf:2", Segments(server, "ImportA"));
            // The term is upper case but the line is lower case, so the match ignores case, and
            // the whole segment comes back, not just the matching line.
            Assert.Equal("invoice1.pdf:3", Segments(server, "ImportA", "BARCODE"));
            Assert.Equal("", Segments(server, "ImportA", end: At(9, 59, 0)));

            var error = Assert.Single(Errors(server, Day));
            Assert.Equal("could not read barcode", error.Text);
            Assert.Equal("invoice1.pdf", error.FileName);
            Assert.Equal("ImportA", error.ProcessName);
            Assert.Equal(At(10, 0, 0), error.SegmentStartTime);
            // The asserted end is one second after the last line at 10:00:02, not the start of
            // invoice2 at 10:01:00.
            Assert.Equal(At(10, 0, 3), error.SegmentEndTime);
            // Asking from that end time returns no error, so later calls can pass it to see only
            // newer errors.
            Assert.Equal("[]", server.Post("ErrorsOccurred", JsonConvert.SerializeObject(At(10, 0, 3))));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FilesPresentAtStartAreImported(bool fullCache)
        {
            using (var server = new LogServer(new Settings { EnableFullCache = fullCache }))
            {
                WriteImportA(server);
                server.Start();
                // The import empties the logs folder, so after the restart the same answers must
                // come from the database.
                Assert.Empty(Directory.GetFiles(Path.Combine(server.Dir, "logs")));
                AssertImportA(server);

                server.Restart();
                AssertImportA(server);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FilesWrittenWhileRunningAreImported(bool fullCache)
        {
            using (var server = new LogServer(new Settings { EnableFullCache = fullCache, MaxErrorsToSend = 2 }).Start())
            {
                var thrownOut = Path.Combine(server.Dir, "ThrownoutLines.txt");
                WriteImportA(server);
                server.Until(() => Segments(server, "ImportA") == "invoice1.pdf:3 invoice2.pdf:2", "first file");
                AssertImportA(server);

                // The first line has no trigger, so it joins invoice2, the last open segment,
                // across files, giving invoice2.pdf:3.
                server.WriteLogFile("20261213b_ImportA.xml", (At(10, 2, 0), "MSG", "more for invoice2"),
                    (At(10, 3, 0), "MSG", "EINGANGSDATEI GEFUNDEN [invoice3.pdf]"), (At(10, 3, 1), "ERR", "invoice3 error"));
                server.Until(() => Segments(server, "ImportA") == "invoice1.pdf:3 invoice2.pdf:3 invoice3.pdf:2", "continuation");
                // more segments than MaxErrorsToSend: the newest error is found
                Assert.Equal("invoice3 error", Assert.Single(Errors(server, At(10, 0, 3))).Text);

                server.WriteLogFile("20261213_ImportB.xml",
                    (At(11, 0, 0), "MSG", "line before any trigger"),
                    (At(11, 1, 0), "MSG", "EINGANGSDATEI GEFUNDEN [b1.pdf]"),
                    (At(11, 2, 0), "ERR", "b error"));
                server.Until(() => Segments(server, "ImportB") == "b1.pdf:2", "new process");
                // ImportB has no open segment for its first line, so that line is thrown out.
                Assert.Contains("line before any trigger", File.ReadAllText(thrownOut));

                // The file is written directly because WriteLogFile would format the bad time
                // stamp correctly. The date-only entry is thrown out while the valid line after it
                // still joins b1.
                File.WriteAllText(Path.Combine(server.Dir, "logs", "20261213c_ImportB.xml"), "<LogEntries><LogEntry Timestamp=\"13.12.2026\" Type=\"MSG\">wrong time</LogEntry><LogEntry Timestamp=\""
                    + At(11, 3, 0).ToString("yyyyMMddHHmmssfff") + "\" Type=\"MSG\">line after it</LogEntry></LogEntries>");
                server.Until(() => Segments(server, "ImportB") == "b1.pdf:3", "the line after a wrong time stamp");
                Assert.Contains("wrong time", File.ReadAllText(thrownOut));

                // One name has no process part and one file is not XML. Each file must leave the
                // folder and be named in ThrownoutLines.txt.
                foreach (var (name, content) in new[] { ("noprocess.xml", "<LogEntries />"), ("x_ImportC.xml", "not xml") })
                {
                    File.WriteAllText(Path.Combine(server.Dir, "logs", name), content);
                    server.Until(() => !File.Exists(Path.Combine(server.Dir, "logs", name)) && File.ReadAllText(thrownOut).Contains(name), "thrown out: " + name);
                }
                // ImportC is missing from the list because its file was thrown out.
                Assert.Equal("[\"ImportA\",\"ImportB\"]", server.Post("ProcessList"));
            }
        }
    }
}
