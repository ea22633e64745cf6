using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Pulse.Web.Infrastructure;

namespace Pulse.Data
{
    /// <summary>A browser session as the PulseSession cookie carries it. Times are Unix seconds.</summary>
    public partial class SessionTicket
    {
        public string Id { get; set; }
        public string UserSid { get; set; }
        public string Name { get; set; }
        public string Method { get; set; }
        public bool Persist { get; set; }
        /// <summary>When the account was last proven: the account check measures changes from here.</summary>
        public long Issued { get; set; }
        public long Renewed { get; set; }
        /// <summary>The idle end: moved on by each renewal, never past <see cref="Absolute"/>.</summary>
        public long Expires { get; set; }
        public long Absolute { get; set; }
        public long GlobalEpoch { get; set; }
        public long UserEpoch { get; set; }
    }

    /// <summary>The grant the automatic sign-in probe hands to /SignIn/Auto (sealed by AutoSignIn.Protect).</summary>
    public partial class ProbeGrant
    {
        public string Nonce { get; set; }
        public string Instance { get; set; }
        public string UserSid { get; set; }
        public string Name { get; set; }
        public string Upn { get; set; }
        public long Issued { get; set; }
        public long GlobalEpoch { get; set; }
        public long UserEpoch { get; set; }
    }

    /// <summary>Seals and opens session tickets: the JSON body and its HMAC, both base64url, joined by a dot.</summary>
    public static partial class SessionToken
    {
        private static byte[] _key;

        /// <summary>The session key, derived from the web app's root key (<see cref="ActionHmac.Key"/>).</summary>
        public static byte[] Key
        {
            get
            {
                if (_key != null) return _key;
                using (var h = new HMACSHA256(ActionHmac.Key)) return _key = h.ComputeHash(Encoding.UTF8.GetBytes("Pulse.Session.v1"));
            }
        }

        public static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>128 random bits, base64url: 22 characters.</summary>
        public static string NewId()
        {
            var b = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return B64(b);
        }

        public static string B64(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>Decodes base64url; anything else gives null.</summary>
        public static byte[] UnB64(string s)
        {
            if (s == null) return null;
            var t = s.Replace('-', '+').Replace('_', '/');
            if (t.IndexOfAny(new[] { '=', ' ' }) >= 0 || t.Length % 4 == 1) return null;
            try { return Convert.FromBase64String(t + new string('=', (4 - t.Length % 4) % 4)); }
            catch (FormatException) { return null; }
        }

        public static string Protect(SessionTicket t, byte[] key)
        {
            var body = Encoding.UTF8.GetBytes(PulseJson.Serialize(new Dictionary<string, object> {
                {"id", t.Id}, {"sid", t.UserSid}, {"name", t.Name}, {"m", t.Method}, {"p", t.Persist},
                {"iat", t.Issued}, {"ren", t.Renewed}, {"exp", t.Expires}, {"abs", t.Absolute},
                {"gep", t.GlobalEpoch}, {"uep", t.UserEpoch} }));
            using (var h = new HMACSHA256(key)) return B64(body) + "." + B64(h.ComputeHash(body));
        }

        /// <summary>The ticket, or null when the value was not sealed with this key or does not read.</summary>
        public static SessionTicket Unprotect(string value, byte[] key)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 4096) return null;
            var parts = value.Split('.');
            if (parts.Length != 2) return null;
            byte[] body = UnB64(parts[0]), mac = UnB64(parts[1]);
            if (body == null || mac == null) return null;
            using (var h = new HMACSHA256(key))
            {
                var expected = h.ComputeHash(body);
                int diff = expected.Length ^ mac.Length;
                for (int i = 0; i < Math.Min(expected.Length, mac.Length); i++) diff |= expected[i] ^ mac[i];
                if (diff != 0) return null;
            }
            var o = PulseJson.Object(Encoding.UTF8.GetString(body));
            return new SessionTicket {
                Id = PulseJson.Str(o, "id", ""), UserSid = PulseJson.Str(o, "sid", ""), Name = PulseJson.Str(o, "name", ""),
                Method = PulseJson.Str(o, "m", ""), Persist = PulseJson.Bool(o, "p", false),
                Issued = PulseJson.Lng(o, "iat", 0), Renewed = PulseJson.Lng(o, "ren", 0), Expires = PulseJson.Lng(o, "exp", 0),
                Absolute = PulseJson.Lng(o, "abs", 0), GlobalEpoch = PulseJson.Lng(o, "gep", -1), UserEpoch = PulseJson.Lng(o, "uep", -1) };
        }
    }

    /// <summary>How long a session lives and when it is judged over.</summary>
    public static partial class SessionPolicy
    {
        /// <summary>A session unused this long ends.</summary>
        public static int IdleDays() { return 7; }

        /// <summary>No session outlives this, however often it is used.</summary>
        public static int AbsoluteDays() { return 30; }

        public static SessionTicket New(string userSid, string name, string method, bool persist, long now,
            int idleDays, int absoluteDays, long globalEpoch, long userEpoch)
        {
            long absolute = now + absoluteDays * 86400L;
            return new SessionTicket {
                Id = SessionToken.NewId(), UserSid = userSid, Name = name, Method = method, Persist = persist,
                Issued = now, Renewed = now, Expires = Math.Min(now + idleDays * 86400L, absolute), Absolute = absolute,
                GlobalEpoch = globalEpoch, UserEpoch = userEpoch };
        }

        /// <summary>Malformed before revoked (an ended epoch) before past its absolute end before idle-expired.</summary>
        public static SessionVerdict Judge(SessionTicket t, long now, long globalEpoch, long userEpoch)
        {
            if (t == null || string.IsNullOrEmpty(t.Id) || string.IsNullOrEmpty(t.UserSid) || t.Issued <= 0
                || t.Expires > t.Absolute || t.Issued > now + 60)
                return SessionVerdict.Malformed;
            if (t.GlobalEpoch != globalEpoch || t.UserEpoch != userEpoch) return SessionVerdict.Revoked;
            if (now >= t.Absolute) return SessionVerdict.PastAbsolute;
            if (now >= t.Expires) return SessionVerdict.Expired;
            return SessionVerdict.Valid;
        }

        /// <summary>A session is slid on once half its idle window has gone, while its absolute end is further off.</summary>
        public static bool ShouldRenew(SessionTicket t, long now, int idleDays)
        {
            return now - t.Renewed >= idleDays * 86400L / 2 && t.Expires < t.Absolute;
        }

        public static SessionTicket Renew(SessionTicket t, long now, int idleDays)
        {
            return new SessionTicket {
                Id = t.Id, UserSid = t.UserSid, Name = t.Name, Method = t.Method, Persist = t.Persist,
                Issued = t.Issued, Renewed = now, Expires = Math.Min(now + idleDays * 86400L, t.Absolute), Absolute = t.Absolute,
                GlobalEpoch = t.GlobalEpoch, UserEpoch = t.UserEpoch };
        }
    }
}
