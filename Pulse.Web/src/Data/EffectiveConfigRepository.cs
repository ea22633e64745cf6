using System;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>An object's effective configuration document as last read from SCOM (table EffectiveConfig).</summary>
    public partial class EffectiveConfigRow
    {
        public string ObjectId { get; set; }
        public bool Recursive { get; set; }
        /// <summary>The document (a JSON value) as the service stored it.</summary>
        public string Json { get; set; }
        /// <summary>How it was read: "sdk" or "sql".</summary>
        public string Source { get; set; }
        public int ElapsedMs { get; set; }
        public DateTime? FetchedUtc { get; set; }
    }

    public static partial class EffectiveConfigRepository
    {
        /// <summary>The cached document of the object (with or without its hosted objects), or null.</summary>
        public static EffectiveConfigRow Get(string objectId, bool recursive)
        {
            return Db.Query("SELECT ObjectId, Recursive, Json, Source, ElapsedMs, FetchedUtc FROM EffectiveConfig WHERE ObjectId = ?1 AND Recursive = ?2",
                rd => new EffectiveConfigRow
                {
                    ObjectId = Db.Str(rd, 0), Recursive = ScomObject.Flag(rd, 1), Json = Db.Str(rd, 2), Source = Db.Str(rd, 3),
                    ElapsedMs = Convert.ToInt32(rd.GetValue(4)), FetchedUtc = Db.Parse(Db.Str(rd, 5))
                }, objectId ?? "", recursive).FirstOrDefault();
        }
    }
}
