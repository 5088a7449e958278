/*
 * Stores parsed XML log files in a LiteDB file, one collection per process, with P_NAME_LIST
 * recording the process names. InsertFile splits a file's entries into segments, starting a new
 * segment at each entry that matches the configured file pattern. The search methods read either
 * the database or DBCache depending on EnableFullCache and apply the configured result limits. The
 * deletion methods remove segments older than a cut-off and shrink the file by rebuilding it; the
 * size rule repeats this with ever newer cut-offs until the file fits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DaldeRel.XmlEntry;
using LiteDB;
using static DaldeRel.InternLog;
using static DaldeRel.Extentions.LiteDBExtention;
using static DaldeRel.Extentions.FileInfoExtention;

namespace DaldeRel
{
    public class DBManager
    {
        /// <summary>
        /// One shared connection for the whole process, created on first use of Ldb.
        /// </summary>
        static LiteDatabase ldb = null;

        public static List<string> ProcessList()
        {
            List<string> listProcess = new List<string>();
            foreach (ValberaProcess pentry in Ldb.GetCollection<ValberaProcess>("P_NAME_LIST").FindAll())
                listProcess.Add(pentry.pName);

            Log("Sending ProcessList: " + listProcess.Count, Level.DBG);
            return listProcess;
        }

        /// <summary>
        /// Max gives the highest id in the process collection, the segment InsertFile continues;
        /// any failure yields 0, and InsertFile treats a null lookup as having no current segment.
        /// </summary>
        public static BsonValue getLatestId(string processName)
        {
            ILiteCollection<Segment> collection = GetDbCollection(processName);
            try
            {
                return collection.Max();
            }
            catch
            {
                return 0;
            }
        }

        public static LiteDatabase Ldb
        {
            get
            {
                // Shared connection mode lets other LiteDatabase instances open the same file.
                if (ldb == null)
                    ldb = new LiteDatabase("filename=" + Settings.CurrentConfiguration.DBFile + "; journal = false; connection = shared");
                return ldb;
            }
        }

        /// <summary>
        /// A collection named after the process is used if it exists; otherwise the name is "_"
        /// plus the process's id in P_NAME_LIST, so the process must be registered first
        /// (InsertFile does this before calling), or reading tmppName.Id throws.
        /// </summary>
        public static ILiteCollection<Segment> GetDbCollection(string processName)
        {
            if (Ldb.CollectionExists(processName))
                return Ldb.GetCollection<Segment>(processName);
            else
            {
                var table = Ldb.GetCollection<ValberaProcess>("P_NAME_LIST");
                ValberaProcess tmppName = table.FindOne(Query.EQ("pName", processName));
                var id = "_" + tmppName.Id;
                return Ldb.GetCollection<Segment>(id);
            }
        }

        public static void InsertFile(string file)
        {
            FileInfo logFile = new FileInfo(file);
            // Waits in 100 ms steps until the writer releases the file; a file that disappears
            // meanwhile is dropped unprocessed.
            while (logFile.IsFileLocked())
            {
                if (logFile.Exists)
                    Thread.Sleep(100);
                else
                    return;
            }

            XmlLogEntries filecontents;
            string processName;
            try
            {
                // The process name is the second "_"-separated part of the name without ".xml":
                // "log_Billing_2.xml" gives "Billing". A name without "_" or with an empty second
                // part ends in the catch, like unreadable XML.
                processName = logFile.Name.Replace(".xml", "").Split('_')[1];
                if (processName.Length == 0)
                    throw new Exception("invalid filename!");

                filecontents = XmlLogEntries.FromFile(logFile.FullName);
            }
            catch
            {
                // Bad files are logged, listed in ThrownoutLines.txt in the working directory, and
                // deleted so they are not read again.
                Log("Error parsing file: " + file, Level.ERR);
                File.AppendAllText("ThrownoutLines.txt", "Error parsing file: " + file + Environment.NewLine);
                logFile.Delete();
                return;
            }

            var pNameList = Ldb.GetCollection<ValberaProcess>("P_NAME_LIST");
            // Registers a new process before GetDbCollection, whose fallback path looks it up in
            // P_NAME_LIST.
            if (pNameList.FindOne(Query.EQ("pName", processName)) == null)
                pNameList.Insert(new ValberaProcess(processName));
            var trigger = getLatestId(processName);
            var sLiteCollection = GetDbCollection(processName);
            Log("Starting insertfile:", Level.DBG);
            // trigger is the id of the segment being filled; continuing the newest stored segment
            // lets entries before the first file-name entry extend the previous file's segment.
            var sCurrSeg = sLiteCollection.FindById(trigger);
            if (sCurrSeg != null)
                Log("loaded from db segment with id: " + trigger.RawValue, Level.MSG);

            foreach (XmlLogEntry entry in filecontents.Entries)
            {
                // An entry matching XmlFilePattern closes the current segment: it is saved, and
                // the new one is inserted at once so trigger holds its id for the later
                // UpsertCache.
                if (getFileName(entry.EntryContent) != string.Empty)
                {
                    Log("!! trigger found! update segment and create new !!", Level.DBG);
                    if (sCurrSeg != null)
                        sLiteCollection.UpsertCache(trigger, sCurrSeg);
                    sCurrSeg = new Segment(processName);
                    sCurrSeg.FileName = getFileName(entry.EntryContent);
                    trigger = sLiteCollection.InsertCache(sCurrSeg);
                }

                Log("add message to segment with id: " + trigger.RawValue, Level.MSG);
                // Entries are kept only when a segment exists and EntryTime parses exactly with
                // TimeFormat under the invariant culture; the rest go to ThrownoutLines.txt.
                if (sCurrSeg != null && DateTime.TryParseExact(entry.EntryTime, Settings.CurrentConfiguration.TimeFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime date))
                    sCurrSeg.Messages.Add(new Message
                    {
                        Date = date,
                        Sort = entry.EntryType,
                        Text = entry.EntryContent
                    });
                else
                {
                    File.AppendAllText("ThrownoutLines.txt", entry.EntryContent + Environment.NewLine);
                }
            }
            // The last segment is saved only here, since segments are otherwise saved when the
            // next trigger arrives.
            if (sCurrSeg != null)
                sLiteCollection.UpsertCache(trigger, sCurrSeg);
            logFile.Delete();
        }

        /// <summary>
        /// Returns the text standing in place of #FILENAME# in XmlFilePattern, or empty when msg
        /// does not start with the pattern's leading part. Example: pattern "Open #FILENAME# done"
        /// and msg "Open a.txt done" give "a.txt". The pattern needs text on both sides of the
        /// placeholder because parts[1] is read, and Replace removes every occurrence of both
        /// parts.
        /// </summary>
        private static string getFileName(string msg)
        {
            string[] sep = { "#FILENAME#" };

            string[] parts = Settings.CurrentConfiguration.XmlFilePattern.Split(sep, StringSplitOptions.RemoveEmptyEntries);

            if (!msg.StartsWith(parts[0]))
                return string.Empty;

            msg = msg.Replace(parts[0], "");
            msg = msg.Replace(parts[1], "");
            return msg;
        }

        private static List<ErrorMessage> SearchForErrors(string processName, DateTime tim)
        {
            List<ErrorMessage> ret = new List<ErrorMessage>();
            ILiteCollection<Segment> sDbCollection = GetDbCollection(processName);
            var tmpList = new List<Segment>();
            // Without the cache the query filters only by LastEntry and ERR messages are picked
            // out below; with it, GetErrors already keeps only segments holding an ERR.
            if (!Settings.CurrentConfiguration.EnableFullCache)
                tmpList = sDbCollection.Find(Query.GT("LastEntry", tim.Ticks)).ToList();
            else
                tmpList = DBCache.GetErrors(tim, processName);

            foreach (Segment s in tmpList)
            {
                // Only segments containing the MovedToErrorFolder text report their errors.
                if (s.ContainsKeyword(Settings.CurrentConfiguration.MovedToErrorFolder))
                {
                    foreach (Message m in s.Messages)
                    {
                        if (m.Sort != "ERR")
                            continue;
                        // Segment bounds are widened to whole seconds: FirstEntry 10:00:05.730
                        // becomes 10:00:05.000 and LastEntry 10:00:09.200 becomes 10:00:10.000.
                        DateTime st = new DateTime(s.FirstEntry);
                        st = st.AddMilliseconds(-st.Millisecond);
                        DateTime et = new DateTime(s.LastEntry);
                        et = et.AddMilliseconds(-et.Millisecond).AddSeconds(1);
                        ErrorMessage n = new ErrorMessage { Date = m.Date, FileName = s.FileName, ProcessName = s.ProcessName, Text = m.Text, SegmentStartTime = st, SegmentEndTime = et };
                        // Duplicates are dropped according to ErrorMessage's equality.
                        if (!ret.Contains(n))
                            ret.Add(n);
                    }
                }
                // The limit is checked once per segment, so one segment can push the list past
                // MaxErrorsToSend; Search trims the total.
                if (ret.Count >= Settings.CurrentConfiguration.MaxErrorsToSend)
                {
                    break;
                }
            }
            return ret;
        }

        public static List<ErrorMessage> Search(DateTime tim)
        {
            List<ErrorMessage> ls = new List<ErrorMessage>();
            foreach (string s in ProcessList())
                ls.AddRange(SearchForErrors(s, tim));

            // Each process is capped separately, so the merged list may exceed the limit; this
            // keeps errors strictly after tim, earliest first, and only the first MaxErrorsToSend.
            return ls.Where(o => o.Date > tim).OrderBy(o => o.Date).Take(Settings.CurrentConfiguration.MaxErrorsToSend).ToList();
        }

        /// <summary>
        /// Returns segments of the filter's processes lying wholly between Start and End and
        /// containing SearchTerm, sorted by FirstEntry; ignoreLimit lifts MaxSegmentsToSend for
        /// callers such as the age-based deletion.
        /// </summary>
        public static List<Segment> SearchForSegments(Filter searchFilter, bool ignoreLimit = false)
        {
            List<Segment> ret = new List<Segment>();
            foreach (string proc in searchFilter.Process)
            {
                if (!Settings.CurrentConfiguration.EnableFullCache)
                {
                    ILiteCollection<Segment> proColl = GetDbCollection(proc);
                    foreach (Segment s in proColl.Find(Query.And(Query.GTE("FirstEntry", searchFilter.Start.Ticks), Query.LTE("LastEntry", searchFilter.End.Ticks)), 0, int.MaxValue))
                    {
                        if (s.ContainsKeyword(searchFilter.SearchTerm))
                        {
                            ret.Add(s);

                            // The count spans all processes, so once the limit is reached each
                            // later process still adds one match before breaking, and the final
                            // Take trims the result. The kept segments are the first found in
                            // query order, not necessarily the earliest.
                            if (ret.Count >= Settings.CurrentConfiguration.MaxSegmentsToSend && !ignoreLimit)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // The cache path applies no per-process limit; only the final Take does.
                    ret.AddRange(DBCache.GetSegments(searchFilter.SearchTerm, searchFilter.Start, searchFilter.End, proc));
                }
            }
            return ignoreLimit ? ret.OrderBy(x => x.FirstEntry).ToList() : ret.OrderBy(x => x.FirstEntry).Take(Settings.CurrentConfiguration.MaxSegmentsToSend).ToList();
        }

        /// <summary>
        /// Deletes every segment, in all processes, whose LastEntry is at or before time, then
        /// rebuilds the file if any matched; returns Rebuild's result, or 0 when none matched.
        /// </summary>
        public static double DeleteOldSegmentsByAge(DateTime time)
        {
            double result;
            int countToDelete = 0;
            Filter f = new Filter();

            f.End = time;
            // DateTime.MinValue is 0 ticks, so only the end bound filters.
            f.Start = DateTime.MinValue;

            foreach (string p in ProcessList())
            {
                f.Process = new List<string> { p };
                List<ObjectId> IdsToDelete = new List<ObjectId>();
                foreach (Segment s in SearchForSegments(f, true))
                    IdsToDelete.Add(s.Id);
                countToDelete += IdsToDelete.Count;
                Log(IdsToDelete.Count + " segments matched in " + p, Level.DBG);
                ILiteCollection<Segment> sDbCollection = GetDbCollection(p);

                foreach (ObjectId del in IdsToDelete)
                {
                    // DeleteFromCache's result only decides the log message; countToDelete counts
                    // matched segments either way.
                    if (sDbCollection.DeleteFromCache(del))
                        Log("Log to delete after " + time + " in process " + p + " with ID " + del, Level.DBG);
                }
            }

            if (countToDelete > 0)
            {
                Log("Starting Database Shrink", Level.DBG);
                var timeb = DateTime.Now;
                // The field is used directly; it is already set because ProcessList above went
                // through Ldb.
                result = ldb.Rebuild();
                // Rebuild keeps the old file as <name>-backup<ext>: remove it, so the cleanup frees the space
                File.Delete(Path.Combine(Path.GetDirectoryName(Settings.CurrentConfiguration.DBFile), Path.GetFileNameWithoutExtension(Settings.CurrentConfiguration.DBFile) + "-backup" + Path.GetExtension(Settings.CurrentConfiguration.DBFile)));
                Log("Finished Database Shrink after " + new TimeSpan(DateTime.Now.Ticks - timeb.Ticks).TotalMilliseconds + "ms", Level.DBG);
            }
            else
            {
                Log("No logs found to delete after " + time, Level.DBG);
                return 0.0;
            }
            return result;
        }

        /// <summary>
        /// While the file exceeds DbSize megabytes, deletes by age with cut-offs that move forward
        /// in steps of DeletePercent percent of DbDate days. Example: DbDate 30 and DeletePercent
        /// 10 give 3-day steps, so the cut-offs are 27, 24, ... down to 0 days before today,
        /// stopping early once the file is small enough.
        /// </summary>
        public static double DeleteOldSegmentsBySize()
        {
            // DbSize counts MiB: 500 gives 524,288,000 bytes.
            double max = Settings.CurrentConfiguration.DbSize * Math.Pow(2, 20);
            double daypast = 0;
            double res = 0;
            // The file info is read fresh on each test, so the size after each rebuild is seen;
            // daypast reaching DbDate ends the loop even if the file is still too large.
            while (getDBFileInfo().Length > max && daypast < Settings.CurrentConfiguration.DbDate)
            {
                if (Settings.CurrentConfiguration.DbDate == 0)
                    daypast++;
                daypast += Settings.CurrentConfiguration.DbDate / (100 / Settings.CurrentConfiguration.DeletePercent);
                if (getDBFileInfo().Length > max)
                    res += DeleteOldSegmentsByAge(DateTime.Today.AddDays(-(Settings.CurrentConfiguration.DbDate - Math.Ceiling(daypast))));
            }
            return res;
        }

        /// <summary>
        /// Searches the file's own folder for its name: "../" combined onto the full file path
        /// resolves to that folder. The file must exist, else Files is empty and indexing it
        /// throws.
        /// </summary>
        public static FileInfo getDBFileInfo()
        {
            string path = Path.GetFullPath(Settings.CurrentConfiguration.DBFile);
            DirectoryInfo d = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(Path.Combine(path, "../"))));
            FileInfo[] Files = d.GetFiles(Path.GetFileName(Settings.CurrentConfiguration.DBFile));
            return Files[0];
        }
    }
}
