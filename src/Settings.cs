/*
 * Holds the program's settings in one static instance, which is loaded lazily and stored as XML in
 * conf\dpcls.cfg under the current working directory. The first access to CurrentConfiguration
 * loads the file, or writes the defaults when it is missing, and creates the log folder. Save
 * writes the whole current instance back. Settings need public read-write properties and a public
 * parameterless constructor because XmlSerializer fills them.
 */
using System;
using System.IO;
using DaldeRel.XmlEntry;

namespace DaldeRel
{
    public class Settings
    {
        /// <summary>
        /// A relative path, so it depends on Environment.CurrentDirectory at the moment of the
        /// first load or save.
        /// </summary>
        static readonly string cfgFileName = Path.Combine("conf", "dpcls.cfg");
        static Settings currentConfiguration;

        string passwordHash;
        string xmlFilePattern;
        string logFilePath;
        string dbFile;
        string timeFormat;
        int maxSegmentsToSend;
        int maxErrorsToSend;
        DateTime lastLogin;

        string phpCgiPath;
        string nginxPath;
        int cgiPort;
        bool enableFullCache;

        string movedToErrorFolder;
        int dbDate;
        int dbSize;
        int dbPeriod;
        int deletePercent;

        /// <summary>
        /// Creates the conf folder on first use, then overwrites the file with every property.
        /// </summary>
        public static void Save()
        {
            var settingsFolder = Path.GetDirectoryName(cfgFileName);
            if (!Directory.Exists(settingsFolder))
                Directory.CreateDirectory(settingsFolder);
            File.WriteAllText(cfgFileName, XSerializer.Serialize(typeof(Settings), CurrentConfiguration));
        }

        /// <summary>
        /// currentConfiguration is assigned before Save, so the getter that Save uses does not call
        /// Load again.
        /// </summary>
        public static void Load()
        {
            if (!File.Exists(cfgFileName))
            {
                currentConfiguration = new Settings();
                Save();
            }
            else
            {
                Settings settings = (Settings)XSerializer.DeSerialize(typeof(Settings), File.ReadAllText(cfgFileName));
                currentConfiguration = settings;
            }
            // The log folder is created relative to the working directory when LogFilePath is
            // relative.
            if (!System.IO.Directory.Exists(CurrentConfiguration.LogFilePath))
                System.IO.Directory.CreateDirectory(CurrentConfiguration.LogFilePath);
                

        }

        public static Settings CurrentConfiguration
        {
            get
            {
                if (currentConfiguration == null)
                    Load();
                return currentConfiguration;
            }
            set => currentConfiguration = value;
        }

        public string PasswordHash { get => passwordHash; set => passwordHash = value; }
        public string XmlFilePattern { get => xmlFilePattern; set => xmlFilePattern = value; }
        public string LogFilePath { get => logFilePath; set => logFilePath = value; }
        public string DBFile { get => dbFile; set => dbFile = value; }
        public string TimeFormat { get => timeFormat; set => timeFormat = value; }
        public int MaxSegmentsToSend { get => maxSegmentsToSend; set => maxSegmentsToSend = value; }
        public int MaxErrorsToSend { get => maxErrorsToSend; set => maxErrorsToSend = value; }
        public DateTime LastLogin { get => lastLogin; set => lastLogin = value; }
        public string PhpCgiPath { get => phpCgiPath; set => phpCgiPath = value; }
        public string NginxPath { get => nginxPath; set => nginxPath = value; }
        public int CgiPort { get => cgiPort; set => cgiPort = value; }
        public bool EnableFullCache { get => enableFullCache; set => enableFullCache = value; }
        public string MovedToErrorFolder { get => movedToErrorFolder; set => movedToErrorFolder = value; }
        public int DbDate { get => dbDate; set => dbDate = value; }
        public int DbSize { get => dbSize; set => dbSize = value; }
        public int DbPeriod { get => dbPeriod; set => dbPeriod = value; }
        public int DeletePercent { get => deletePercent; set => deletePercent = value; }

        /// <summary>
        /// XmlSerializer runs this constructor first and then sets only the elements present in the
        /// file, so missing entries keep these defaults. DbDate is a count of days, DbPeriod an
        /// hour of day, and CgiPort the port that php-cgi binds.
        /// </summary>
        public Settings()
        {
            PasswordHash = "PLACEHOLDER_DEFAULT_PASSWORD_HASH";
            XmlFilePattern = "EINGANGSDATEI GEFUNDEN [#FILENAME#]";
            LogFilePath = "logs";
            DBFile = "dpclogs.db";
            TimeFormat = "yyyyMMddHHmmssFFF";
            PhpCgiPath = "php7\\php-cgi.exe";
            NginxPath = "nginx.exe";
            CgiPort = 9123;
            EnableFullCache = false;
            MovedToErrorFolder = "";
            LastLogin = DateTime.Now;
            DbDate = 180;
            DbSize = 2000;
            DbPeriod = 20;
            DeletePercent = 10;
            MaxSegmentsToSend = 50;
            MaxErrorsToSend = 100;
        }
    }

}
