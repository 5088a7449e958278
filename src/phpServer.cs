using System.IO;
using System.Diagnostics;
namespace DaldeRel
{
    class phpServer
    {
        private static Process phpExe;
        public static void RestartIfDown()
        {
            InternLog.Log("PHP-cgi server running: " + phpExe?.HasExited, InternLog.Level.PHP);
            if (phpExe == null || phpExe.HasExited)
                Start();
        }

        private static Process getPhpProcess()
        {
            foreach(var p in Process.GetProcesses())
            {
                if(p.ProcessName == "php-cgi")
                {
                    // Both paths go through FileInfo.FullName, so a relative PhpCgiPath resolves
                    // against the current directory.
                    if (new FileInfo(p.MainModule.FileName).FullName == new FileInfo(Settings.CurrentConfiguration.PhpCgiPath).FullName)
                        return p;
                }
            }
            return null;
        }

        private static Process createPhpServer()
        {
            if (!File.Exists(Settings.CurrentConfiguration.PhpCgiPath))
            {
                InternLog.Log("Cant find php-cgi.exe: " + Settings.CurrentConfiguration.PhpCgiPath, InternLog.Level.ERR);
                return null;
            }
            InternLog.Log("Creating PHP-Cgi server.", InternLog.Level.PHP);
            var p = new Process();
            p.StartInfo = new ProcessStartInfo(Path.GetFullPath(Settings.CurrentConfiguration.PhpCgiPath));
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.ErrorDialog = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo.Arguments = string.Format("-b {0}:{1}", "127.0.0.1" ,Settings.CurrentConfiguration.CgiPort);
            p.Start();
            // Both redirected streams are read asynchronously so the child does not stall on a
            // full pipe; with no handler attached, the lines are discarded.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        public static void Start()
        {
            InternLog.Log("Get running php server...",InternLog.Level.PHP);
            phpExe = getPhpProcess();
            if (phpExe != null)
            {
                // The found process was just stored in phpExe, so Stop acts on it before a new one
                // is created.
                InternLog.Log("force stop server.", InternLog.Level.PHP);
                Stop();
            }
            phpExe = createPhpServer();
            if (phpExe == null)
            {
                InternLog.Log("PHP-cgi server NOT startet.", InternLog.Level.PHP);
                phpExe = createPhpServer();
                return;
            }
            InternLog.Log("PHP-cgi server started", InternLog.Level.PHP);
        }
        public static void Stop()
        {
            if (phpExe == null)
                return;

            InternLog.Log("PHP-cgi server stopping", InternLog.Level.PHP);

            // Nothing here asks php-cgi to quit, so unless it exits within 2000 ms on its own it
            // is killed.
            if (!phpExe.HasExited)
            {
                phpExe.WaitForExit(2000);
                if (!phpExe.HasExited)
                {
                    phpExe.Kill();
                }
            }
            InternLog.Log("PHP-cgi server stoped", InternLog.Level.PHP);
        }

    }
}
