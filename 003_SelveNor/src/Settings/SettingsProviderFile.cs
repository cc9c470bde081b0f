/*
 * Keeps one SharedSettings object that is read from and written to an XML file in a resolved data
 * folder, and hands out the shared-data provider chosen by policy. CurrentSettings loads lazily
 * and reloads whenever the file's last write time differs from LastModifiedUtc, which both loading
 * and saving record. Each load passes through InitializeSettings, which binds the instance to the
 * worker's value provider, restores the last stored server response, applies policies and raises
 * Saved. Data folders come from values in the worker's value provider, with an application-data
 * fallback, and are resolved once per instance. Saves go through a process-wide lock with retries
 * and then become the current instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using SelveNor.HttpHelpers;
using SelveNor.Settings.ValueProviders;
using SelveNor.Windows;

namespace SelveNor.Settings
{
    public class SettingsProviderFile : ISettingsProvider, ISettingsNoSave, IDisposable
    {
        /// <summary>
        /// Built once for SharedSettings and reused by every load and save in the process.
        /// </summary>
        private static readonly XmlSerializer Ser = new XmlSerializer (typeof (SharedSettings));
        /// <summary>
        /// Its ValueProvider supplies the folder settings and receives the restored server response
        /// provider.
        /// </summary>
        readonly SettingsProviderWorker _worker;

        public SettingsProviderFile (SettingsProviderWorker settingsProviderWorker, IClassFactory classFactory)
        {
            _worker = settingsProviderWorker;
            this.classFactory = classFactory;
        }

        public ISettingsProviderWorker SettingsWorker
        {
            get { return _worker; }
        }

        readonly IClassFactory classFactory;

        public string FileSettingsPath
        {
            get { return Path.Combine (DataFolder, FileSettingsName); }
        }

        /// <summary>
        /// Joined to DataFolder to form FileSettingsPath, so the settings file's location follows
        /// DataFolder, not SharedDataFolder.
        /// </summary>
        public const string FileSettingsName = "liquid.xml";

        /// <summary>
        /// Resolved on the first read of SharedDataFolder and kept until the setter replaces it.
        /// </summary>
        string _sharedDataFolder;
        ISharedDataProvider _provider;


        /// <summary>
        /// Opening with FileShare.ReadWrite lets the read proceed while another handle has the file
        /// open for writing. LastModifiedUtc is recorded only after deserialization succeeds, so a
        /// failed read leaves the old timestamp in place.
        /// </summary>
        SharedSettings LoadInner (FileInfo fileInfo)
        {
            using (var fileStream = fileInfo.Open (FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                var settings = (SharedSettings)Ser.Deserialize (fileStream);
                LastModifiedUtc = fileInfo.LastWriteTimeUtc;
                return settings;
            }
        }

        /// <summary>
        /// Returns null when the file does not exist or cannot be read. An IOException, for example
        /// a lock held by a writer, is retried after 100 ms. Attempts run at retryCount 0, 1 and 2,
        /// and the attempt at 3 is the last, so there are four tries in all before null. Any other
        /// exception, such as malformed XML, is traced and ends the loop at once with null.
        /// </summary>
        SharedSettings LoadFromFile ()
        {
            var fileInfo = new FileInfo (FileSettingsPath);
            if (fileInfo.Exists) {
                var retryCount= 0;
                while (true) {
                    Exception ex = null;
                    SharedSettings instance = null;

                    // Computed before the attempt so that the fourth try returns its result (null
                    // on another IOException) instead of sleeping again.
                    var lastRetry = retryCount >= 3;
                    try {
                        instance = LoadInner (fileInfo);
                        lastRetry = true;
                    }
                    catch (IOException) {
                        // locked?
                    }
                    catch (Exception e) {
                        ex = e;
                        lastRetry = true;
                    }

                    if (lastRetry) {
                        if (ex != null)
                            Utils.Trace (ex);

                        return instance;
                    }

                    Thread.Sleep (100);
                    retryCount++;
                }
            }

            return null;
        }

        private string RedirectedSharedDataFolder ()
        {
            return ResolveFolderSetting ("SharedDataFolder", null);
        }

        /// <summary>
        /// Looks the key up in the worker's value provider chain. A missing value, a non-string
        /// value or an empty string all yield null, which DataFolderCandidates passes on and
        /// ResolveDataFolder skips. The resolver runs only on a non-empty value.
        /// </summary>
        private string ResolveFolderSetting (string propertyKey, Converter<string, string> resolver)
        {
            var valueResult = _worker.ValueProvider.GetValue (new ValueKey (propertyKey));
            if (valueResult.HasValue) {
                var value = valueResult.Value as string;
                if (!string.IsNullOrEmpty (value))
                {
                    if (resolver == null)
                        return value;

                    return resolver (value);
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike SharedDataFolder, this value has %NAME% tokens expanded by
        /// ResolveEnvironmentalPath, so "%APPDATA%\Data" becomes a real path.
        /// </summary>
        private string RedirectedDataFolder ()
        {
            return ResolveFolderSetting ("DataFolder", ResolveEnvironmentalPath);
        }

        /// <summary>
        /// Selects whether the shared data folder setting is considered before the data folder
        /// setting.
        /// </summary>
        enum DataFolderMode
        {
            NoSharedData,
            IncludeSharedData
        }

        /// <summary>
        /// Each pair holds a candidate path (null when its setting is unset) and whether an
        /// IOException on it must propagate; only the final fallback sets true. Because this is an
        /// iterator, later settings are read only if earlier candidates are skipped.
        /// </summary>
        private IEnumerable<KeyValuePair<string, bool>> DataFolderCandidates (DataFolderMode mode)
        {
            if (mode == DataFolderMode.IncludeSharedData) {
                yield return new KeyValuePair<string, bool> (RedirectedSharedDataFolder (), false);
            }

            yield return new KeyValuePair<string, bool> (RedirectedDataFolder (), false);

            // CommonApplicationData for user not logged in
            var specialFolder = Environment.UserInteractive
                ? Environment.SpecialFolder.ApplicationData
                : Environment.SpecialFolder.CommonApplicationData;

            // Fallback, for example "%APPDATA%\SelveNor" when interactive. Its IO errors propagate
            // because no candidate follows it.
            yield return new KeyValuePair<string, bool> (Path.Combine (Environment.GetFolderPath (specialFolder), "SelveNor"), true);
        }

        #region IDisposable
        /// <summary>
        /// After disposal _provider is null, so a later read of SharedDataProvider builds and opens
        /// a new provider.
        /// </summary>
        public void Dispose ()
        {
            this.Dispose (true);
            GC.SuppressFinalize (this);
        }

        protected virtual void Dispose (bool isDisposing)
        {
            if (isDisposing)
            {
                if (_provider != null)
                {
                    _provider.Dispose ();
                    _provider = null;
                }
            }
        }
        #endregion

        /// <summary>
        /// Built on first read. A type named by the SharedDataProviderClassName policy is tried
        /// first, created through the class factory and opened with SharedDataProviderOpenArg or,
        /// when that is empty, SharedDataFolder; any failure there is traced and falls through.
        /// Otherwise a ZipSharedDataProvider is used when SharedDataFolder names an existing file,
        /// and a FileSystemSharedDataProvider when it does not. Reading policies goes through
        /// CurrentSettings, which may load the settings file first.
        /// </summary>
        public ISharedDataProvider SharedDataProvider {
            get {
                if (_provider == null) {
                    Utils.TraceVerbose ("Using SharedDataProviderClassName to dynamically load ISharedDataProvider");
                    var clrClassName = SettingsHelper.GetStringPolicySetting (CurrentSettings, "SharedDataProviderClassName");
                    if (!string.IsNullOrEmpty (clrClassName)) {
                        // With throwOnError false an unknown name gives null; a type outside
                        // mscorlib and the calling assembly needs an assembly-qualified name.
                        var type = Type.GetType (clrClassName, false);
                        if (type == null) {
                            Utils.TraceVerbose (string.Format (CultureInfo.CurrentCulture, "Failed to load ISharedDataProvider from unknown type {0}", clrClassName));
                        }
                        else {
                            var providerArg = SettingsHelper.GetStringPolicySetting (CurrentSettings, "SharedDataProviderOpenArg");
                            if (string.IsNullOrEmpty (providerArg)) {
                                providerArg = SharedDataFolder;
                            }
                            try {
                                _provider = (ISharedDataProvider)classFactory.CreatePolicy (type);
                                _provider.Open (providerArg);
                            }
                            catch (Exception ex) {
                                // A null _provider means CreatePolicy failed; otherwise Open
                                // failed, and the created instance is dropped so the fallback
                                // below runs.
                                if (_provider == null) {
                                    Utils.TraceError (string.Format (CultureInfo.CurrentCulture, "Failed to load ISharedDataProvider from type {0}", clrClassName));
                                }
                                else {
                                    Utils.TraceError (string.Format (CultureInfo.CurrentCulture, "Failed to open ISharedDataProvider of type {0} with argument {1}", clrClassName, providerArg));
                                    _provider = null;
                                }

                                Utils.Trace (ex);
                            }
                        }
                    }

                    if (_provider == null) {
                        // In shared mode ResolveDataFolder returns an existing file unchanged,
                        // which is how a file path reaches this branch.
                        if (File.Exists (SharedDataFolder)) {
                            ZipSharedDataProvider value = null;
                            try {
                                value = classFactory.CreatePolicy<ZipSharedDataProvider> ();
                                value.DataFolder = DataFolder;
                                if (SelveNor.ClassFactory.HasInstance)
                                    SelveNor.ClassFactory.Instance.Register (value);
                            }
                            catch {
                                value?.Dispose();
                                throw;
                            }
                            _provider = value;
                        }
                        else {
                            _provider = new FileSystemSharedDataProvider ();
                        }
                        // Exceptions from Open here are not caught.
                        _provider.Open (SharedDataFolder);
                    }
                }

                return _provider;
            }

            // The assigned provider is the one that Dispose later disposes.
            set { _provider = value; }
        }

        public string SharedDataFolder
        {
            get
            {
                if (_sharedDataFolder == null) {
                    _sharedDataFolder = ResolveDataFolder(DataFolderMode.IncludeSharedData);
                }

                return _sharedDataFolder;
            }
            set { _sharedDataFolder = value; }
        }

        /// <summary>
        /// Walks the candidates in order and returns the first non-null path, creating the
        /// directory when it is missing; in shared mode an existing file is returned as is. An
        /// IOException on a non-final candidate moves on to the next, while on the fallback it
        /// propagates. Other exceptions, such as UnauthorizedAccessException, propagate from any
        /// candidate. Example: with DataFolder set to "%APPDATA%\Data", that folder is created and
        /// returned and the fallback is never evaluated.
        /// </summary>
        private string ResolveDataFolder (DataFolderMode mode)
        {
            foreach (var folder in DataFolderCandidates (mode)) {
                try {
                    if (folder.Key != null) {
                        if (mode == DataFolderMode.IncludeSharedData && File.Exists (folder.Key)) {
                            return folder.Key;
                        }

                        var dataDir = new DirectoryInfo (folder.Key);
                        if (!dataDir.Exists)
                            dataDir.Create ();
                        return folder.Key;
                    }
                }
                catch (IOException) {
                    if (folder.Value)
                        throw;
                }
            }

            throw new InvalidOperationException ("Unable to locate data folder");
        }

        string _dataFolder;
        public string DataFolder {
            // Resolved once per instance without the shared folder; FileSettingsPath and the
            // response files are built on it.
            get { return _dataFolder ?? (_dataFolder = ResolveDataFolder(DataFolderMode.NoSharedData)); }
        }

        /// <summary>
        /// Write time of the settings file at the last successful load or save; CurrentSettings
        /// compares the file's current time with it.
        /// </summary>
        internal DateTime? LastModifiedUtc;
        SharedSettings _currentInstance;

        /// <summary>
        /// Guards the reload in CurrentSettings; saves use the separate static lockObject.
        /// </summary>
        readonly object InstanceLock = new object();

        /// <summary>
        /// Restores the response provider from the file that UpdateFromServerResponse wrote for the
        /// instance's resolved URI, using the same host and content-type naming so the paths match.
        /// With no URI or no file, the value provider keeps its current response provider.
        /// </summary>
        void ReadLastPolicy (SharedSettings instance, IContentEncodingService contentEncodingService)
        {
            var uri = ((SharedSettingsData)instance).ResolveUri ();
            if (uri != null) {
                var path = GetServerResponseFilePath (uri, contentEncodingService);
                if (!string.IsNullOrEmpty (path) && File.Exists (path)) {
                    using (var stream = File.Open (path, FileMode.Open, FileAccess.ReadWrite)) {
                        var content = contentEncodingService.Load (stream);
                        var converter = (IResponseContentConverter)contentEncodingService.CreateParser (content);
                        _worker.ValueProvider.SetResponseProvider (
                            converter.GetSettingsProvider ()
                            );
                    }
                }
            }
        }

        /// <summary>
        /// Stores the raw response for later runs. The value provider is not changed here, so the
        /// response takes effect when ReadLastPolicy runs during the next load. File.Create
        /// truncates an earlier file for the same host. Errors are only traced, and path is still
        /// empty in the message when the failure happened while building it.
        /// </summary>
        public void UpdateFromServerResponse (IContentEncodingService encodingService, HttpResponseData rawData, Uri requestUri)
        {
            if (encodingService == null)
                throw new ArgumentNullException ("encodingService");

            string path = "";
            try {
                path = GetServerResponseFilePath (requestUri, encodingService);
                if (!string.IsNullOrEmpty (path)) {
                    using (var stream = File.Create (path))
                        encodingService.Save (stream, rawData);
                }
            }
            catch (Exception ex) {
                Trace.TraceError ("Unable to save settings to '" + path + "': " + ex.ToString ());
            }
        }


        private string GetServerResponseFilePath (Uri serverUri, IContentEncodingService encodingService)
        {
            // The extension is the last '/' segment of the request content type with dots trimmed,
            // so "application/xml" for host example.com gives "response_example.com.xml".
            var entries = encodingService.RequestContentType.Split ('/');
            var ext = entries [entries.Length - 1].Trim ('.');

            return GetFilePathByHostName ("response_{0}." + ext, serverUri.Host);
        }

        public string GetFilePathByHostName (string fileNameMask, string hostName)
        {
            return Path.Combine (DataFolder, GetFileNameByHostName (fileNameMask, hostName));
        }

        /// <summary>
        /// Replaces every occurrence of an invalid file-name character with '_', one character kind
        /// per pass, then formats the mask with the result. Example on Windows: the IPv6 host
        /// "[::1]" finds ':' at index 1 and becomes "[__1]".
        /// </summary>
        public static string GetFileNameByHostName (string fileNameMask, string hostName)
        {
            for (;;) {
                var idx = hostName.IndexOfAny (Path.GetInvalidFileNameChars ());
                if (idx <= 0)
                    break;

                hostName = hostName.Replace (hostName [idx], '_');
            }

            return string.Format (CultureInfo.CurrentCulture, fileNameMask, hostName);
        }

        /// <summary>
        /// When true, Save(settings) throws InvalidOperationException and Save() silently does
        /// nothing.
        /// </summary>
        [XmlIgnore]
        public bool NoSave { get; set; }

        /// <summary>
        /// The sender is CurrentSettings, so raising the event may itself check the file's
        /// timestamp.
        /// </summary>
        void InvokeSaved ()
        {
            if (Saved != null)
                Saved (CurrentSettings, EventArgs.Empty);
        }

        public event EventHandler Saved;

        public void Save (SharedSettings settings)
        {
            if (NoSave) {
                throw new InvalidOperationException ();
            }

            SaveInner (settings);
        }

        /// <summary>
        /// Static, so all instances in the process serialize their writes; other processes are not
        /// covered by it.
        /// </summary>
        static readonly object lockObject = new object ();
        /// <summary>
        /// Does nothing when NoSave is set or when no settings have been loaded or assigned yet.
        /// </summary>
        public void Save ()
        {
            if (!NoSave) {
                if (currentInstance != null)
                    SaveInner (currentInstance);
            }
        }

        /// <summary>
        /// Writes under the lock, retrying up to three times 500 ms apart after an IOException and
        /// rethrowing on the fourth failure. Afterwards the instance becomes current and the new
        /// write time is recorded, so CurrentSettings does not mistake this save for an outside
        /// change; Saved then fires.
        /// </summary>
        private void SaveInner (SharedSettings settings)
        {
            lock (lockObject) {
                var retryCount = 0;
                while (true) {
                    try {
                        using (var fileStream = File.Open (FileSettingsPath,
                            FileMode.OpenOrCreate, FileAccess.ReadWrite)) {
                            Ser.Serialize (fileStream, settings);
                            // OpenOrCreate does not truncate, so cutting the stream at the
                            // serializer's end position drops any leftover tail of a longer
                            // earlier file.
                            fileStream.SetLength (fileStream.Position);
                            fileStream.Flush ();
                        }

                        break;
                    }
                    catch (IOException) {
                        if (retryCount >= 3)
                            throw;

                        Thread.Sleep (500);
                    }
                    retryCount++;
                }
            }

            // invoke after unlock lockObject;
            currentInstance = settings;
            var fileInfo = new FileInfo (FileSettingsPath);
            LastModifiedUtc = fileInfo.LastWriteTimeUtc;
            InvokeSaved ();
        }

        /// <summary>
        /// Replaces each %NAME% token made of word characters. DESKTOP, MYDOCUMENTS, APPDATA and
        /// LOCALAPPDATA map to special folders in any letter case. Other names are read as
        /// environment variables under the upper-cased name, and a token with no non-empty value
        /// stays as written. Example: "%appdata%\X" becomes the roaming application data path
        /// followed by "\X", while "%UNSET%\X" is unchanged.
        /// </summary>
        public static string ResolveEnvironmentalPath (string folderPath)
        {
            return System.Text.RegularExpressions.Regex.Replace (folderPath, @"%(?<w>\w+)%", m =>
                    {
                        var value = m.Groups["w"].Value.ToUpperInvariant ();
                        switch (value) {
                        case "DESKTOP":
                            return Environment.GetFolderPath (Environment.SpecialFolder.Desktop);
                        case "MYDOCUMENTS":
                            return Environment.GetFolderPath (Environment.SpecialFolder.MyDocuments);
                        case "APPDATA":
                            return Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData);
                        case "LOCALAPPDATA":
                            return Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData);
                        default:
                        {
                            var envValue = Environment.GetEnvironmentVariable (value);
                            if (!string.IsNullOrEmpty (envValue))
                                return envValue;
                            break;
                        }
                        }

                        return m.Value;
                    });
        }

        /// <summary>
        /// Every assignment, from loading or saving, rebinds a non-null instance's Settings to the
        /// worker's value provider.
        /// </summary>
        SharedSettings currentInstance
        {
            get { return _currentInstance; }
            set
            {
                if (value != null)
                {
                    value.Settings = _worker.ValueProvider;
                }

                _currentInstance = value; 
            }
        }

        /// <summary>
        /// A null argument, as when no file exists, is replaced by a new default instance. Update
        /// binds the instance before the stored response is read, and a failure restoring that
        /// response is traced so loading still completes. Policies are then applied through the
        /// bound Settings, the instance becomes current and Saved fires, so Saved is raised on
        /// loads as well as saves.
        /// </summary>
        private void InitializeSettings (SharedSettings newSettings)
        {
            if (newSettings == null)
                newSettings = classFactory.CreatePolicy<SharedSettings> ();

            _worker.Update (newSettings);

            try {
                ReadLastPolicy (newSettings, classFactory.CreatePolicy<IContentEncodingService> ());
            }
            catch (Exception ex) {
                SelveNor.Utils.Trace (ex);
            }

            var policyWorker = classFactory.CreatePolicy<IPolicyWorker> (); 
            policyWorker.Settings = newSettings.Settings;
            policyWorker.UpdateSettingsFromPolicies (newSettings);

            currentInstance = newSettings;
            InvokeSaved ();
        }

        /// <summary>
        /// Clears cached Settings;
        /// </summary>
        public void ReloadSettings ()
        {
            var freshLoad = LoadFromFile ();
            if (freshLoad != null)
                InitializeSettings (freshLoad);
        }

        /// <summary>
        /// A cached instance counts as stale when the file exists and its write time differs from
        /// LastModifiedUtc; a deleted file or an IOException during the check keeps the cache.
        /// Missing or stale instances are reloaded under InstanceLock, with the condition checked
        /// again inside so only one thread reloads. A failed reload keeps a stale instance, but
        /// creates a default one when nothing is cached. Example: loaded at write time T1, the file
        /// is saved elsewhere at T2, and the next read reloads it.
        /// </summary>
        public SharedSettings CurrentSettings
        {
            get {
                SharedSettings corruptedCache = null;
                if (currentInstance != null) {
                    try {
                        var fileInfo = new FileInfo (FileSettingsPath);
                        if (fileInfo.Exists && (fileInfo.LastWriteTimeUtc != LastModifiedUtc))
                            corruptedCache = currentInstance;
                    }
                    catch (IOException) {
                    }
                }

                if (currentInstance == null || currentInstance == corruptedCache) {
                    lock (InstanceLock) {
                        if ((currentInstance == null) || (corruptedCache == currentInstance)) {
                            SharedSettings freshLoad;
                            try {
                                freshLoad = LoadFromFile ();
                            }
                            catch (IOException)  {
                                freshLoad = null;
                            }
                            catch (UnauthorizedAccessException) {
                                freshLoad = null;
                            }
                            if ((currentInstance == null) || (freshLoad != null))
                                InitializeSettings (freshLoad);
                        }
                    }
                }
                return currentInstance;
            }
        }
    }
}
