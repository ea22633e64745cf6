using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Pulse.Data
{
    /// <summary>The rules a shared link must meet: its name (slug), its secret token, its audience, expiry and embedding.</summary>
    public static class ShareRules
    {
        public const int MinSlugLength = 3;
        public const int MaxSlugLength = 60;

        static readonly Regex SlugShape = new Regex("^[a-z0-9]+(-[a-z0-9]+)*$", RegexOptions.CultureInvariant);
        static readonly Regex TokenShape = new Regex("^[A-Za-z0-9_-]{32,64}$", RegexOptions.CultureInvariant);
        // An origin a page may be framed by: https://host[:port], a *.host wildcard, or 'self'.
        static readonly Regex OriginShape = new Regex(@"^('self'|https://(\*\.)?[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*(:\d{1,5})?)$", RegexOptions.CultureInvariant);

        static readonly HashSet<string> Audiences = new HashSet<string> { "link", "windows", "pulse" };
        static readonly HashSet<string> Themes = new HashSet<string> { "", "auto", "light", "dark" };

        /// <summary>A new secret: 32 random bytes, URL-safe base64 (43 characters).</summary>
        public static string NewToken()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static bool LooksLikeToken(string token)
        {
            return token != null && TokenShape.IsMatch(token);
        }

        /// <summary>Compares two tokens in time that does not depend on where they differ.</summary>
        public static bool TokenEquals(string stored, string given)
        {
            if (string.IsNullOrEmpty(stored) || given == null) return false;
            var a = Encoding.UTF8.GetBytes(stored);
            var b = Encoding.UTF8.GetBytes(given);
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ (i < b.Length ? b[i] : 0);
            return diff == 0;
        }

        /// <summary>A link name from free text: lower case letters and digits, runs of anything else as one dash.</summary>
        public static string Slugify(string text)
        {
            var s = Regex.Replace((text ?? "").ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            return s.Length <= MaxSlugLength ? s : s.Substring(0, MaxSlugLength).TrimEnd('-');
        }

        /// <summary>Null when the link name is usable; otherwise what is wrong with it.</summary>
        public static string SlugProblem(string slug)
        {
            slug = slug ?? "";
            if (slug.Length < MinSlugLength || slug.Length > MaxSlugLength)
                return "The link name must be " + MinSlugLength + " to " + MaxSlugLength + " characters long.";
            if (!SlugShape.IsMatch(slug)) return "The link name may hold only lower-case letters, digits and single dashes.";
            return null;
        }

        /// <summary>A list for storage: entries trimmed, blanks and repeats (ignoring case) dropped, comma-joined.</summary>
        public static string Join(IEnumerable<string> entries)
        {
            return string.Join(",", (entries ?? new string[0]).Select(x => (x ?? "").Replace(",", " ").Trim())
                .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>The entries of a stored list (a new list each call).</summary>
        public static List<string> Split(string joined)
        {
            return (joined ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        /// <summary>Null when the share may be saved; otherwise what is wrong, in words for the publisher.</summary>
        public static string Problem(ShareInfo s)
        {
            if (s.Kind != "dashboard" && s.Kind != "folder") return "A share publishes a dashboard or a folder.";
            var slug = SlugProblem(s.Slug);
            if (slug != null) return slug;
            if (!Audiences.Contains(s.Audience ?? "")) return "The audience must be link, windows or pulse.";
            if (s.Audience == "link" && !SettingsRepository.GetBool("Share.AllowAnonymous", true))
                return "Links that anyone can open are turned off on this server; pick who may open it.";
            if (s.Audience == "link" && !LooksLikeToken(s.Token)) return "A link share needs its secret.";
            if (s.Audience != "link" && s.AudienceEntries.Count == 0) return "Name at least one account or group who may open it.";
            if (s.Audience == "pulse" && s.Kind == "folder") return "A folder cannot be shared to Pulse users; share its dashboards one by one.";
            if (!Themes.Contains(s.Theme ?? "")) return "The theme must be auto, light or dark.";
            if (s.RefreshSeconds < 10 || s.RefreshSeconds > 3600) return "The refresh must be between 10 seconds and an hour.";
            if (s.RotateSeconds != 0 && (s.RotateSeconds < 10 || s.RotateSeconds > 3600)) return "The rotation must be off or between 10 seconds and an hour.";

            var expires = Db.Parse(s.ExpiresUtc);
            if (expires.HasValue && expires.Value <= DateTime.UtcNow) return "The expiry is in the past.";
            if (!expires.HasValue && SettingsRepository.GetBool("Share.RequireExpiry", false)) return "Links on this server must have an expiry.";
            var maxDays = SettingsRepository.GetInt("Share.MaxLifetimeDays", 0);
            if (maxDays > 0 && (!expires.HasValue || expires.Value > DateTime.UtcNow.AddDays(maxDays)))
                return "Links on this server may last at most " + maxDays + " day" + (maxDays == 1 ? "" : "s") + ".";

            var frames = (s.FrameAncestors ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (frames.Length > 0 && !SettingsRepository.GetBool("Share.AllowEmbedding", false))
                return "Embedding shared views in other sites is turned off on this server.";
            var bad = frames.FirstOrDefault(f => !OriginShape.IsMatch(f));
            if (bad != null) return "'" + bad + "' is not a site that may embed the view (use https://host or 'self').";
            return null;
        }

        /// <summary>The frame-ancestors value for a share: its listed origins when embedding is allowed, else 'none'.</summary>
        public static string FrameAncestorsHeader(string frameAncestors)
        {
            var frames = (frameAncestors ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Where(f => OriginShape.IsMatch(f)).ToList();
            return frames.Count == 0 || !SettingsRepository.GetBool("Share.AllowEmbedding", false) ? "'none'" : string.Join(" ", frames);
        }
    }
}
