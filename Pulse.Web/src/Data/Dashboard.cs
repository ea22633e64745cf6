using System;

namespace Pulse.Data
{
    /// <summary>A dashboard: a named card layout owned by one user, optionally shared with every signed-in user (table Dashboards).</summary>
    public partial class Dashboard
    {
        public long Id { get; set; }
        public string Owner { get; set; } = "";
        public string Name { get; set; } = "";
        public string Icon { get; set; } = "";
        /// <summary>"" for a custom dashboard; "health", "alerts" or "mp-&lt;template&gt;" for a built-in one.</summary>
        public string Kind { get; set; } = "";
        public bool IsShared { get; set; }
        public string LayoutJson { get; set; } = "[]";
        public string VarsJson { get; set; } = "";
        /// <summary>Raised on every layout save, so caches keyed on it miss a changed board.</summary>
        public long LayoutVersion { get; set; }
        public DateTime? UpdatedUtc { get; set; }
    }

    /// <summary>A saved alerts or objects view: a named filter, owned by one user, optionally shared (table SavedViews).</summary>
    public partial class SavedView
    {
        public long Id { get; set; }
        public string Owner { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>The page that owns the view: "alerts" or "objects".</summary>
        public string Page { get; set; } = "alerts";
        public string QueryJson { get; set; } = "{}";
        public string ColumnsJson { get; set; } = "";
        public string Description { get; set; } = "";
        public string Folder { get; set; } = "";
        public string GroupId { get; set; } = "";
        public string GroupName { get; set; } = "";
        /// <summary>The dashboard an alerts view belongs to, or 0.</summary>
        public int DashboardId { get; set; }
        public bool IsShared { get; set; }
        public DateTime? CreatedUtc { get; set; }
        public DateTime? UpdatedUtc { get; set; }
    }
}
