using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Pulse.Data;

namespace Pulse.Web.Infrastructure
{
    /// <summary>
    /// Seamless Windows sign-in (Auth.AutoWindowsSignIn): a browser that proves its Windows
    /// identity receives a short-lived signed grant, which /auto consumes once to establish
    /// a session.
    /// </summary>
    public static class AutoSignIn
    {
        /// <summary>A probe grant is good for one minute.</summary>
        public const int GrantSeconds = 60;
        /// <summary>Ceiling on consumed-grant records. The sweep removes any past their
        /// lifetime, and at the cap a new grant is refused rather than the table grown.</summary>
        public const int MaxGrants = 10000;
        /// <summary>
        /// Counts records plus slots reserved by Consume in flight, so it can briefly exceed
        /// Consumed.Count.
        /// </summary>
        private static int ConsumedCount;

        private static readonly byte[] GrantLabel = Encoding.ASCII.GetBytes("Pulse.Probe.v1");
        private static readonly byte[] MarkerLabel = Encoding.ASCII.GetBytes("Pulse.Marker.v1");

        /// <summary>Per-process value: grants issued by an earlier process are not fresh in
        /// this one, even when the same HMAC key is in use.</summary>
        public static readonly string Instance = SessionToken.NewId();

        /// <summary>HS256 key, domain-separated by the claim's label.</summary>
        public static byte[] GrantKey => Derive(GrantLabel);
        private static byte[] MarkerKey => Derive(MarkerLabel);

        private static byte[] Derive(byte[] label)
        {
            // Each label gives a separate key, so a grant MAC can never pass as a marker. The key
            // is derived again on every read.
            using (var h = new HMACSHA256(ActionHmac.Key)) return h.ComputeHash(label);
        }

        /// <summary>
        /// Nonce mapped to the grant's issue time, which Sweep ages against.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> Consumed =
            new ConcurrentDictionary<string, long>(StringComparer.Ordinal);

        /// <summary>Auth.AutoWindowsSignIn, read fresh. A failing store reads as off.</summary>
        public static bool Enabled()
        {
            try
            {   // Automatic sign-in applies only to the page sign-in mode.
                // Any stored value other than "off" counts as on, and so does a missing one.
                return SettingsRepository.Get("Auth.AutoWindowsSignIn", "on") != "off"
                    && SessionAuth.SignInMode() == "page";
            }
            catch { return false; }
        }

        /// <summary>The marker value Pulse writes: a one-way commitment to the user's SID,
        /// never the SID itself.</summary>
        public static string MarkerValue(string userSid)
        {
            // Recomputable only by the holder of the key.
            // Truncated to 16 bytes: a commitment, not an integrity MAC.
            using (var h = new HMACSHA256(MarkerKey))
            {
                // Upper-cased so that the commitment ignores SID case, matching the
                // case-insensitive ticket check in Continuity. A null SID commits to the empty
                // string.
                byte[] mac = h.ComputeHash(Encoding.UTF8.GetBytes((userSid ?? "").ToUpperInvariant()));
                var bytes = new byte[16];
                Array.Copy(mac, bytes, 16);
                return "a." + SessionToken.B64(bytes);
            }
        }
        public static bool IsMarkerValue(string v)
        {
            // "1" counts as a marker here, but MarkerNames needs the "a." prefix, so a "1" marker
            // never satisfies Continuity.
            if (v == "1") return true;
            return v != null && v.Length == 24 && v.StartsWith("a.", StringComparison.Ordinal)
                && SessionToken.UnB64(v.Substring(2)) is byte[] b && b.Length == 16;
        }

        /// <summary>Does a Pulse-written marker commit to this identity?</summary>
        public static bool MarkerNames(string v, string userSid)
        {
            if (v == null || !v.StartsWith("a.", StringComparison.Ordinal)) return false;
            return Same(Encoding.ASCII.GetBytes(v), Encoding.ASCII.GetBytes(MarkerValue(userSid)));
        }

