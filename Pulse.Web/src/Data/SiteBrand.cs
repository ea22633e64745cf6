using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pulse.Data
{
    /// <summary>The site's name and the uploaded logo, kept as brand/logo in the data folder and served by /Brand/Logo.
    /// Site.LogoVersion changes with every upload or removal, so pages can vary the logo address by it.</summary>
    public static partial class SiteBrand
    {
        public const int NameMaxLength = 60;

        private static string Folder
        {
            get { return Path.Combine(StoragePaths.DataDirectory(null), "brand"); }
        }

        public static string FilePath
        {
            get { return Path.Combine(Folder, "logo"); }
        }

        public static bool HasLogo
        {
            get { return File.Exists(FilePath); }
        }

        /// <summary>The stored logo's type, from its first bytes.</summary>
        public static string ContentType
        {
            get
            {
                var head = new byte[12];
                using (var f = File.OpenRead(FilePath)) f.Read(head, 0, head.Length);
                return Sniff(head) ?? "application/octet-stream";
            }
        }

        /// <summary>Stores the image; the refusal when it is not a PNG, JPEG, GIF or WebP image, else null.</summary>
        public static string Save(byte[] data)
        {
            if (data == null || data.Length == 0) return "Choose an image file.";
            if (Sniff(data) == null) return "The logo must be a PNG, JPEG, GIF or WebP image.";
            Directory.CreateDirectory(Folder);
            var tmp = FilePath + ".tmp";
            File.WriteAllBytes(tmp, data);
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(tmp, FilePath);
            SettingsRepository.Set("Site.LogoVersion", DateTime.UtcNow.Ticks.ToString());
            return null;
        }

        public static void Clear()
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
            SettingsRepository.Set("Site.LogoVersion", DateTime.UtcNow.Ticks.ToString());
        }

        /// <summary>Why a site name cannot be used, or null.</summary>
        public static string NameError(string name)
        {
            var n = NormalizeName(name);
            if (n.Length == 0) return "The site name cannot be empty.";
            if (n.Length > NameMaxLength) return "The site name must be " + NameMaxLength + " characters or fewer.";
            if ((name ?? "").Any(c => char.IsControl(c) && c != '\t' && c != '\r' && c != '\n')) return "The site name cannot contain control characters.";
            return null;
        }

        /// <summary>Trimmed, with every run of white space one space.</summary>
        public static string NormalizeName(string name)
        {
            return Regex.Replace(name ?? "", @"\s+", " ").Trim();
        }

        private static string Sniff(byte[] b)
        {
            if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
            if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
            if (b.Length >= 6 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38) return "image/gif";
            if (b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return "image/webp";
            return null;
        }
    }
}
