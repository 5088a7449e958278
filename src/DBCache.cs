/*
 * Keeps an in-memory copy of every stored segment, keyed by segment id, when EnableFullCache is
 * on. FillCacheIfEnabled loads all process collections and orders the entries by last entry time.
 * UpsertCacheSeg and DeleteCacheSeg then change the dictionary under the ValberaLs call flag.
 * GetErrors and GetSegments answer the same searches as the database queries in DBManager by
 * scanning the dictionary.
 */
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;
using static DaldeRel.DBManager;
using static DaldeRel.InternLog;

namespace DaldeRel
{
    class DBCache
    {
        /// <summary>
        /// Static and shared by all callers; ids are wrapped in BsonValue so they match the keys
        /// DeleteCacheSeg receives.
        /// </summary>
        static Dictionary<BsonValue, Segment> SegCache = new Dictionary<BsonValue, Segment>();

        public static void FillCacheIfEnabled()
        {
            if (!Settings.CurrentConfiguration.EnableFullCache)
                return;
            int entries = 0;

            Log("Filling cache ...", Level.DBG);
            foreach (var pname in Ldb.GetCollectionNames())
            {
                // P_NAME_LIST holds process names, not segments, so it is skipped; Add throws on a
                // repeated id, so the cache must be empty when this runs.
                if (pname != "P_NAME_LIST")
                    foreach (Segment s in GetDbCollection(pname).FindAll())
                    {
                        SegCache.Add(new BsonValue(s.Id), s);
                        // entries counts messages, while SegCache.Count counts segments, so the
                        // log shows both.
                        entries += s.Messages.Count;
                    }
            }
            Log("Cache containing " + entries + " entries in " + SegCache.Count + " blocks", Level.DBG);
            sortCache();
        }

        private static void sortCache()
        {
            Log("Sorting cache ...", Level.DBG);
            var resultlist = from entry in SegCache orderby entry.Value.LastEntry ascending select entry;
            // Rebuilds the dictionary by inserting entries in ascending LastEntry order; lookups
            // by id are unaffected.
            SegCache = resultlist.ToDictionary(keyItem => keyItem.Key, valueItem => valueItem.Value);
            Log("Cache ready ...", Level.DBG);
        }

        public static void UpsertCacheSeg(Segment s)
        {
            // The ValberaLs flag is not reentrant, so this must not be reached from a call that
            // already holds it.
            ValberaLs.startApiCall("UpdateCacheSeg");

            BsonValue Id = new BsonValue(s.Id);

            if (SegCache.ContainsKey(Id))
                SegCache[Id] = s;
            else
                SegCache.Add(Id, s);

            ValberaLs.endCall("UpdateCacheSeg");
        }

        public static void DeleteCacheSeg(BsonValue Id)
        {
            ValberaLs.startApiCall("DeleteCacheSeg");

            if (SegCache.ContainsKey(Id))
                SegCache.Remove(Id);

            ValberaLs.endCall("DeleteCacheSeg");
        }

        public static List<Segment> GetErrors(DateTime since, string Processname)
        {
            Log("getting errors using Cache", Level.DBG);

            List<Segment> ret = new List<Segment>();
            foreach (KeyValuePair<BsonValue, Segment> s in SegCache)
            {
                // A segment ending after since is kept when it holds at least one ERR message;
                // break adds each segment once however many errors it has.
                if (s.Value.ProcessName == Processname && s.Value.LastEntry > since.Ticks)
                    foreach (Message m in s.Value.Messages)
                        if (m.Sort == "ERR")
                        {
                            ret.Add(s.Value);
                            break;
                        }
            }

            return ret;
        }

        public static List<Segment> GetSegments(string sTerm, DateTime start, DateTime end, string Processname)
        {
            Log("getting segments using Cache", Level.DBG);

            List<Segment> ret = new List<Segment>();
            foreach (KeyValuePair<BsonValue, Segment> s in SegCache) {
                // Only segments lying wholly inside the range count: one starting before start or
                // ending after end is left out even if it overlaps.
                if (s.Value.ProcessName == Processname && s.Value.LastEntry <= end.Ticks && s.Value.FirstEntry >= start.Ticks && s.Value.ContainsKeyword(sTerm))
                    ret.Add(s.Value);
            }
            return ret;
        }

    }
}
