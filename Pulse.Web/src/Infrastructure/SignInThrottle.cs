using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Pulse.Web.Infrastructure
{
    /// <summary>
    /// Slows online guessing of passwords against sign-in. Two counters per
    /// attempt: one keyed on the source address (one machine trying many accounts)
    /// and one keyed on the account as typed (one IP rotating through a network we
    /// do not control still runs into a wall). Both have to clear; a reservation
    /// that fails on either one is charged against neither.
    ///
    /// In-process, so the bound is per server instance and resets on a restart or
    /// an app-pool recycle. This is a speed bump for online guessing, not an
    /// account-lockout policy.
    /// </summary>
    public static class SignInThrottle
    {
        /// <summary>Failures allowed per key inside the window.</summary>
        public const int AttemptsPerWindow = 5;
        public static readonly TimeSpan Window = TimeSpan.FromMinutes(15);

        /// <summary>Hard cap on tracked keys. A spray of distinct account names must
        /// not be able to grow the dictionary without bound; past this, new keys are
        /// refused rather than tracked.</summary>
        internal const int MaxKeys = 50000;

        private static readonly object Lock = new object();
        private static readonly Dictionary<string, List<DateTime>> Buckets =
            new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>At most four concurrent credential validations.</summary>
        private static readonly SemaphoreSlim Running = new SemaphoreSlim(AttemptsPerWindow - 1, AttemptsPerWindow - 1);

        /// <summary>Normalise an account name to one counter key. "OPERATOR",
        /// "corp\operator" and "operator@corp.example" map to the same key, so
        /// rotating the spelling does not buy a fresh allowance.</summary>
        public static string UserKey(string typed)
        {
            var s = (typed ?? "").Trim().ToLowerInvariant();
            int slash = s.LastIndexOf('\\');
            if (slash >= 0) s = s.Substring(slash + 1);
            int at = s.IndexOf('@');
            // Requiring at > 0 keeps a name that starts with '@' whole, so it is not cut down to
            // an empty key.
            if (at > 0) s = s.Substring(0, at);
            // The cap of 128 characters stops oversized input from making long dictionary keys.
            return s.Length <= 128 ? s : s.Substring(0, 128);
        }

        /// <summary>
        /// Reserve one attempt against both keys, or return null when either is over.
        /// The whole thing runs under one lock so two concurrent requests cannot each
        /// see the same count and both get through.
        /// </summary>
        public static Reservation Reserve(string address, string typedUser, DateTime now)
        {
            // The prefixes keep an address and an account name with the same text in separate
            // counters. Every request with no address shares the one "ip:?" counter.
            var keys = new[] { "ip:" + (address ?? "?"), "user:" + UserKey(typedUser) };
            lock (Lock)
            {
                // Pruning scans every key, so it only runs once the cap is reached.
                if (Buckets.Count >= MaxKeys) Prune(now);
                if (Buckets.Count >= MaxKeys)
                {
                    // Still full of live keys. Track only what we already track.
                    if (keys.Any(k => !Buckets.ContainsKey(k))) return null;
                }

                // Both keys are checked before either is charged. Charging inside this loop would
                // leave the first key charged when the second one refuses.
                foreach (var k in keys)
                {
                    List<DateTime> hits;
                    if (!Buckets.TryGetValue(k, out hits)) continue;
                    // An attempt exactly one Window old has expired, so one made 15 minutes ago no
                    // longer counts.
                    hits.RemoveAll(t => now - t >= Window);
                    if (hits.Count >= AttemptsPerWindow) return null;
                }
                foreach (var k in keys)
                {
                    List<DateTime> hits;
                    if (!Buckets.TryGetValue(k, out hits)) Buckets[k] = hits = new List<DateTime>();
                    hits.Add(now);
                }
                return new Reservation { Keys = keys, At = now };
            }
        }

        /// <summary>Call once a reservation has produced a verdict that the account
        /// actually validated, so a successful sign-in is not charged against the
        /// limit. A reservation that ends otherwise is left standing.</summary>
        public static void Succeeded(Reservation r)
        {
            if (r == null) return;
            lock (Lock)
            {
                foreach (var k in r.Keys)
                {
                    List<DateTime> hits;
                    if (!Buckets.TryGetValue(k, out hits)) continue;
                    // This removes a single entry with this timestamp, so the count drops by
                    // exactly one even when another reservation shares it.
                    hits.Remove(r.At);
                    // Removing empty lists keeps keys with no attempts from counting toward
                    // MaxKeys.
                    if (hits.Count == 0) Buckets.Remove(k);
                }
            }
        }

        public sealed class Reservation { internal string[] Keys; internal DateTime At; }

        /// <summary>Claim a validation slot, non-blocking. False means four are already
        /// running and this caller should answer busy instead of queueing.</summary>
        public static bool Enter()
        {
            return Running.Wait(0);
        }

        public static void Exit()
        {
            // Call this once for each Enter that returned true. A release past the maximum count
            // of four throws SemaphoreFullException.
            Running.Release();
        }

        internal static void Reset()
        {
            // This clears the counters only. Validation slots claimed through Enter stay claimed.
            lock (Lock) Buckets.Clear();
        }

        /// <summary>
        /// Drop keys with no live attempts.
        /// </summary>
        private static void Prune(DateTime now)
        {
            // The keys are copied first because removing from the dictionary while enumerating it
            // would throw.
            foreach (var k in Buckets.Keys.ToList())
            {
                Buckets[k].RemoveAll(t => now - t >= Window);
                if (Buckets[k].Count == 0) Buckets.Remove(k);
            }
        }
    }
}
