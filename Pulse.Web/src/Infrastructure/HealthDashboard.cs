/*
 * Builds the built-in dashboard layouts as lists of card dictionaries. Each card gets an id, a
 * widget type, a width on the 12-wide grid, a title and type-specific settings, all put together
 * by Card. DefaultLayout and AlertsDefaultLayout return the live lists, while the two JSON methods
 * serialize theirs through PulseJson. ValidLayoutJson checks that a stored layout string parses as
 * a non-empty list and returns it unchanged, or null otherwise. DashboardTemplate carries a named
 * starter layout with its own card list.
 */
using System.Collections.Generic;
using Pulse.Data;

namespace Pulse.Web.Infrastructure
{
  /// <summary>The default Health Scorecard: a customizable wallboard preloaded with a sensible layout.
  /// Card widths live on a 12-wide grid.</summary>
  public static class HealthDashboard
  {
    public const string LegacyUserPref = "dash.health";

    /// <summary>
    /// Every call builds new dictionaries, so a caller can change the result without touching later
    /// defaults. The widths pair up to full rows: 12, 6+6, 6+6, 12, then 8+4.
    /// </summary>
    public static List<Dictionary<string, object>> DefaultLayout()
    {
      return new List<Dictionary<string, object>>
      {
        Card("h-kpis",      "kpis",          12, "Overview", new Dictionary<string, object>()),
        Card("h-now",       "attention-now",  6, "Needs attention now", new Dictionary<string, object>{ { "limit", 9 } }),
        Card("h-volume",    "alert-volume",   6, "Alerts raised · 24h", new Dictionary<string, object>{ { "hours", 24 } }),
        Card("h-owners",    "alert-bars",     6, "Open alerts by owner", new Dictionary<string, object>{ { "by", "owner" }, { "limit", 7 } }),
        Card("h-noisycomp", "alert-bars",     6, "Noisiest objects", new Dictionary<string, object>{ { "by", "computer" }, { "limit", 8 } }),
        Card("h-ribbon",    "ribbon",        12, "Computer state", new Dictionary<string, object>{ { "kind", "computer,unix" }, { "limit", 500 } }),
        Card("h-infra",     "infra-tiles",    8, "Infrastructure", new Dictionary<string, object>{ { "show", "all" } }),
        Card("h-maint",     "maintenance",    4, "In maintenance", new Dictionary<string, object>{ { "limit", 8 } })
      };
    }

    /// <summary>The v3.14 default layout, as JSON.</summary>
    public static string Default314LayoutJson()
    {
      // The widths pair up to full grid rows here as well: 12, 6+6, 8+4, 6+6.
      return PulseJson.Serialize(new List<Dictionary<string, object>>
      {
        Card("h-attention", "attention",    12, "Status", new Dictionary<string, object>{ { "showStats", true } }),
        Card("h-unhealthy", "unhealthy",     6, "Unhealthy right now",      new Dictionary<string, object>{ { "kind", "computer,unix,da" }, { "limit", 10 } }),
        Card("h-degraded",  "state-changes", 6, "Recent degradations",      new Dictionary<string, object>{ { "limit", 10 } }),
        Card("h-infra",     "infra-tiles",   8, "Infrastructure",           new Dictionary<string, object>{ { "show", "all" } }),
        Card("h-maint",     "maintenance",   4, "In maintenance",           new Dictionary<string, object>{ { "limit", 8 } }),
        Card("h-volume",    "alert-volume",  6, "Alert volume · 24h",       new Dictionary<string, object>{ { "hours", 24 } }),
        Card("h-noisy",     "top-noisy",     6, "Noisiest rules · 24h",     new Dictionary<string, object>{ { "limit", 8 }, { "hours", 24 } })
      });
    }

    /// <summary>The pre-3.14 default layout, as JSON.</summary>
    public static string LegacyDefaultLayoutJson()
    {
      // The widths pair up as 12, 8+4, 8+4, 6+6.
      return PulseJson.Serialize(new List<Dictionary<string, object>>
      {
        Card("h-attention", "attention",    12, "Status", new Dictionary<string, object>{ { "showStats", true } }),
        Card("h-top",       "alert-list",    8, "What needs attention", new Dictionary<string, object>{ { "limit", 8 }, { "sev", "2,1" } }),
        Card("h-unhealthy", "unhealthy",     4, "Unhealthy right now", new Dictionary<string, object>{ { "limit", 12 } }),
        Card("h-infra",     "infra-tiles",   8, "Infrastructure", new Dictionary<string, object>{ { "show", "all" } }),
        Card("h-volume",    "alert-volume",  4, "Alert volume · 24h", new Dictionary<string, object>{ { "hours", 24 } }),
        Card("h-degraded",  "state-changes", 6, "Recent degradations", new Dictionary<string, object>{ { "limit", 10 } }),
        Card("h-maint",     "maintenance",   6, "In maintenance", new Dictionary<string, object>{ { "limit", 8 } })
      });
    }

    /// <summary>The default Alerts workspace: a single full-width alert list.</summary>
    public static List<Dictionary<string, object>> AlertsDefaultLayout()
    {
      // An empty "columns" string is stored as a value in its own right, alongside the other list
      // settings.
      return new List<Dictionary<string, object>>
      {
        Card("alerts", "alerts", 12, "Alerts", new Dictionary<string, object>{
          { "height", "auto" }, { "pageSize", 200 }, { "sev", "2,1" }, { "state", "open" },
          { "group", "sev" }, { "sort", "score" }, { "columns", "" } })
      };
    }

    /// <summary>
    /// The caller must pass a non-null extra dictionary, because the foreach below would throw a
    /// NullReferenceException on null.
    /// </summary>
    static Dictionary<string, object> Card(string id, string type, int w, string title, Dictionary<string, object> extra)
    {
      var c = new Dictionary<string, object> { { "id", id }, { "type", type }, { "w", w }, { "title", title } };
      // The extra entries are copied after the base keys, so an extra key with the same name wins.
      // For example, an extra "w" of 4 would replace the width passed in.
      foreach (var kv in extra) c[kv.Key] = kv.Value;
      return c;
    }

    /// <summary>
    /// This returns the input string itself, not a re-serialized copy, so the stored formatting is
    /// kept.
    /// </summary>
    public static string ValidLayoutJson(string json)
    {
      if (string.IsNullOrWhiteSpace(json)) return null;
      // Any parse failure is caught here and turned into null instead of reaching the caller.
      try
      {
        // Input that PulseJson doesn't return as an IList becomes null through the as cast and is
        // rejected.
        var parsed = PulseJson.Deserialize<object>(json) as System.Collections.IList;
        // An empty array such as "[]" parses fine but has Count 0, so it is treated as invalid as
        // well.
        return parsed != null && parsed.Count > 0 ? json : null;
      }
      catch { return null; }
    }
  }

  /// <summary>A named starter layout for the Dashboards dropdown.</summary>
  public sealed class DashboardTemplate
  {
    public string Key = "";
    public string Name = "";
    public string Icon = "";
    public string Desc = "";
    public bool OperatorOnly;
    /// <summary>
    /// This field starts as null, unlike the string fields, which start as empty strings.
    /// </summary>
    public string[] DetectMpPrefixes;
    /// <summary>
    /// Cards starts as an empty list, so a template can be filled by adding cards without creating
    /// the list first.
    /// </summary>
    public List<Dictionary<string, object>> Cards = new List<Dictionary<string, object>>();
  }
}