        /// <summary>Is the probe's identity the same one this browser is already signed in as?
        /// A session ticket for another user refuses. When a marker is present it must commit
        /// to this identity. Otherwise a session cookie is accepted only if it decodes.</summary>
        public static bool Continuity(string sessionValue, bool sessionPresent, string markerValue,
            bool markerPresent, string provenSid, Func<string, SessionTicket> unprotect)
        {
            if (string.IsNullOrEmpty(provenSid)) return false;   // cannot verify ⇒ never auto-continue
            SessionTicket ticket = null;
            if (sessionPresent)
                try { ticket = unprotect(sessionValue); } catch { ticket = null; }   // a corrupt ticket is not a "match"
            if (ticket != null && !string.Equals(ticket.UserSid, provenSid, StringComparison.OrdinalIgnoreCase))
                return false;
            // Once a marker is present it alone decides, and a session cookie that failed to
            // decode does not refuse by itself.
            if (markerPresent) return MarkerNames(markerValue, provenSid);
            // With neither cookie present, continuity holds.
            return !sessionPresent || ticket != null;
        }

        /// <summary>Whether auto lets the probe run at all.</summary>
        public static bool ShouldProbe(bool https, string sso, string auto, bool errorShown,
            bool signedOut, bool enabled)
            => https && sso != "0" && auto != "0" && !errorShown && !signedOut && enabled;

        /// <summary>Pure decision for the probe answer. The origin check precedes everything:
        /// the answer carries a proof grant.</summary>
        public static ProbeAnswer Probe(bool https, bool requestOk, bool enabled, bool signedOut,
            bool native, bool continuity)
        {
            if (!https || !requestOk) return ProbeAnswer.Forbidden;
            if (!enabled) return ProbeAnswer.Off;
            if (signedOut) return ProbeAnswer.SignedOut;
            if (!native) return ProbeAnswer.Challenge;
            if (!continuity) return ProbeAnswer.Account;
            return ProbeAnswer.Proceed;
        }

        /// <summary>Pure decision for /auto. Order is the contract: forbidden > session > off > signedout > badgrant > account > proceed.</summary>
        public static AutoAnswer Auto(bool https, bool sameOrigin, bool validSession, bool enabled,
            bool signedOut, bool grantOk, bool continuity)
        {
            if (!https || !sameOrigin) return AutoAnswer.Forbidden;
            // An existing session is reported before the enabled check, so a signed-in browser
            // sees HasSession even with the feature off.
            if (validSession) return AutoAnswer.HasSession;
            if (!enabled) return AutoAnswer.Off;
            if (signedOut) return AutoAnswer.SignedOut;
            if (!grantOk) return AutoAnswer.BadGrant;
            if (!continuity) return AutoAnswer.Account;
            return AutoAnswer.Proceed;
        }

        public static ProbeGrant NewGrant(WindowsIdentity proven, string upn, long now, long globalEpoch)
        {
            string sid = proven.User.Value;
            return new ProbeGrant { Nonce = SessionToken.NewId(), Instance = Instance,
                UserSid = sid, Name = proven.Name, Upn = upn ?? "", Issued = now,
                GlobalEpoch = globalEpoch, UserEpoch = SessionAuth.UserEpoch(sid) };
        }

        // ---------------- claim envelope ----------------

        public static string Protect(ProbeGrant g, byte[] key)
        {
            byte[] body = Encoding.UTF8.GetBytes(PulseJson.Serialize(new Dictionary<string, object> {
                {"v",1},{"n",g.Nonce},{"inst",g.Instance},{"usid",g.UserSid},{"name",g.Name},
                {"upn",g.Upn},{"iat",g.Issued},{"gep",g.GlobalEpoch},{"uep",g.UserEpoch} }));
            using (var h = new HMACSHA256(key))
                return SessionToken.B64(body) + "." + SessionToken.B64(h.ComputeHash(body));
        }

