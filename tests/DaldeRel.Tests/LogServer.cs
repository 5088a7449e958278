using DaldeRel.XmlEntry;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaldeRel.Tests
{
    /// <summary>
    /// The built program in a folder of its own, started under mono-service as the README says; the
    /// API listens on the fixed port 10079, so one runs at a time.
    /// </summary>
    public sealed class LogServer : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "dpcls-" + Guid.NewGuid().ToString("N"));
        readonly StringBuilder Output = new StringBuilder();
        Process Svc;

        [DllImport("libc")]
        static extern int kill(int pid, int sig);

        public LogServer(Settings settings = null)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(Dir, "conf"));
            Directory.CreateDirectory(Path.Combine(Dir, "logs"));
            foreach (var f in new[] { "DaldeRel.exe", "LiteDB.dll", "Newtonsoft.Json.dll" })
                File.Copy(Path.Combine(bin, f), Path.Combine(Dir, f));
            settings = settings ?? new Settings();
            // no cleanup from the timer at start unless a test asks for it
            if (settings.DbPeriod == DateTime.Now.Hour)
                settings.DbPeriod = (DateTime.Now.Hour + 12) % 24;
            Configure(settings);
        }

        /// <summary>Writes conf/dpcls.cfg, as a user edits it while the program is stopped.</summary>
        public void Configure(Settings settings) => File.WriteAllText(Path.Combine(Dir, "conf", "dpcls.cfg"), XSerializer.Serialize(typeof(Settings), settings));

        /// <summary>Waits by default until the start-up import is done and the folder watcher is on.</summary>
        public LogServer Start(string waitFor = "Get running nginx server...")
        {
            var si = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Dir + "/svc.lock -d:" + Dir + " DaldeRel.exe")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var from = Log.Length;
            Svc = Process.Start(si);
            Svc.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            Svc.ErrorDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            Svc.BeginOutputReadLine();
            Svc.BeginErrorReadLine();
            Svc.StandardInput.Close();
            Until(() => Log.Substring(from).Contains(waitFor), "start: " + waitFor);
            return this;
        }

        public string Log { get { lock (Output) return Output.ToString(); } }

        /// <summary>SIGTERM, as the service manager's stop; true when the process has ended.</summary>
        public bool Stop()
        {
            if (Svc == null || Svc.HasExited)
                return true;
            kill(Svc.Id, 15);
            return Svc.WaitForExit(20000);
        }

        public LogServer Restart()
        {
            Assert.True(Stop(), "the stop ends the process");
            return Start();
        }

        public string Post(string operation, string body = "")
        {
            var req = (HttpWebRequest)WebRequest.Create("http://localhost:10079/" + operation);
            req.Method = "POST";
            req.ContentType = "text/plain";
            var data = Encoding.UTF8.GetBytes(body);
            req.ContentLength = data.Length;
            using (var s = req.GetRequestStream())
                s.Write(data, 0, data.Length);
            using (var resp = req.GetResponse())
                return new StreamReader(resp.GetResponseStream()).ReadToEnd();
        }

        public void Until(Func<bool> condition, string what)
        {
            var end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.False(DateTime.Now > end || (Svc != null && Svc.HasExited), "waited for " + what + "\n" + Log);
                Thread.Sleep(200);
            }
        }

        /// <summary>Writes a log file of the document processor: entries of (time, type, text).</summary>
        public void WriteLogFile(string name, params (DateTime time, string type, string text)[] entries)
        {
            var xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<LogEntries>\n" + string.Concat(entries.Select(e =>
                "  <LogEntry Timestamp=\"" + e.time.ToString("yyyyMMddHHmmssfff") + "\" Type=\"" + e.type + "\">" + e.text + "</LogEntry>\n")) + "</LogEntries>\n";
            File.WriteAllText(Path.Combine(Dir, "logs", name), xml);
        }

        public void Dispose()
        {
            if (!Stop())
                Svc.Kill();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
