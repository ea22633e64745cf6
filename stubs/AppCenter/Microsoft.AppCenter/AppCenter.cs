// Stand-in for the Visual Studio App Center SDK's AppCenter, Analytics, Crashes and Push classes,
// which no registry here serves. Nothing is sent anywhere: Start records the services it is given,
// and a tracked error is written to the trace listeners once Crashes has been started.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        private static readonly List<Type> _services = new List<Type>();

        public static bool Configured { get; private set; }

        public static void Start(string appSecret, params Type[] services)
        {
            Configured = true;
            _services.AddRange(services.Except(_services).ToList());
        }

        internal static bool IsStarted(Type service) => _services.Contains(service);
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            if (!AppCenter.IsStarted(typeof(Crashes)))
                return;

            var details = properties == null ? string.Empty : " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value));
            Trace.TraceError("App Center error:" + details + Environment.NewLine + exception);
        }
    }
}

namespace Microsoft.AppCenter.Push
{
    public class PushNotificationReceivedEventArgs : EventArgs
    {
    }

    public static class Push
    {
        public static event EventHandler<PushNotificationReceivedEventArgs> PushNotificationReceived;
    }
}
