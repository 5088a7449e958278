/*
 * Serves the web API operations: each reads a JSON request body, calls DBManager or PwordManager,
 * and returns a JSON body as a MemoryStream. Login, ChangePw, ErrorsOccurred, ShowLogSegment and
 * ProcessList run one at a time: startApiCall spins on a static flag until it can take it, and
 * endCall clears it and logs the duration, so every path after a successful start must reach
 * endCall. DBCache takes the same flag for its updates. The settings, status, size and cleanup
 * operations run without it.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static DaldeRel.Extentions.DateExtention;
using static DaldeRel.Extentions.StringExtention;
using static DaldeRel.InternLog;
using static DaldeRel.Program;

namespace DaldeRel
{
    class ValberaLs : IValberaLs
    {
        /// <summary>
        /// 0 means free and 1 taken; changed only through Interlocked so concurrent requests see a
        /// single owner.
        /// </summary>
        static int callLock = 0;
        /// <summary>
        /// Shared by all calls; set by the flag holder and read in endCall.
        /// </summary>
        static DateTime callStart;

        /// <summary>
        /// Reported by GetDatabaseCompressionState; this class only reads it.
        /// </summary>
        public static double CleanupRunning { get; set; } = 0;

        public static bool startApiCall(string functionName)
        {
            // 20000 attempts with 1 ms sleeps mean a wait of at least 20 seconds. On timeout
            // endCall clears the flag although another call holds it, so later callers are not
            // blocked forever; the caller gets false and its operation returns null.
            int counter = 20000;
            while (Interlocked.CompareExchange(ref callLock, 1, 0) != 0)
            {
                if (counter <= 0)
                {
                    Log("forced timeout for " + functionName, Level.ERR);
                    endCall("timeout error");
                    return false;
                }
                Thread.Sleep(1);
                counter--;
            }

            callStart = DateTime.Now;
            Log("START: " + functionName, Level.DBG);
            return true;
        }

        public static void endCall(string functionName)
        {
            // A login keeps the flag one extra second, so every operation queued behind it waits
            // at least that long.
            if (functionName == "Login")
                Thread.Sleep(1000);
            Log("END: " + functionName + " after " + new TimeSpan(DateTime.Now.Ticks - callStart.Ticks).TotalMilliseconds + "ms", Level.DBG);
            Interlocked.Exchange(ref callLock, 0);
        }

        public Stream ChangePw(Stream Post)
        {
            if (!startApiCall("ChangePw")) return null;
            bool fail = false;
            Log("Password change started...", Level.DBG);
            string[] pw = postProcessing<string[]>(Post);
            // 9 is sent when the body is missing or unreadable or ChangePwd throws; otherwise
            // ChangePwd's own code is sent.
            int result = 9;

            if (pw != null)
            {
                try
                {
                    Log("password change try", Level.DBG);
                    result = PwordManager.ChangePwd(pw);
                }
                catch (Exception e)
                {
                    Log("password change: " + e.Message, Level.ERR);
                    fail = true;
                }
            }
            else
            {
                fail = true;
            }

            if (fail)
                Log("password change failed", Level.DBG);
            else
                Log("password change finished", Level.DBG);

            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=UTF-8";
            byte[] returnValue = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));

            endCall("ChangePw");
            return new MemoryStream(returnValue);
        }

        public Stream ErrorsOccurred(Stream Post)
        {
            if (!startApiCall("ErrorsOccurred")) return null;

            bool fail = false;
            Log("ErrorsOccurred called", Level.DBG);

            // An unreadable body gives default(DateTime), 0001-01-01, so the search covers all
            // stored errors.
            DateTime tim = postProcessing<DateTime>(Post);

            // Stays empty if Search throws, so the client receives an empty list on failure.
            System.Collections.Generic.List<ErrorMessage> res = new System.Collections.Generic.List<ErrorMessage>();
            try
            {
                Log("Searching errors since: " + tim.ToLogTimeString(), Level.DBG);
                res = DBManager.Search(tim);
            }
            catch (Exception e)
            {
                Log("ErrorsOccurred: " + e.Message, Level.ERR);
                fail = true;
            }

            if (fail)
                Log("ErrorsOccured: returning zero messages after error", Level.ERR);
            else
                Log("Sending " + res.Count + " ErrorMessages", Level.MSG);

            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=UTF-8";
            byte[] returnValue = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(res));
            endCall("ErrorsOccurred");
            return new MemoryStream(returnValue);
        }

        public Stream Login(Stream Post)
        {
            if (!startApiCall("Login")) return null;
            bool fail = false;
            Log("Login try", Level.DBG);
            string pw = postProcessing<string>(Post);

            // Sent back unchanged on any failure, so the client sees 1970-01-01 when login did not
            // succeed.
            DateTime lastLogin = new DateTime(1970, 1, 1);
            if (!pw.IsEmpty())
            {
                try
                {
                    lastLogin = PwordManager.Login(pw);
                }
                catch (Exception e)
                {
                    Log("Login try: " + e.Message, Level.ERR);
                    fail = true;
                }
            }
            else
            {
                fail = true;
            }

            if (fail)
                Log("Login final failed", Level.ERR);
            else
                Log("Login completed", Level.DBG);

            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=UTF-8";
            byte[] returnValue = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(lastLogin));

            endCall("Login");
            return new MemoryStream(returnValue);
        }

        public Stream ShowLogSegment(Stream Post)
        {
            if (!startApiCall("ShowLogSegment")) return null;
            bool fail = false;
            Log("ShowLogSegment called", Level.DBG);

            // A null filter, from an empty or bad body, skips the search and sends an empty list.
            Filter filter = postProcessing<Filter>(Post);

            System.Collections.Generic.List<Segment> ret = new System.Collections.Generic.List<Segment>();
            if (filter != null)
            {
                try
                {
                    Log("Searching segments with term: " + filter.SearchTerm + " between: " + filter.Start.ToLogTimeString() + " <-> " + filter.End.ToLogTimeString() + " in " + filter.Process.Count + " process", Level.MSG);
                    ret = DBManager.SearchForSegments(filter);
                }
                catch (Exception e)
                {
                    Log("ShowLogSegment: " + e.Message, Level.ERR);
                    fail = true;
                }
            }
            else
            {
                fail = true;
            }

            if (fail)
                Log("ShowLogSegment: returning zero Segments after error", Level.ERR);
            else
                Log("Sending " + ret.Count + " Segments", Level.MSG);

            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=UTF-8";
            byte[] returnValue = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ret));
            endCall("ShowLogSegment");
            return new MemoryStream(returnValue);
        }

        public Stream ProcessList(Stream Post)
        {
            if (!startApiCall("ProcessList")) return null;
            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=UTF-8";
            // finally clears the flag even when reading or serializing the process list throws.
            try
            {
                byte[] returnValue = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(DBManager.ProcessList()));
                return new MemoryStream(returnValue);
            }
            finally
            {
                endCall("ProcessList");
            }
        }

        /// <summary>
        /// Reads the whole body and deserializes it to T; any failure is logged and default(T)
        /// returned, null for classes and DateTime.MinValue for dates.
        /// </summary>
        private static T postProcessing<T>(Stream json)
        {
            try
            {
                StreamReader sr = new StreamReader(json);
                string sjson = sr.ReadToEnd();

                return JsonConvert.DeserializeObject<T>(sjson);
            }
            catch (Exception e)
            {
                Log(e.Message, Level.ERR);
            }
            return default(T);
        }

        /// <summary>
        /// Sends an empty HTML body and takes no flag, so it answers even while other calls wait.
        /// </summary>
        public Stream ServiceStatus()
        {
            WebOperationContext.Current.OutgoingResponse.ContentType = "text/html";
            byte[] returnValue = Encoding.UTF8.GetBytes("");
            return new MemoryStream(returnValue);
        }

        public Stream UpdateDeletionSettings(Stream Post)
        {
            dbSettings dbSettings_ = postProcessing<dbSettings>(Post);

            // A space in all six fields marks a read request: the stored settings are reloaded and
            // returned as six strings in the order DbSize, DbPeriod, DbDate, DeletePercent,
            // MaxSegmentsToSend, MaxErrorsToSend.
            if (dbSettings_.dbSize.Contains(" ") &&
                dbSettings_.dbDate.Contains(" ") &&
                dbSettings_.dbPeriod.Contains(" ") &&
                dbSettings_.dbDeletePercent.Contains(" ") &&
                dbSettings_.maxSegments.Contains(" ") &&
                dbSettings_.maxErrors.Contains(" "))
            {
                Settings.Load();
                Log("Settings request received", Level.DBG);

                System.Collections.Generic.List<string> sendConfig = new System.Collections.Generic.List<string>();
                sendConfig.Add(Settings.CurrentConfiguration.DbSize.ToString());
                sendConfig.Add(Settings.CurrentConfiguration.DbPeriod.ToString());
                sendConfig.Add(Settings.CurrentConfiguration.DbDate.ToString());
                sendConfig.Add(Settings.CurrentConfiguration.DeletePercent.ToString());
                sendConfig.Add(Settings.CurrentConfiguration.MaxSegmentsToSend.ToString());
                sendConfig.Add(Settings.CurrentConfiguration.MaxErrorsToSend.ToString());

                byte[] returnValue = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendConfig));

                return new MemoryStream(returnValue);
            }
            {
                Log("MaxSize:" + dbSettings_.dbSize + "MB, DeletionAge:" + dbSettings_.dbDate + "days, DeletionCycle:" + dbSettings_.dbPeriod + ":00, DeletePercent:" + dbSettings_.dbDeletePercent
                    + "%, MaxSegments:" + dbSettings_.maxSegments + ", MaxErrors:" + dbSettings_.maxErrors, Level.DBG);

                // Otherwise each field without a space replaces its setting and fields with a
                // space keep the current value; int.Parse throws for non-numeric text, ending the
                // request before Save.
                if (!dbSettings_.dbSize.Contains(" "))
                    Settings.CurrentConfiguration.DbSize = int.Parse(dbSettings_.dbSize);
                if (!dbSettings_.dbDate.Contains(" "))
                    Settings.CurrentConfiguration.DbDate = int.Parse(dbSettings_.dbDate);
                if (!dbSettings_.dbPeriod.Contains(" "))
                    Settings.CurrentConfiguration.DbPeriod = int.Parse(dbSettings_.dbPeriod);
                if (!dbSettings_.dbDeletePercent.Contains(" "))
                    Settings.CurrentConfiguration.DeletePercent = int.Parse(dbSettings_.dbDeletePercent);
                if (!dbSettings_.maxSegments.Contains(" "))
                    Settings.CurrentConfiguration.MaxSegmentsToSend = int.Parse(dbSettings_.maxSegments);
                if (!dbSettings_.maxErrors.Contains(" "))
                    Settings.CurrentConfiguration.MaxErrorsToSend = int.Parse(dbSettings_.maxErrors);

                Log("Settings have been updated succesfully.", Level.MSG);

                Settings.Save();
                Settings.Load();

                // The client receives the text 1 as acknowledgement.
                byte[] returnValue = Encoding.UTF8.GetBytes("1");

                WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=UTF-8";
                return new MemoryStream(returnValue);
            }
        }

        public Stream GetDatabaseCompressionState()
        {
            Log("State of CleanupRunning: " + CleanupRunning, Level.DBG);
            return new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(CleanupRunning)));
        }

        /// <summary>
        /// Starts AsyncCleanUp on a thread-pool task and answers 1 at once, without waiting for or
        /// observing the task's outcome.
        /// </summary>
        public Stream ExecuteCleanup()
        {
            Task.Run(async () =>
            {
                await AsyncCleanUp();
            });
            return new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(1)));
        }
        public Stream GetInfos()
        {
            // The byte count is turned into a string before serializing, so the JSON body is a
            // quoted string, not a number.
            string DatabaseSize = DBManager.getDBFileInfo().Length.ToString();
            MemoryStream returnValue = new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(DatabaseSize)));
            Log("CurrentSizeOfDatabase: " + DatabaseSize, Level.DBG);
            return returnValue;
        }
    }
}
