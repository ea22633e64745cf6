using System;
using Pulse.Data;

namespace Pulse.Web.Models
{
    /// <summary>The wire shape of one performance series; target is the object's name where the page shows it.</summary>
    public class PerfSeriesVm
    {
        public long id;
        public string objectId, objectName, counter, instance, label, target, lastSample, lastFetched;
        public double? lastValue;
        public bool pinned;

        public static PerfSeriesVm From(PerfSeries s)
        {
            // A non-empty DisplaySuffix replaces InstanceName. The label gets parentheses only
            // when there is an instance, so counter "Reads/sec" with instance "C:" gives
            // "Reads/sec (C:)", and with no instance gives "Reads/sec".
            var instance = !string.IsNullOrEmpty(s.DisplaySuffix) ? s.DisplaySuffix : s.InstanceName;
            return new PerfSeriesVm
            {
                id = s.Id, objectId = s.ObjectId, objectName = s.ObjectName, counter = s.CounterName, instance = instance,
                label = s.CounterName + (string.IsNullOrEmpty(instance) ? "" : " (" + instance + ")"),
                target = s.ObjectId, lastSample = Db.Fmt(s.LastSampleUtc), lastFetched = Db.Fmt(s.LastFetchedUtc),
                lastValue = s.LastValue, pinned = s.Pinned
            };
        }
    }
}
