/*
 * Wraps writes to the Segment collection so each delete, upsert or insert goes to LiteDB first and
 * is then mirrored into DBCache when EnableFullCache is on; the caller always gets the
 * collection's own result back.
 */
using LiteDB;

namespace DaldeRel.Extentions
{
    public static class LiteDBExtention
    {
        public static bool DeleteFromCache(this ILiteCollection<Segment> collection, BsonValue id)
        {
            bool e = collection.Delete(id);

            // The cache entry is removed even when Delete returned false because no document
            // matched id.
            if (Settings.CurrentConfiguration.EnableFullCache)
                DBCache.DeleteCacheSeg(id);

            return e;
        }


        public static bool UpsertCache(this ILiteCollection<Segment> collection, BsonValue id, Segment document)
        {
            bool e = collection.Upsert(id, document);

            if (Settings.CurrentConfiguration.EnableFullCache)
                DBCache.UpsertCacheSeg(document);

            return e;
        }


        public static BsonValue InsertCache(this ILiteCollection<Segment> collection, Segment document)
        {
            BsonValue e = collection.Insert(document);

            if (Settings.CurrentConfiguration.EnableFullCache)
                DBCache.UpsertCacheSeg(document);

            return e;
        }

    }
}
