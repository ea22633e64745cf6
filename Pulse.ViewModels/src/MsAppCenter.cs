using System;
using Microsoft.AppCenter.Crashes;

namespace Pulse
{
    /// <summary>
    /// Reports a handled error to App Center.
    /// </summary>
    public static class MsAppCenter
    {
        public static void TrackError(Exception exception)
        {
            Crashes.TrackError(exception);
        }
    }
}
