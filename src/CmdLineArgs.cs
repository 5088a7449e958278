/*
 * Parses one command-line string into switch/value pairs once, at construction, and answers
 * lookups by switch name through the indexer.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Text.RegularExpressions;
using static DaldeRel.InternLog;

namespace DaldeRel
{
    class CmdLineArgs
    {
        Dictionary<string, string> parsedArgs = new Dictionary<string, string>();

        /// <summary>
        /// A missing key yields the string "false" rather than throwing, so callers test the
        /// returned text.
        /// </summary>
        public string this[string val]
        {
            get
            {
                var returnVal = "false";
                if (parsedArgs.ContainsKey(val))
                    returnVal = parsedArgs[val];
                return returnVal;
            }
        }

        public CmdLineArgs(string args)
        {
            parsedArgs = parseArgs(args);
        }

        private Dictionary<string, string> parseArgs(string commands)
        {
            Dictionary<string, string> parsedArgs = new Dictionary<string, string>();

            // Example: "-dir C:\logs --verbose" gives switch "-dir" with value "C:\logs" and
            // "--verbose" with an empty value; "-port=8080" gives "-port" and "8080", since "=" or
            // ":" may join a pair.
            Regex reg = new Regex(@"(?<switch>-{1,2}[^\s=:]*)(?:[=:]?|\s+)(?<value>[^-\s].*?)?(?=\s+[-\/]|$)");

            var matchKeyValueList = (from Match match in reg.Matches(commands)
                                     select new KeyValuePair<string, string>(match.Groups["switch"].Value, match.Groups["value"].Value)).ToList();

            foreach (var cmdLine in matchKeyValueList)
            {
                // Every hyphen is removed, not only the leading ones, so "--log-level" becomes key
                // "loglevel".
                string key = cmdLine.Key.Replace("-", "");

                // A repeated switch logs and ends the whole process with exit code 0.
                if (parsedArgs.ContainsKey(key))
                {
                    Log(key + " double parameter!", Level.DBG);
                    Environment.Exit(0);
                }
                else
                {
                    // A switch given without a value stores "logfiles".
                    if (cmdLine.Value == "")
                        parsedArgs.Add(key, "logfiles");
                    else
                        parsedArgs.Add(key, cmdLine.Value);
                }
            }
            return parsedArgs;
        }
    }
}
