/*
 * Runs the log server either as a Windows service or, when started interactively, as a console
 * program that can also install or uninstall that service. Before calling Start, both modes set
 * the working directory to the executable's folder, so the relative config, log and error paths
 * resolve there. Start fills the cache and opens the HTTP API, then imports XML files already
 * waiting, watches the folder, starts php-cgi and nginx, and launches an hourly cleanup thread.
 * ExecuteCleanup returns at once while ValberaLs.CleanupRunning is nonzero.
 */
using System;
using System.IO;
using System.Linq;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel;
using System.ServiceModel.Description;
using DaldeRel.Extentions;

namespace DaldeRel
{
    class Program : ServiceBase
    {
        protected Thread m_thread;
        protected ManualResetEvent m_shutdownEvent;
        /// <summary>
        /// Never assigned here, so it stays TimeSpan.Zero and each wait in ServiceMain returns at
        /// once.
        /// </summary>
        protected TimeSpan m_delay;

        /// <summary>
        /// In interactive mode the outcome depends on the switches and on whether the service is
        /// installed. "install" only acts when the service is absent; "uninstall" only acts when it
        /// is present. With neither switch the server runs in the console. "install" on an
        /// installed service exits with code 1, while "uninstall" on an absent one just returns.
        /// </summary>
        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
            if (Environment.UserInteractive)
            {
                var parser = new CmdLineArgs(string.Join(" ", args));
                string svcName = "Document Processor CORE3 Logserver";
                bool isInstalled = ServiceController.GetServices().Any(s => s.ServiceName == svcName);

                if (parser["install"].IsSet() && !isInstalled)
                {
                    InternLog.Log("Installing as service\n", InternLog.Level.DBG);
                    installSvc(parser);

                    ServiceController sc = new ServiceController(svcName);
                    // Forces automatic start mode after installing, then starts the service unless
                    // it already runs.
                    SvcHelper.ChangeStartMode(sc, ServiceStartMode.Automatic);   //auto start
                    if (sc.Status != ServiceControllerStatus.Running)
                        sc.Start();
                }
                else if (parser["uninstall"].IsSet() && isInstalled)
                {
                    ServiceController sc = new ServiceController(svcName);
                    // The service is stopped before the installer removes it.
                    if (sc.Status != ServiceControllerStatus.Stopped)
                        sc.Stop();

                    ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                }
                else if (!parser["install"].IsSet() && !parser["uninstall"].IsSet())
                {
                    Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    Start();
                    return;
                }
                else if (isInstalled)
                    Environment.Exit(1);
                return;
            }
            else
            {
                ServiceBase.Run(new Program());
                return;
            }
        }
        private static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Appends the message and the inner exception's message with no separator, to
            // error.txt in the current working directory.
            File.AppendAllText("error.txt", ((Exception)e.ExceptionObject).Message + ((Exception)e.ExceptionObject).InnerException?.Message);
        }
        private static void installSvc(CmdLineArgs args)
        {
            Settings settings = new Settings();
            // Installation needs the "logserver" switch, because the settings it saves point to
            // that folder.
            if (args["logserver"].IsSet())
            {    
                var lsFolder = new DirectoryInfo(args["logserver"]);
                settings.LogFilePath = lsFolder.FullName;
                // Places the database beside the log folder. For example, logserver "C:\dp\logs"
                // gives DBFile "C:\dp\dpclogs.db", using the default file name from the
                // constructor.
                settings.DBFile = Path.Combine(lsFolder.Parent.FullName,settings.DBFile);
                Settings.CurrentConfiguration = settings;
                Settings.Save();
            }
            else
            {
                throw new Exception("install failed: logserver not set!");
            }
            // The settings file is saved before the installer runs, so the service finds it on its
            // first start.
            ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
        }
        public Program() : base()
        {
            ServiceName = "Document Processor CORE3 Logserver";
            AutoLog = true;
        }
        /// <summary>
        /// The work runs on a separate thread so OnStart can return to the service manager
        /// promptly.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            ThreadStart ts = new ThreadStart(ServiceMain);

            m_shutdownEvent = new ManualResetEvent(false);
            m_thread = new Thread(ts);
            m_thread.Start();
            base.OnStart(args);
        }
        /// <summary>
        /// php-cgi is stopped before shutdown is signalled, and the worker thread gets at most 10
        /// seconds to finish.
        /// </summary>
        protected override void OnStop()
        {
            InternLog.Log("Closing Service", InternLog.Level.DBG);
            phpServer.Stop();
            m_shutdownEvent.Set();
            m_thread.Join(10000);
            base.OnStop();
        }

        protected void ServiceMain()
        {
            // Perform work until termination is signaled
            bool IsQuit = false;
            int CheckStatus = 0;

            // set working directory
            Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            Start();
            while (true)
            {
                // m_delay is zero, so this only polls the event; the loop's pace comes from the
                // one-second sleep in Execute.
                IsQuit = m_shutdownEvent.WaitOne(m_delay, true);
                if (IsQuit)
                    break;
                CheckStatus = Execute();
            }

        }
        protected int Execute()
        {
            Thread.Sleep(1000);
            return 0;
        }
        private static void Start()
        {
            DBCache.FillCacheIfEnabled();
            InternLog.Log("Cache function called", InternLog.Level.DBG);
            // Hosts ValberaLs as a REST-style WCF endpoint on localhost port 10079;
            // WebHttpBehavior lets plain HTTP requests reach its operations.
            var server = new[] { new Uri("http://localhost:10079") };
            var host = new ServiceHost(typeof(ValberaLs), server);
            host.AddServiceEndpoint(typeof(IValberaLs), new WebHttpBinding(), "").Behaviors.Add(new WebHttpBehavior());
            host.Open();
            InternLog.Log("API now runnig @: " + server[0], InternLog.Level.DBG);
            Observer o = new Observer();
            // Repeats until the folder holds no .xml file. A file that stays in the folder after
            // insertion keeps this loop running.
            while(o.ContainsXmlFiles(Path.GetFullPath(Settings.CurrentConfiguration.LogFilePath)))
            {
                InternLog.Log("Found .xml objects, starting Insert:", InternLog.Level.DBG);
                o.OnStart(Path.GetFullPath(Settings.CurrentConfiguration.LogFilePath));

            }
            InternLog.Log("Observer started watching:", InternLog.Level.DBG);

            InternLog.Log(Path.GetFullPath(Settings.CurrentConfiguration.LogFilePath), InternLog.Level.DBG);
            // Watching starts only after the backlog is imported.
            o.Observe(Path.GetFullPath(Settings.CurrentConfiguration.LogFilePath));
            phpServer.Start();
            NgxServer.Start();
            var thread = new Thread(DeletionTimer);
            thread.IsBackground = true;
            thread.Start();
            // Blocks here until a line is entered on the console. In interactive mode that stops
            // php-cgi and exits the program.
            Console.ReadLine();
            if (Environment.UserInteractive)
            {
                phpServer.Stop();
                Environment.Exit(1);
            }
        }

        private static void DeletionTimer()
        {
            while(true)
            {
                // Runs when the current hour equals DbPeriod, which is hour 20 by default. A start
                // during that hour therefore cleans up at once.
                if(DateTime.Now.Hour == Settings.CurrentConfiguration.DbPeriod)
                {
                    ExecuteCleanup();
                }
                // Sleeps until the next full hour. At 14:25:10 the remainder is 25m10s, so the
                // sleep is 34m50s; exactly on the hour it sleeps a full hour.
                Thread.Sleep(TimeSpan.FromTicks(TimeSpan.TicksPerHour - DateTime.Now.TimeOfDay.Ticks % TimeSpan.TicksPerHour));
            }
        }

        static readonly object cleanupLock = new object();

        /// <summary>
        /// Deletes segments older than DbDate days, then deletes more by size. The two removal
        /// counts are added to ValberaLs.CleanupRunning while it runs.
        /// </summary>
        public static void ExecuteCleanup()
        {
            // The lock covers only the check and set of the flag, so a second caller returns
            // instead of waiting while the deletions run outside the lock.
            lock (cleanupLock)
            {
                if (ValberaLs.CleanupRunning != 0)
                    return;
                ValberaLs.CleanupRunning = 1;
            }
            try
            {
                InternLog.Log("Started removing old entrys:", InternLog.Level.DBG);
                ValberaLs.CleanupRunning += DBManager.DeleteOldSegmentsByAge(DateTime.Today.AddDays(-Settings.CurrentConfiguration.DbDate));
                ValberaLs.CleanupRunning += DBManager.DeleteOldSegmentsBySize();
                // The flag starts at 1, so a value of exactly 1 means both deletions reported 0.
                if(ValberaLs.CleanupRunning == 1)
                    InternLog.Log("No entrys had to be removed.", InternLog.Level.DBG);
                else
                    InternLog.Log("Finished removing " + ValberaLs.CleanupRunning + "MB of old entrys!", InternLog.Level.DBG);
            }
            catch(Exception e)
            {
                InternLog.Log("Error on cleanup" + e.ToString(), InternLog.Level.ERR);
            }
            finally
            {
                // Resets the flag even after an exception, so later cleanups are not blocked.
                ValberaLs.CleanupRunning = 0;
            }
        }

        /// <summary>
        /// There is no await, so the cleanup runs synchronously on the calling thread and the
        /// returned task is already complete.
        /// </summary>
        public static async Task AsyncCleanUp()
        {
            ExecuteCleanup();
        }
    }
}
