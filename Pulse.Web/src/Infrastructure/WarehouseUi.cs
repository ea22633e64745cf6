using System;
using Pulse.Data;

namespace Pulse.Web.Infrastructure
{
  /// <summary>The UI-side view of the optional Performance Warehouse: whether it actually feeds charts right now.</summary>
  public static class WarehouseUi
  {
    /// <summary>Whether the warehouse has been configured.</summary>
    public static bool Configured { get { return PerfStitch.WarehouseConfigured(); } }

    /// <summary>The last warehouse error, only meaningful once configured; empty otherwise.</summary>
    public static string Error { get { return Configured ? (SettingsRepository.Get("Warehouse.LastError", "") ?? "") : ""; } }

    /// <summary>True only when the warehouse is configured, reports no error and has recorded a successful sweep in the last day.</summary>
    public static bool Enabled
    {
      get
      {
        // A recorded error disables the warehouse even if a recent sweep succeeded.
        if (!Configured || Error.Length > 0) return false;
        // A missing or unparseable timestamp gives no value, which counts as not enabled.
        var ok = Db.Parse(SettingsRepository.Get("Warehouse.LastOkUtc", ""));
        // A sweep 23 hours old still counts; one 25 hours old does not.
        return ok.HasValue && DateTime.UtcNow - ok.Value < TimeSpan.FromHours(24);
      }
    }
  }
}
