using System;

namespace Pulse.Data.License
{
    public enum LicenseState { Trial, TrialOver }

    /// <summary>What <see cref="LicensePolicy.Evaluate"/> found: shown on every page (ViewBag.License) and enforced when a hard stop.</summary>
    public sealed class LicenseStatus
    {
        public LicenseState State { get; set; }
        public string StateLabel { get; set; }
        public string Message { get; set; }
        public bool IsHardStop { get; set; }
        public string Customer { get; set; }
        public string LicenseId { get; set; }
        public string LicenseType { get; set; }
        public DateTime? ExpiresUtc { get; set; }
        public int MaxAgents { get; set; }
    }

    /// <summary>
    /// The licence check. The trial runs for <see cref="TrialDays"/> days from the License.TrialStart setting, which
    /// the start sets once, when it creates the database; after that, or with a start that is missing, unreadable or later
    /// than now, every page is a hard stop until a licence key is applied. A key must carry the
    /// maker's signature, and this build holds no public key to verify one with, so every key is refused.
    /// </summary>
    public static class LicensePolicy
    {
        public const int TrialDays = 30;

        /// <summary>How far the trial start may lie ahead of this clock.</summary>
        public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

        public static LicenseStatus Evaluate()
        {
            var raw = SettingsRepository.Get("License.TrialStart", "");
            var start = Db.Parse(raw);
            var status = new LicenseStatus { LicenseType = "Trial", Customer = "", LicenseId = "" };
            // The start records the trial start; without it, or with one later than now beyond clock skew (not written
            // by the start), there is no trial to run.
            var ahead = start.HasValue && start.Value > DateTime.UtcNow.Add(ClockSkew);
            if (!start.HasValue || ahead)
            {
                status.State = LicenseState.TrialOver;
                status.StateLabel = "Trial over";
                status.Message = ahead ? "The trial start date (" + start.Value.ToString("yyyy-MM-dd") + ") is later than now. Apply a license key."
                    : string.IsNullOrWhiteSpace(raw) ? "The trial start date is missing. Apply a license key."
                    : "The trial start date cannot be read. Apply a license key.";
                status.IsHardStop = true;
                return status;
            }
            status.ExpiresUtc = start.Value.AddDays(TrialDays);
            var left = status.ExpiresUtc.Value - DateTime.UtcNow;
            if (left > TimeSpan.Zero)
            {
                status.State = LicenseState.Trial;
                status.StateLabel = "Trial";
                var days = (int)Math.Ceiling(left.TotalDays);
                status.Message = "The trial ends on " + status.ExpiresUtc.Value.ToString("yyyy-MM-dd") + " (" + days + (days == 1 ? " day" : " days") + " left).";
                return status;
            }
            status.State = LicenseState.TrialOver;
            status.StateLabel = "Trial over";
            status.Message = "The trial ended on " + status.ExpiresUtc.Value.ToString("yyyy-MM-dd") + ". Apply a license key to continue.";
            status.IsHardStop = true;
            return status;
        }

        /// <summary>Verifies a key's signature before anything is stored; <paramref name="reason"/> says why a key was refused.</summary>
        public static bool Apply(string key, out string reason)
        {
            reason = "The license key's signature cannot be verified: this build holds no license public key.";
            return false;
        }
    }
}
