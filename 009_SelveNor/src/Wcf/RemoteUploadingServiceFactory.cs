/*
 * Connects to the local transfer agent over WCF, launching the agent process when no running agent
 * answers, and keeps a background ping on the connected service. AttachToUploadingService lets one
 * caller through at a time with a flag. AttachToUploadingServiceInner then cycles through attach
 * attempts and process launches until it gets a service, passes the connect deadline or meets a
 * final failure. The agent executable comes from registry values under several hives and views, or
 * from walking up from the application folder. StartPolling runs a thread that pings the last
 * attached service and is woken early whenever that service changes; Dispose wakes the thread and
 * stops it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using SelveNor.Properties;
using SelveNor.Services;
using SelveNor.Settings;
using SettingsHelper = SelveNor.Settings.SettingsHelper;
using LocalMessages = SelveNor.Properties.Resources;
#pragma warning disable 1591

namespace SelveNor.Wcf {
  public class RemoteUploadingServiceFactory : IDisposable {
    public bool StartServiceSilently { get; set; } = true;
    public TimeSpan ConnectTimeout { get; set; } = Properties.Settings.Default.WcfUploaderConnectTimeout;

    /// <summary>
    /// Seconds between attach retries, and the step used while another attach is busy. Policy
    /// settings read in the constructor can override this and the ping interval below.
    /// </summary>
    private readonly int sleepUntilSecondsDelay = 2;
    /// <summary>
    /// Interval of the idle ping loop; setting the event cuts it short.
    /// </summary>
    private readonly int pollingThreadSleepSeconds = 30;

    private readonly ISettingsLoader _settingsLoader;

    public RemoteUploadingServiceFactory(ISettingsLoader settingsLoader) {
      if (settingsLoader == null) throw new ArgumentNullException("settingsLoader");

      _settingsLoader = settingsLoader;

      // A missing policy value (null) keeps the field's default.
      sleepUntilSecondsDelay = SettingsHelper.GetIntPolicySetting(_settingsLoader.Settings, "RemoteUploadingServiceFactory.sleepUntilSecondsDelay") ?? sleepUntilSecondsDelay;
      pollingThreadSleepSeconds = SettingsHelper.GetIntPolicySetting(_settingsLoader.Settings, "RemoteUploadingServiceFactory.pollingThreadSleepSeconds") ?? pollingThreadSleepSeconds;
    }

    #region Private Methods

    /// <summary>
    /// Makes one connection attempt per call and sets FinalAttempt when retrying can no longer
    /// help: either there is no class factory, or the agent version is incompatible.
    /// </summary>
    private class AttemptAttachHelper {
      private IUploaderService checkSvc;

      public bool FinalAttempt { get; private set; }

      /// <summary>
      /// Connects, pings, then exchanges version information. An unreachable endpoint gives false,
      /// and an incompatible version throws TransparentException, which AttemptAttach turns into a
      /// final failure.
      /// </summary>
      private bool AttemptAttachInner(IClassFactory cf) {
        try {
          var cp = cf.CreatePolicy<ConnectUploaderServiceFactory>();
          Utils.TraceInformation("Trying to connect to the transfer agent");
          checkSvc = cp.CreateService();
          checkSvc.Ping();
          Utils.TraceInformation("Transfer agent discovered and connected to");
          var appVersionInformation = Utils.EnvironmentInfo?.AppVersionInformation;
          var version = checkSvc.VerifyVersion(Utils.EnvironmentInfo.AppVersion.ToString(), appVersionInformation);
          if (!cf.CreatePolicy<IVersionCompatibilityChecker>().IsCompatible(Utils.EnvironmentInfo, version, AppModule.UploadingOutlook))
            throw new TransparentException(Utils.Format(Utils.Messages.IncompatibleWindowsAgentVersion, version));
          return true;
        }
        catch (EndpointNotFoundException) {
          Trace.TraceInformation("Transfer agent is not reachable");
        }
        return false;
      }

      public IUploaderService AttemptAttach() {
        var cf = ClassFactory.Instance;
        if (cf == null) {
          FinalAttempt = true;
          return null;
        }

        try {
          var success = false;
          // Only a TransparentException ends retries; any other error caught here leaves success
          // false, so the caller may try again.
          var ex = Utils.ExecuteAndReturnError(() => success = AttemptAttachInner(cf), true);
          if (ex != null) {
            if (ex is TransparentException) {
              FinalAttempt = true;
              throw ex;
            }
          }

          if (success) {
            // Clearing the field before the finally block keeps the returned service from being
            // disposed. On failure, the finally block disposes any half-made service.
            var res = checkSvc;
            checkSvc = null;
            return res;
          }

          return null;
        }
        finally {
          Utils.SafeDispose(checkSvc as IDisposable);
        }
      }
    }

    /// <summary>
    /// Tries the configured shell-execute mode first. On a Win32Exception with this exact HResult
    /// it retries with the opposite mode, and if that also fails it shows an error and rethrows the
    /// first exception. A Win32Exception with any other HResult is rethrown unchanged.
    /// </summary>
    private bool TryStartNewProcess(string path, DateTime dtNext) {
      var useShellExecute = SettingsHelper.GetBoolPolicySetting(_settingsLoader.Settings, "StartAgentWithShellExecute") ?? false;
      try {
        return TryStartNewProcess(path, dtNext, useShellExecute);
      }
      catch (Win32Exception ex) {
        if (ex.HResult == unchecked((int)0x80004005)) {
          try {
            return TryStartNewProcess(path, dtNext, !useShellExecute);
          }
          catch (Win32Exception) {
            BasicFormUtils.ShowError(
              new ShowErrorArgs
              {
                Message = Utils.Format(LocalMessages.UnableToStartWindowsAgent, path)
              });
          }
        }
        throw;
      }
    }

    /// <summary>
    /// Returns true only if a process was started and reached input idle; /silent is added when
    /// StartServiceSilently is set.
    /// </summary>
    private bool TryStartNewProcess(string path, DateTime dtNext, bool useShellExecute) {
      var arguments = StartServiceSilently ? "/silent /byRequest" : "/byRequest";
      Utils.TraceInformation("Launching \"" + path + "\" " + arguments);
      using (var p = Process.Start(new ProcessStartInfo
      {
        UseShellExecute = useShellExecute,
        FileName = path,
        Arguments = arguments
      })) {
        if (p != null)
          return Utils.ExecuteAndLogError(() => WaitForProcessIdle(p, dtNext), false);
      }
      return false;
    }

    /// <summary>
    /// The idle wait is the time left until dtNext, clamped to 1–2 seconds. For example, 5 s left
    /// gives 2000 ms, and a deadline already passed gives 1000 ms.
    /// </summary>
    private static bool WaitForProcessIdle(Process p, DateTime dtNext) {
      Utils.TraceInformation("Agent process started successfully");
      p.Refresh();
      if (!p.HasExited) {
        if (p.WaitForInputIdle(Math.Max(1000, Math.Min((int)dtNext.Subtract(DateTime.Now).TotalMilliseconds, 2000))))
          return true;
      }
      return false;
    }

    /// <summary>
    /// When set, replaces the Thread.Sleep based wait used between retries.
    /// </summary>
    public Action<DateTime> WaitUntilDelegate { get; set; }

    private void SleepUntil(DateTime sleepUntil) {
      var diff = sleepUntil.Subtract(DateTime.Now);
      if (diff > TimeSpan.Zero)
        Thread.Sleep(diff);
    }

    /// <summary>
    /// Yields base keys in search order: current user in the OS's native view, then current user in
    /// the 32-bit view when a 32-bit process runs on a 64-bit OS, then local machine 32-bit and
    /// 64-bit views. Each key is disposed once the caller advances, so the caller must use it
    /// before moving on.
    /// </summary>
    private static IEnumerable<Tuple<RegistryKey, string>> RootKeys() {
      var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
      using (var key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)) {
        yield return Tuple.Create(key, $"HKCU-{view}");
      }
      if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess) {
        using (var key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32)) {
          yield return Tuple.Create(key, $"HKCU-{RegistryView.Registry32}");
        }
      }
      using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) {
        yield return Tuple.Create(key, $"HKLM-{RegistryView.Registry32}");
      }
      using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
        yield return Tuple.Create(key, $"HKLM-{RegistryView.Registry64}");
      }
    }

    /// <summary>
    /// Returns the first value under the plug-in key that names an existing file. Empty, missing or
    /// inaccessible paths are logged and the search moves to the next root; the result is null when
    /// no root yields one.
    /// </summary>
    private static string GetPathFromRegistry(string executableName) {
      string path = null;
      foreach (var key in RootKeys()) {
        using (var subKey = key.Item1.OpenSubKey(@"Software\SelveNor\SelveNor OutlookPlugin v3", false)) {
          if (subKey != null) {
            path = subKey.GetValue(executableName) as string;
            try {
              if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
                Utils.TraceError(string.Format("File '{0}' specified under {1} does not exist", path, key.Item2));
                path = null;
              }
            }
            catch (IOException ex) {
              Utils.TraceError(string.Format("File '{0}' specified under {1} cannot be accessed: {2}", path, key.Item2, ex.Message));
              path = null;
            }
          }
        }
        if (!string.IsNullOrEmpty(path)) break;
      }
      return path;
    }

    /// <summary>
    /// Search order: the explicit CliPath value, then the newest CLI in the agent's folder and its
    /// subfolders, then the newest one under the application's base directory.
    /// </summary>
    public static string GetCLIPath() {
      var fileName = GetPathFromRegistry("CliPath");
      if (!string.IsNullOrEmpty(fileName)) return fileName;
      var agentPath = GetPathFromRegistry("AgentPath");
      if (!string.IsNullOrEmpty(agentPath)) {
        var path = GetLatestVersionInPath(Path.GetDirectoryName(agentPath));
        if (!string.IsNullOrEmpty(path))
          return path;
      }

      return GetLatestVersionInPath(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory));
    }

    /// <summary>
    /// Prefers the highest parsed version with major 1 or more, so SelveNorCLI.2.1.0.exe beats
    /// SelveNorCLI.1.9.9.exe. If no file qualifies, it falls back to the most recently created
    /// match, and it returns null when nothing matches.
    /// </summary>
    private static string GetLatestVersionInPath(string basePath) {
      var dir = new DirectoryInfo(basePath);
      var files = dir.GetFiles("SelveNorCLI.*.exe", SearchOption.AllDirectories);
      var fi = files.Select(v => Tuple.Create(v, GetVersionNumber(v.Name)))
        .Where(t => t.Item2.Major >= 1)
        .OrderByDescending(t => t.Item2)
        .Select(t => t.Item1)
        .FirstOrDefault();
      if (fi == null) {
        fi = files.OrderByDescending(c => c.CreationTimeUtc)
          .FirstOrDefault();
      }

      return fi?.FullName;
    }

    private static Version GetVersionNumber(string fileName) {
      // The version must end the name. "SelveNorCLI.2.1.0" gives 2.1.0. A name without a version
      // gives 0.0, which the Major >= 1 filter drops.
      var m = Regex.Match(Path.GetFileNameWithoutExtension(fileName), @"\d+\.\d+\.\d+(\.\d+)?$");
      if (!m.Success) return new Version(0, 0);
      return Version.Parse(m.Value);
    }

    private DateTime GetSleepUntil() {
      return DateTime.Now.AddSeconds(sleepUntilSecondsDelay);
    }

    private void PerformWait(DateTime until) {
      (WaitUntilDelegate ?? SleepUntil)(until);
    }

    private static bool IsChannelClosedException(Exception ex) {
      return ex is ObjectDisposedException;
    }

    private static bool NeedLogException(Exception ex) {
      return !IsChannelClosedException(ex);
    }

    /// <summary>
    /// Runs until pollingThread is cleared. errCount counts consecutive ping failures of the
    /// current service and resets when the service changes, is null, or answers.
    /// </summary>
    private void StartPollingThread() {
      var errCount = 0;
      var lastSvc = lastKnownService;
      while (pollingThread != null) {
        var svc = lastKnownService;
        if (svc == null) {
          errCount = 0;
        }
        else {
          if (!ReferenceEquals(lastSvc, svc)) {
            lastSvc = svc;
            errCount = 0;
          }

          // The predicate is true only when exactly one failure came before this ping, and never
          // for a disposed channel.
          var ex = Utils.ExecuteAndReturnError(svc.Ping, error => errCount == 1 && NeedLogException(error));

          if (ex != null) {
            // A disposed channel means the service is gone, so it is forgotten and pings stop
            // until the next attach.
            if (IsChannelClosedException(ex)) {
              lastKnownService = null;
              errCount = 0;
            }
            else {
              errCount++;
            }
          }
          else {
            errCount = 0;
          }
        }

        // Copied to a local because Dispose may null the field; once it is null the loop no longer
        // waits.
        var wh = this.wh;
        wh?.WaitOne(TimeSpan.FromSeconds(pollingThreadSleepSeconds));
      }
    }
    #endregion

    /// <summary>
    /// Creates the wake event and the background thread only once; later calls leave an existing
    /// thread alone.
    /// </summary>
    public void StartPolling() {
      if (wh == null) wh = new AutoResetEvent(false);
      if (pollingThread == null) {
        pollingThread = new Thread(() => {
          Utils.ExecuteAndLogError(StartPollingThread);
        }) {IsBackground = true};
        pollingThread.Start();
      }
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Wakes the polling thread and gives it 500 ms, disposes and clears the event, then aborts and
    /// clears the thread. Clearing the thread field also ends the loop's condition.
    /// </summary>
    protected virtual void Dispose(bool isDisposing) {
      if (isDisposing) {
        var wh = this.wh;
        if (wh != null) {
          wh.Set();
          Thread.Sleep(500);
        }

        if (wh != null) {
          wh.Dispose();
          this.wh = null;
        }

        var th = pollingThread;
        if (th != null) {
          Utils.ExecuteAndLogError(th.Abort);
          pollingThread = null;
        }
      }
    }

    #region Attaching and waking the service up
    /// <summary>
    /// Set while an attach runs; other callers of AttachToUploadingService wait in
    /// sleepUntilSecondsDelay steps until it clears.
    /// </summary>
    private bool inUploading;
    /// <summary>
    /// Volatile because the polling thread reads this field and may reset it to null on a closed
    /// channel.
    /// </summary>
    private volatile IUploaderService lastKnownService;

    /// <summary>Whether the service is the one the polling pings (its owner keeps it open).</summary>
    public bool IsLastKnownService(IUploaderService service) => ReferenceEquals(lastKnownService, service);
    private Thread pollingThread;
    private AutoResetEvent wh;

    /// <summary>
    /// A newly obtained service is stored and the event is set so the polling thread pings it at
    /// once. The field is returned, and it may be null.
    /// </summary>
    public IUploaderService AttachToUploadingService() {
      while (inUploading) {
        PerformWait(GetSleepUntil());
      }

      try {
        inUploading = true;
        var res = AttachToUploadingServiceInner();

        if (!ReferenceEquals(lastKnownService, res)) {
          lastKnownService = res;

          Utils.ExecuteAndLogError(() => wh?.Set());
        }

        return lastKnownService;
      }
      finally {
        inUploading = false;
      }
    }

    /// <summary>
    /// Runs a five-step cycle until it gets a service, the ConnectTimeout deadline passes, or the
    /// helper marks a final attempt; a timeout of zero or less means no deadline. Step 0 attaches
    /// to a running agent, step 1 launches the agent at the registry AgentPath, step 2 attaches,
    /// step 3 launches the agent found beside the application or up to two folders above it, and
    /// step 4 attaches. After that the count wraps to 0.
    /// </summary>
    private IUploaderService AttachToUploadingServiceInner() {
      var timeSpan = ConnectTimeout;
      if (ConnectTimeout > TimeSpan.Zero) {
        Utils.TraceInformation(Utils.Format("{1}: Will try to create uploader service for {0} seconds", timeSpan.TotalSeconds, DateTime.Now));
      }

      var attempt = timeSpan > TimeSpan.Zero ? DateTime.Now.Add(timeSpan) : DateTime.MaxValue;
      var count = 0;

      var freshAttempt = new AttemptAttachHelper();
      var firstAttempt = true;
      Exception exception = null;

      // firstAttempt forces a pass even after the deadline. It stays true until a pass actually
      // tries to attach, and the wrap-around sets it again, so each new cycle reaches at least
      // step 0.
      while (firstAttempt || (DateTime.Now < attempt && !freshAttempt.FinalAttempt)) {
        try {
          Utils.TraceVerbose(string.Format(CultureInfo.InvariantCulture, "Attempt to connect #{0}", count));
          string path = null;
          var needAgentAttempt = false;
          switch (count) {
            case 0:
              needAgentAttempt = true;
              break;
            case 1:
              path = GetPathFromRegistry("AgentPath");
              break;
            case 2:
              needAgentAttempt = true;
              break;
            case 3:
              var basePath = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
              // Checks the base directory, then its parent, then its grandparent.
              for (var i = 0; i < 3; i++) {
                path = Path.Combine(basePath, Path.Combine("SelveNor Windows Agent", "SelveNor.Windows.AgentV3.exe"));
                if (!Utils.ExecuteAndLogError(() => File.Exists(path), false)) {
                  Utils.TraceInformation("Agent executable NOT found at '" + path + "'");
                  path = null;
                }
                else {
                  Utils.TraceInformation("Agent executable found at '" + path + "'");
                  break;
                }
                basePath = Path.GetDirectoryName(basePath);
              }
              break;
            case 4:
              needAgentAttempt = true;
              break;
            default:
              count = -1;
              firstAttempt = true;
              break;
          }
          count++;
          // Each pass waits until sleepUntilSecondsDelay from now, capped at the deadline. For
          // example, with a 2 s delay and 1 s of timeout left, the wait ends at the deadline.
          var sleepUntil = GetSleepUntil();
          if (sleepUntil > attempt)
            sleepUntil = attempt;
          // A launch step tries to attach only when a path was found and the process reached input
          // idle.
          if (!needAgentAttempt && !string.IsNullOrEmpty(path) && TryStartNewProcess(path, sleepUntil)) {
            needAgentAttempt = true;
          }

          if (needAgentAttempt) {
            // Two attach tries per pass. Both waits target the same instant, so with the default
            // wait the second one returns at once if that instant has passed.
            for (int i = 0; i < 2; i++) {
              var svc = freshAttempt.AttemptAttach();
              if (svc != null)
                return svc;

              PerformWait(sleepUntil);
            }

            firstAttempt = false;
          }
        }
        catch (Exception ex) {
          // Without a class factory instance, the error is dropped and null is returned. Otherwise
          // the loop stops, and the error is rethrown after the failure is logged.
          if (!ClassFactory.HasInstance)
            return null;

          Utils.Trace(ex);
          exception = ex;
          break;
        }
      }

      Utils.TraceError(Utils.Format("{1}: Unable to start uploader service for {0} seconds.", timeSpan.TotalSeconds, DateTime.Now));
      if (exception != null)
        throw exception;
      return null;
    }

    #endregion
  }
}
