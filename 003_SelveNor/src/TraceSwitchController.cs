using System.Diagnostics;

namespace SelveNor
{
    /// <summary>
    /// Sets the level of the trace switches of the services: verbose logging (policy VerboseLogging) raises them to Verbose.
    /// </summary>
    internal static class TraceSwitchController
    {
        public static void Configure(TraceSwitch traceSwitch)
        {
            if (traceSwitch != null && Utils.VerboseLoggingEnabled)
            {
                traceSwitch.Level = TraceLevel.Verbose;
            }
        }
    }
}