        /// <summary>The whole claim is authenticated first; only then interpreted. Absent,
        /// malformed or foreign ⇒ null, never a half-parsed grant. Strict: v must be exactly 1,
        /// the epochs must be integers, names must be present.</summary>
        public static ProbeGrant Unprotect(string value, byte[] key)
        {
            // The size cap comes before any decoding or hashing.
            if (string.IsNullOrEmpty(value) || value.Length > 2048) return null;
            int dot = value.IndexOf('.');
            // Exactly one dot with a non-empty body part; anything else is refused before
            // decoding.
            if (dot <= 0 || dot != value.LastIndexOf('.')) return null;
            byte[] body = SessionToken.UnB64(value.Substring(0, dot));
            byte[] mac = SessionToken.UnB64(value.Substring(dot + 1));
            if (body == null || mac == null) return null;
            // The MAC is checked before the body is parsed, so no unauthenticated JSON is ever
            // interpreted.
            using (var h = new HMACSHA256(key)) if (!Same(mac, h.ComputeHash(body))) return null;
            try
            {
                var o = PulseJson.Object(Encoding.UTF8.GetString(body));
                if (o == null || !IsLong(o, "v") || Long(o, "v") != 1) return null;
                foreach (var k in new[] { "iat", "gep", "uep" }) if (!IsLong(o, k)) return null;
                var g = new ProbeGrant {
                    Nonce = PulseJson.Str(o, "n", ""), Instance = PulseJson.Str(o, "inst", ""),
                    UserSid = PulseJson.Str(o, "usid", ""), Name = PulseJson.Str(o, "name", ""),
                    Upn = PulseJson.Str(o, "upn", ""),
                    Issued = Long(o, "iat"), GlobalEpoch = Long(o, "gep"), UserEpoch = Long(o, "uep") };
                if (!Id128(g.Nonce) || !Id128(g.Instance) || g.Upn.Length == 0 || g.Name.Length == 0) return null;
                try { new SecurityIdentifier(g.UserSid); } catch { return null; }   // never flows into auth as a raw string
                return g;
            }
            catch { return null; }
        }

        /// <summary>Short life, no future issue time (5 s skew), same process.</summary>
        public static bool Fresh(ProbeGrant g, long now, string instance)
            => g != null && g.Instance == instance && g.Issued <= now + 5 && (now - g.Issued) <= GrantSeconds;

        /// <summary>Atomic single consumption. The table cannot grow past MaxGrants, the sweep
        /// removes records past their life, and when the cap is exhausted a new grant is
        /// refused rather than the table grown.</summary>
        public static bool Consume(ProbeGrant g, long now)
        {
            Sweep(now);
            // Reserve a slot before adding, so concurrent callers can never push the count past
            // MaxGrants; every failed path gives its slot back.
            if (Interlocked.Increment(ref ConsumedCount) > MaxGrants)
            {
                Interlocked.Decrement(ref ConsumedCount);
                return false;
            }
            // A nonce already present means the grant was used before. It is refused, and the slot
            // reserved above is released.
            if (!Consumed.TryAdd(g.Nonce, g.Issued))
            {
                Interlocked.Decrement(ref ConsumedCount);
                return false;
            }
            return true;
        }

        private static void Sweep(long now)
        {
            // Records live one second past the window Fresh accepts, so a grant that is still
            // fresh cannot be swept and then consumed a second time. With Issued = 1000, Fresh
            // passes through now = 1060, and the record goes only from now = 1062.
            foreach (var kv in Consumed)
                if (now - kv.Value > GrantSeconds + 1 && Consumed.TryRemove(kv.Key, out _))
                    Interlocked.Decrement(ref ConsumedCount);
        }

        internal static int ConsumedForTests { get { return ConsumedCount; } }
        internal static void ResetForTests() { Consumed.Clear(); ConsumedCount = 0; }

        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            // Every byte is compared, so the time taken does not depend on where the first
            // difference lies. Only the length ends the check early.
            int d = 0; for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i]; return d == 0;
        }
        private static bool IsLong(Dictionary<string, object> o, string k)
        {
            if (!o.TryGetValue(k, out var v)) return false;
            if (v is int || v is long) return true;
            // JSON numbers may come back as decimal. Only whole values within long range pass: 60
            // and 60.0 are accepted, 60.5 is not.
            return v is decimal d && decimal.Truncate(d) == d && d >= long.MinValue && d <= long.MaxValue;
        }
        /// <summary>
        /// 22 characters is the length the marker format (24 minus "a.") shows for 16 encoded
        /// bytes.
        /// </summary>
        private static bool Id128(string s) => s != null && s.Length == 22 && SessionToken.UnB64(s) is byte[] b && b.Length == 16;
        private static long Long(Dictionary<string, object> o, string k)
        { try { return Convert.ToInt64(o[k], System.Globalization.CultureInfo.InvariantCulture); } catch { return 0; } }
    }
}
