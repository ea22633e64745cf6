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
    /// the start sets once; after that every page is a hard stop until a licence key is applied. A key must carry the
    /// maker's signature, and this build holds no public key to verify one with, so every key is refused.
    /// </summary>
    public static class LicensePolicy
    {
        public const int TrialDays = 30;

        public static LicenseStatus Evaluate()
        {
            var start = Db.Parse(SettingsRepository.Get("License.TrialStart", ""));
            var status = new LicenseStatus { LicenseType = "Trial", Customer = "", LicenseId = "" };
            if (!start.HasValue)
            {
                // The start records the trial start; without it there is no trial to run.
                status.State = LicenseState.TrialOver;
                status.StateLabel = "Trial over";
                status.Message = "The trial start date is missing. Apply a license key.";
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
