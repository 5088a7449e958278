/*
 * Writes time-stamped, colour-coded lines to the console, one colour per severity level.
 */
using System;
using DaldeRel.Extentions;

namespace DaldeRel
{
    public class InternLog
    {
        public enum Level
        {
            ERR,
            MSG,
            DBG,
            PHP
        }
        /// <summary>
        /// The colour is never reset, so later Console output keeps it. Example line: "[05.03
        /// 14:07:09] [DBG] text", with the level printed by its enum name.
        /// </summary>
        public static void Log(string msg, Level lvl = Level.ERR)
        {
            if (lvl == Level.ERR)
                Console.ForegroundColor = ConsoleColor.Red;
            else if (lvl == Level.MSG)
                Console.ForegroundColor = ConsoleColor.Green;
            else if (lvl == Level.DBG)
                Console.ForegroundColor = ConsoleColor.Yellow;
            else if (lvl == Level.PHP)
                Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine(DateTime.Now.ToLogTimeString() + " [" + lvl.ToString() + "] " + msg);
        }
    }
}
