using System;
using System.IO;
using System.Security.Cryptography;

namespace Pulse.Data
{
    /// <summary>The web app's signing key for queued actions (and the root the sign-in keys derive from): 32 random
    /// bytes made on first use, kept in action.key beside the database, outside the tables the admin SQL card reads.</summary>
    public static partial class ActionHmac
    {
        private static readonly object Gate = new object();
        private static byte[] _key;
        private static string _keyPath;

        public static byte[] Key
        {
            get
            {
                var path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Db.DatabasePath)), "action.key");
                lock (Gate)
                {
                    if (_key != null && _keyPath == path) return _key;
                    if (!File.Exists(path) || new FileInfo(path).Length != 32)
                    {
                        var bytes = new byte[32];
                        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                        File.WriteAllBytes(path, bytes);
                    }
                    _keyPath = path;
                    return _key = File.ReadAllBytes(path);
                }
            }
        }
    }
}
