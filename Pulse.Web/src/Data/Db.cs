using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace Pulse.Data
{
    /// <summary>
    /// The local SQLite cache. The service fills it from SCOM; the web app reads it and queues work in it.
    /// SQL uses numbered parameters (?1, ?2, …, reusable within a statement); dates are stored as UTC text
    /// in one sortable format (see <see cref="Fmt"/>).
    /// </summary>
    public static class Db
    {
        private const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";
        private static string _path;

        /// <summary>The database file: PULSE_DB when set (tests, the service stand-in), else App_Data/pulse.db in the web root.</summary>
        public static string DatabasePath
        {
            get
            {
                if (_path != null) return _path;
                var env = Environment.GetEnvironmentVariable("PULSE_DB");
                var root = System.Web.Hosting.HostingEnvironment.IsHosted ? System.Web.Hosting.HostingEnvironment.MapPath("~/") : AppDomain.CurrentDomain.BaseDirectory;
                return _path = !string.IsNullOrEmpty(env) ? env : Path.Combine(root, "App_Data", "pulse.db");
            }
            set { _path = value; }
        }

        /// <summary>Set at start-up when the database failed its integrity check; every request is then refused with it.</summary>
        public static string IntegrityFault { get; private set; }

        /// <summary>Creates the database from the schema when it is missing (and adds any table a newer schema has),
        /// then runs the integrity check: the full one when the last was more than Db.IntegrityCheckHours ago, else the quick one.
        /// Returns whether the database file was missing, so this call created it.</summary>
        public static bool Initialize()
        {
            IntegrityFault = null;
            Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath));
            bool created = !File.Exists(DatabasePath);
            string schema;
            using (var s = typeof(Db).Assembly.GetManifestResourceStream("Pulse.Data.Schema.sql"))
            using (var r = new StreamReader(s)) schema = r.ReadToEnd();
            try
            {
                using (var cn = Open())
                {
                    Execute(cn, "PRAGMA journal_mode=WAL");
                    Execute(cn, schema);
                }
                var hours = SettingsRepository.GetInt("Db.IntegrityCheckHours", 24);
                var last = Parse(SettingsRepository.Get("Db.IntegrityCheckUtc", ""));
                bool full = !last.HasValue || DateTime.UtcNow - last.Value > TimeSpan.FromHours(hours);
                var lines = Query(full ? "PRAGMA integrity_check" : "PRAGMA quick_check", rd => Str(rd, 0));
                if (lines.Count == 1 && lines[0] == "ok")
                {
                    if (full) SettingsRepository.Set("Db.IntegrityCheckUtc", Now());
                    return created;
                }
                IntegrityFault = Fault(string.Join("\n", lines));
            }
            catch (SqliteException ex)
            {
                IntegrityFault = Fault(ex.Message);
            }
            return created;
        }

        private static string Fault(string detail)
        {
            var backup = LastKnownGoodBackup(null);
            return "The database " + DatabasePath + " failed its integrity check:\n" + detail
                + "\n" + (backup != null ? "Newest verified backup: " + backup : "No verified backup was found.");
        }

        /// <summary>The newest backup (*.db in Backup.Path, by default App_Data/backup) that passes the quick check, or null.</summary>
        public static string LastKnownGoodBackup(string folder)
        {
            folder = folder ?? SettingsRepositoryOrDefault("Backup.Path", Path.Combine(Path.GetDirectoryName(DatabasePath), "backup"));
            if (!Directory.Exists(folder)) return null;
            foreach (var f in new DirectoryInfo(folder).GetFiles("*.db").OrderByDescending(f => f.LastWriteTimeUtc))
            {
                try
                {
                    using (var cn = new SqliteConnection("Data Source=" + f.FullName + ";Version=3;Read Only=True"))
                    using (var cmd = cn.CreateCommand())
                    {
                        cn.Open();
                        cmd.CommandText = "PRAGMA quick_check";
                        if ((cmd.ExecuteScalar() as string) == "ok") return f.FullName;
                    }
                }
                catch (SqliteException) { }
            }
            return null;
        }

        // The fault text is built while the database may be unreadable.
        private static string SettingsRepositoryOrDefault(string key, string fallback)
        {
            try { var v = SettingsRepository.Get(key, ""); return v.Length > 0 ? v : fallback; }
            catch (SqliteException) { return fallback; }
        }

        public static SqliteConnection Open()
        {
            var cn = new SqliteConnection("Data Source=" + DatabasePath + ";Version=3;");
            cn.Open();
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA busy_timeout=5000; PRAGMA foreign_keys=ON";
                cmd.ExecuteNonQuery();
            }
            return cn;
        }

        /// <summary>A connection that cannot write: the admin SQL card runs on it.</summary>
        public static SqliteConnection OpenReadOnly()
        {
            var cn = new SqliteConnection("Data Source=" + DatabasePath + ";Version=3;Read Only=True");
            cn.Open();
            return cn;
        }

        public static List<T> Query<T>(string sql, Func<IDataRecord, T> map, params object[] args)
        {
            using (var cn = Open()) return Query(cn, sql, map, args);
        }

        public static List<T> Query<T>(SqliteConnection cn, string sql, Func<IDataRecord, T> map, params object[] args)
        {
            var list = new List<T>();
            using (var cmd = Command(cn, sql, args))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read()) list.Add(map(rd));
            return list;
        }

        public static int Execute(string sql, params object[] args)
        {
            using (var cn = Open()) return Execute(cn, sql, args);
        }

        public static int Execute(SqliteConnection cn, string sql, params object[] args)
        {
            using (var cmd = Command(cn, sql, args)) return cmd.ExecuteNonQuery();
        }

        public static object Scalar(string sql, params object[] args)
        {
            using (var cn = Open())
            using (var cmd = Command(cn, sql, args))
            {
                var v = cmd.ExecuteScalar();
                return v == DBNull.Value ? null : v;
            }
        }

        public static long ScalarLong(string sql, params object[] args)
        {
            var v = Scalar(sql, args);
            return v == null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        public static string ScalarString(string sql, params object[] args)
        {
            var v = Scalar(sql, args);
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Column i as text; NULL reads as "".</summary>
        public static string Str(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        private static SqliteCommand Command(SqliteConnection cn, string sql, object[] args)
        {
            var cmd = cn.CreateCommand();
            cmd.CommandText = Numbered(sql);
            for (int i = 0; i < (args == null ? 0 : args.Length); i++)
                cmd.Parameters.Add(new SqliteParameter("@p" + (i + 1), Value(args[i])));
            return cmd;
        }

        private static object Value(object v)
        {
            if (v == null) return DBNull.Value;
            if (v is DateTime) return Fmt((DateTime)v);
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is Enum) return Convert.ToInt64(v, CultureInfo.InvariantCulture);
            return v;
        }

        // Mono's provider binds names, not numbers: ?N outside string literals becomes @pN.
        private static string Numbered(string sql)
        {
            var sb = new StringBuilder(sql.Length + 16);
            bool quoted = false;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'') quoted = !quoted;
                if (!quoted && c == '?' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])) { sb.Append("@p"); continue; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        // ---------- dates stored as text ----------

        public static string Now()
        {
            return Fmt(DateTime.UtcNow);
        }

        /// <summary>UTC as "2024-05-01T13:45:00Z" (sortable, and what the JSON answers carry); null stays null.</summary>
        public static string Fmt(DateTime? t)
        {
            if (!t.HasValue) return null;
            var v = t.Value.Kind == DateTimeKind.Local ? t.Value.ToUniversalTime() : t.Value;
            return v.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>Reads a stored or posted date as UTC; blank or unreadable gives null.</summary>
        public static DateTime? Parse(string s)
        {
            DateTime t;
            if (string.IsNullOrWhiteSpace(s)) return null;
            return DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t) ? t : (DateTime?)null;
        }

        /// <summary>"just now", "5 minutes ago", "3 hours ago", "2 days ago" for a stored date.</summary>
        public static string Ago(string utc)
        {
            var t = Parse(utc);
            if (!t.HasValue) return "";
            var span = DateTime.UtcNow - t.Value;
            if (span.TotalMinutes < 1) return "just now";
            if (span.TotalHours < 1) return Plural((int)span.TotalMinutes, "minute");
            if (span.TotalDays < 1) return Plural((int)span.TotalHours, "hour");
            return Plural((int)span.TotalDays, "day");
        }

        private static string Plural(int n, string unit)
        {
            return n + " " + unit + (n == 1 ? "" : "s") + " ago";
        }

        /// <summary>Escapes a LIKE pattern's wildcards for "LIKE ?1 ESCAPE '\'".</summary>
        public static string EscapeLike(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        }
    }
}
