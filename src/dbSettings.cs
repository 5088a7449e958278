/*
 * Carries the six deletion and limit settings as strings, as deserialized from a JSON request
 * body.
 */
namespace DaldeRel
{
    class dbSettings
    {
        public string dbSize { get; set; }
        public string dbPeriod { get; set; }
        public string dbDate { get; set; }
        public string dbDeletePercent { get; set; }
        public string maxSegments { get; set; }
        public string maxErrors { get; set; }
    }
}
