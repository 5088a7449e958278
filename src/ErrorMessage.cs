/*
 * Value-type record for one error entry: when it was logged, the process and file it came from,
 * its text, and the start and end times of its segment.
 */
using System;

namespace DaldeRel
{
    public struct ErrorMessage
    {
        public DateTime Date { get; set; }
        public string ProcessName { get; set; }
        public string Text { get; set; }
        public string FileName { get; set; }
        public DateTime SegmentStartTime { get; set; }
        public DateTime SegmentEndTime { get; set; }

    }
}
