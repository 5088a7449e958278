/*
 * Query criteria: a search term, a time window and a list of process names; Process stays null
 * unless it is assigned.
 */
using System;
using System.Collections.Generic;

namespace DaldeRel
{
    public class Filter
    {
        public string SearchTerm { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public List<string> Process { get; set; }
    }
}
