using System.Diagnostics;

namespace SelveNor
{
    /// <summary>
    /// Facts about the current process, read once.
    /// </summary>
    public sealed class ProcessInfoCache
    {
        private static readonly Lazy<ProcessInfoCache> current = new Lazy<ProcessInfoCache>(() => new ProcessInfoCache());

        private ProcessInfoCache()
        {
            using (Process process = Process.GetCurrentProcess())
            {
                SessionId = process.SessionId;
            }
        }

        public static ProcessInfoCache Current => current.Value;

        /// <summary>The Terminal Services session of the process.</summary>
        public int SessionId { get; }
    }
}
