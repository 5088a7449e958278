/*
 * Small helpers used across the program: a bracketed console time stamp, a null-or-empty string
 * test, a test for switch values from CmdLineArgs, and a probe for whether a file can be opened
 * exclusively.
 */
using System;
using System.IO;

namespace DaldeRel.Extentions
{
    public static class DateExtention
    {
        /// <summary>
        /// Day and month come first and the year is left out, e.g. 5 March 14:07:09 gives "[05.03
        /// 14:07:09]".
        /// </summary>
        public static string ToLogTimeString(this DateTime ltime)
        {
            return "[" + ltime.ToString("dd.MM HH:mm:ss") + "]";
        }

    }
    public static class StringExtention
    {
        /// <summary>
        /// Also true for null, because string.IsNullOrEmpty accepts a null receiver and extension
        /// methods can be called on null.
        /// </summary>
        public static bool IsEmpty(this string str)
        {
            return string.IsNullOrEmpty(str);
        }

        // CmdLineArgs answers "false" for a switch that was not given
        public static bool IsSet(this string arg)
        {
            // Any value other than the exact string "false" counts as set, null included.
            return arg != "false";
        }
    }
    public static class FileInfoExtention
    {
        /// <summary>
        /// The result holds only at the moment of the call, because the exclusive handle is closed
        /// again in the finally block before returning.
        /// </summary>
        public static bool IsFileLocked(this FileInfo fileinfo)
        {
            FileStream stream = null;

            try
            {
                // FileShare.None fails with an IOException whenever any other handle to the file
                // is open.
                stream = fileinfo.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                // FileNotFoundException is an IOException, so a missing file is also reported as
                // locked.
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
            return false;
        }
    }

}
