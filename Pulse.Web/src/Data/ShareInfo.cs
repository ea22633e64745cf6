using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>
    /// A published link to one dashboard or one sidebar folder (table Shares). The audience says who may open it:
    /// "link" (anyone holding the secret token), "windows" (the named Windows accounts and groups) or "pulse"
    /// (the named Pulse users, who are sent to the dashboard itself).
    /// </summary>
    public partial class ShareInfo
    {
        public long Id { get; set; }
        public string Slug { get; set; } = "";
        public string Token { get; set; } = "";
        /// <summary>"dashboard" or "folder".</summary>
        public string Kind { get; set; } = "dashboard";
        public long DashboardId { get; set; }
        public string FolderId { get; set; } = "";
        public string Audience { get; set; } = "";
        /// <summary>The audience's accounts and groups, comma-joined (see <see cref="ShareRules.Join"/>).</summary>
        public string AudienceList { get; set; } = "";
        public string ScopeGroupIds { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string PublisherPrincipals { get; set; } = "";
        public string PublisherSeenUtc { get; set; } = "";
        /// <summary>"" for a link that never expires.</summary>
        public string ExpiresUtc { get; set; } = "";
        /// <summary>"active", "paused" or "revoked".</summary>
        public string Status { get; set; } = "active";
        public string Theme { get; set; } = "";
        public string FrameAncestors { get; set; } = "";
        public int RefreshSeconds { get; set; }
        public int RotateSeconds { get; set; }
        /// <summary>Whether a viewer may open alerts and objects from the cards.</summary>
        public bool Interaction { get; set; }
        /// <summary>The publisher confirmed that the link may show the whole management group.</summary>
        public bool WholeGroupAcknowledged { get; set; }
        public string Note { get; set; } = "";
        public string CreatedUtc { get; set; } = "";
        public string UpdatedUtc { get; set; } = "";

        public List<string> AudienceEntries { get { return ShareRules.Split(AudienceList); } }
        public List<string> ScopeGroupIdList { get { return ShareRules.Split(ScopeGroupIds); } }
        /// <summary>A fresh list each time: callers may add to it.</summary>
        public List<string> PublisherPrincipalList { get { return ShareRules.Split(PublisherPrincipals); } }

        public bool HasToken { get { return !string.IsNullOrEmpty(Token); } }

        public bool IsExpired
        {
            get { var t = Db.Parse(ExpiresUtc); return t.HasValue && t.Value <= DateTime.UtcNow; }
        }

        /// <summary>Active and not expired.</summary>
        public bool IsOpen { get { return Status == "active" && !IsExpired; } }

        /// <summary>The link below the site root: s/{slug}, followed by /{token} for a link audience.</summary>
        public string Path { get { return "s/" + Slug + (HasToken ? "/" + Token : ""); } }
    }
}
