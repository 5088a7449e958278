/*
 * Stores a run of log messages from one process and source file as a LiteDB document. It exposes
 * the first and last message times as tick counts and tests whether any message text contains a
 * keyword.
 */
using DaldeRel.Extentions;
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeRel
{
    public class Segment
    {
        
        /// <summary>
        /// Uses list order, not the smallest date, and returns 0 when the list is empty; LastEntry
        /// works the same way with the last item.
        /// </summary>
        public long FirstEntry
        {
            get
            {
                if(Messages.Count != 0)
                    return Messages.First().Date.Ticks;
                return 0;
            }
        }
        public long LastEntry
        {
            get
            {
                if (Messages.Count != 0)
                    return Messages.Last().Date.Ticks;
                return 0;
            }
        }
        public ObjectId Id { get; set; }
        public List<Message>  Messages { get; set; }
        public string ProcessName { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Leaves Messages null; only the named constructor allocates the list.
        /// </summary>
        public Segment() { }
        public Segment(string processName)
        {
            ProcessName = processName;
            Messages = new List<Message>();
        }
        /// <summary>
        /// A null or empty keyword matches every segment. Otherwise both sides are lower-cased, so
        /// "Error" matches "ERROR in step".
        /// </summary>
        public bool ContainsKeyword(string keyword)
        {
            if (keyword.IsEmpty())
                return true;
            foreach (var m in Messages)
                if (m.Text.ToLower().Contains(keyword.ToLower()))
                    return true;
            return false;
        }
    }
}
