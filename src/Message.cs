/*
 * One log line: its Sort value, its time stamp and its text.
 */
using System;

namespace DaldeRel
{
    public class Message
    {
        public string Sort { get; set; }
        public DateTime Date { get; set; }
        public string Text { get; set; }
    }
}
