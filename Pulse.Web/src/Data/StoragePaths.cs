using System;
using System.IO;

namespace Pulse.Data
{
    /// <summary>The data folder (where the database lives) and the checks on the files the service writes
    /// outside the database: the JSONL audit export and the backup folder.</summary>
    public static partial class StoragePaths
    {
        private static StringComparison PathCase
        {
            get { return Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal; }
        }

        /// <summary>The folder holding the database (<paramref name="databasePath"/>, or Db.DatabasePath when null).</summary>
        public static string DataDirectory(string databasePath)
        {
            return Path.GetDirectoryName(Path.GetFullPath(databasePath ?? Db.DatabasePath));
        }

        /// <summary>True when <paramref name="path"/> is <paramref name="folder"/> or lies inside it.</summary>
        public static bool IsUnder(string path, string folder)
        {
            var p = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            var f = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            return p.Equals(f, PathCase) || p.StartsWith(f + Path.DirectorySeparatorChar, PathCase);
        }

        /// <summary>Why the audit export file cannot be used, or null.</summary>
        public static string AuditExportError(string raw, string dataDir)
        {
            string full;
            var problem = FullPath(raw, "The audit export path", out full);
            if (problem != null) return problem;
            if (Directory.Exists(full)) return "The audit export path " + full + " is a folder; name the file the pruned actions are appended to (for example audit.jsonl).";
            if (full.Equals(Path.GetFullPath(Db.DatabasePath), PathCase) || full.StartsWith(Path.GetFullPath(Db.DatabasePath) + "-", PathCase))
                return "The audit export path cannot be the database itself.";
            var folder = Path.GetDirectoryName(full);
            if (!Directory.Exists(folder)) return "The folder " + folder + " does not exist. Create it first, or choose another.";
            return null;
        }

        /// <summary>Why the backup folder cannot be used, or null.</summary>
        public static string BackupFolderError(string raw, string dataDir)
        {
            string full;
            var problem = FullPath(raw, "The backup folder", out full);
            if (problem != null) return problem;
            if (File.Exists(full)) return "The backup folder " + full + " is a file; name a folder.";
            // Backups are found as *.db files in their folder, so the database's own folder would count the live file as one.
            if (full.TrimEnd(Path.DirectorySeparatorChar).Equals(dataDir.TrimEnd(Path.DirectorySeparatorChar), PathCase))
                return "Backups need a folder of their own, not the data folder (" + dataDir + ") itself.";
            return null;
        }

        private static string FullPath(string raw, string what, out string full)
        {
            full = null;
            var v = (raw ?? "").Trim();
            if (!Path.IsPathRooted(v)) return what + " must be a full path, not '" + v + "'.";
            try { full = Path.GetFullPath(v); }
            catch (Exception x) { return what + " is not a valid path: " + x.Message; }
            return null;
        }
    }
}
