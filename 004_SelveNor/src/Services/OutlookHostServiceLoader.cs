/*
 * Builds and opens a service host for an OutlookHostService, and records the running executable's
 * path in the per-user registry. CreateHost must run before Open, which uses the host it stores;
 * Dispose releases that host. RegisterPathToHostApplication acts only inside a process named
 * OUTLOOK.
 */
using SelveNor.Settings;
using SelveNor.Wcf;
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace SelveNor.Services
{
    internal sealed class OutlookHostServiceLoader : IDisposable
    {
        IServiceHost outlookServiceHost;
        private readonly SharedSettings _settings;

        public void Dispose() => Utils.SafeDispose(outlookServiceHost);
        public void Open() => outlookServiceHost.Open();
        public OutlookHostServiceLoader(SharedSettings settings) => _settings = settings;

        public void CreateHost(OutlookHostService wcfHostService) =>
            outlookServiceHost = UploaderServiceFactory.CreateServiceHost<IOutlookHostService>(
                wcfHostService, new DefaultWcfUploaderConnectionParameters(nameof(OutlookHostService), _settings));
        
        /// <summary>
        /// An IOException during the check counts as a missing file, so the stored path gets
        /// replaced.
        /// </summary>
        static bool CheckFileExists(string filePath)
        {
            try
            {
                return File.Exists(filePath);
            }
            catch (IOException)
            {
                return false;
            }
        }

        public void RegisterPathToHostApplication()
        {
            using var currentProcess = Process.GetCurrentProcess();

            // Ordinal, case-sensitive comparison: only a process named exactly OUTLOOK continues.
            if (!string.Equals(currentProcess.ProcessName, "OUTLOOK")) return;
            
            string filePath = currentProcess.MainModule?.FileName;
            
            if (string.IsNullOrEmpty(filePath)) return;
            
            var currentUser = Registry.CurrentUser;

            // Opens the key writable, creating it when absent.
            using var rootKey = currentUser.OpenSubKey(@"Software\SelveNor", true) ?? currentUser.CreateSubKey(@"Software\SelveNor");

            // The stored path is kept if it equals this executable ignoring case, or still names
            // an existing file, e.g. an existing C:\A\x.exe stays even when this process runs from
            // C:\B.
            if (rootKey.GetValue("OutlookLaunchPath") is string existingPath &&
                (string.Equals(filePath, existingPath, StringComparison.OrdinalIgnoreCase) ||
                 (!string.IsNullOrEmpty(existingPath) && CheckFileExists(existingPath))))
            {
                return;
            }
            
            rootKey.SetValue("OutlookLaunchPath", filePath);
        }
    }
}
