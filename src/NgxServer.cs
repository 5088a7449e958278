/*
 * Keeps one nginx process alive for this program, tracked in the static ngxExe. Start first looks
 * for a running nginx whose executable path matches Settings.NginxPath. If one is found it sends a
 * reload and adopts it; if not, it launches a new one. RestartIfDown calls Start when nothing is
 * tracked or the tracked process has exited, and Stop ends the tracked process.
 */
using System.Diagnostics;
using System.IO;

namespace DaldeRel
{
    class NgxServer
    {
        /// <summary>
        /// Shared by every method here; it stays null until Start finds or creates a process.
        /// </summary>
        private static Process ngxExe;
        public static void RestartIfDown()
        {
            // Logs the HasExited value, which prints empty when no process is tracked yet.
            InternLog.Log("Nginx server running: " + ngxExe?.HasExited, InternLog.Level.PHP);
            if (ngxExe == null || ngxExe.HasExited)
                Start();
        }

        private static Process getNginxProcess()
        {
            foreach (var p in Process.GetProcesses())
            {
                if (p.ProcessName == "nginx")
                {
                    // Both sides go through FileInfo.FullName, so the relative NginxPath resolves
                    // against the current directory before being compared with the running
                    // executable's path.
                    if (new FileInfo(p.MainModule.FileName).FullName == new FileInfo(Settings.CurrentConfiguration.NginxPath).FullName)
                        return p;
                }
            }
            return null;
        }

        private static Process createNginxServer()
        {
            if (!File.Exists(Settings.CurrentConfiguration.NginxPath))
            {
                InternLog.Log("Cant find Nginx.exe: " + Settings.CurrentConfiguration.NginxPath, InternLog.Level.ERR);
                return null;
            }
            InternLog.Log("Creating Nginx server.", InternLog.Level.PHP);
            var p = new Process();
            var si = new ProcessStartInfo();
            si.WindowStyle = ProcessWindowStyle.Hidden;
            si.FileName = Path.GetFullPath(Settings.CurrentConfiguration.NginxPath);
            // Sets the child's working directory to its own folder, so relative paths it uses
            // resolve there rather than against this program's directory.
            si.WorkingDirectory = Path.GetDirectoryName(si.FileName);
            p.StartInfo = si;
            p.Start();
            return p;
        }

        private static void reloadNginx()
        {
            var p = new Process();
            var si = new ProcessStartInfo();
            si.WindowStyle = ProcessWindowStyle.Hidden;
            si.FileName = Path.GetFullPath(Settings.CurrentConfiguration.NginxPath);
            si.WorkingDirectory = Path.GetDirectoryName(si.FileName);
            // Runs a second, short-lived nginx with "-s reload" to signal the master that is
            // already running; this process is not tracked.
            si.Arguments = "-s reload";
            p.StartInfo = si;
            p.Start();
        }

        public static void Start()
        {
            InternLog.Log("Get running nginx server...", InternLog.Level.PHP);
            ngxExe = getNginxProcess();
            if (ngxExe != null)
            {
                // Reloads and keeps the already running master rather than starting a second
                // instance beside it.
                reloadNginx();
                InternLog.Log("find nginx  - reload.", InternLog.Level.PHP);
                return;
            }
            ngxExe = createNginxServer();
            if (ngxExe == null)
            {
                InternLog.Log("Nginx server NOT startet.", InternLog.Level.PHP);
                ngxExe = createNginxServer();
                return;
            }
            InternLog.Log("Nginx server started", InternLog.Level.PHP);
        }
        public static void Stop()
        {
            if (ngxExe == null)
                return;

            InternLog.Log("Nginx server stopping", InternLog.Level.PHP);

            // Nothing here asks nginx to quit, so unless it exits within 2000 ms on its own it is
            // killed.
            if (!ngxExe.HasExited)
            {
                ngxExe.WaitForExit(2000);
                if (!ngxExe.HasExited)
                {
                    ngxExe.Kill();
                }
            }
            InternLog.Log("Nginx server stoped", InternLog.Level.PHP);
        }
    }
}
