/*
 * Keeps the application's SharedSettings object: it resolves a data folder, reads the settings
 * from an XML file there, caches the result and saves it back. Reads through CurrentSettings
 * reload the file after one minute or when its write time differs from the last one seen, and a
 * static lock lets one thread load at a time while others return the cached instance. Each load
 * attaches the combined value provider, replays the last saved server response for the configured
 * host and applies policies before the instance is published and Saved is raised. It also creates
 * the shared data provider on first use and stores server responses in per-host files in the data
 * folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using SelveNor.HttpHelpers;
using SelveNor.Settings.ValueProviders;
using SelveNor.Windows;
using System.Collections.Generic;

namespace SelveNor.Settings
{
    public class SettingsProviderFile : ISettingsProvider, ISettingsNoSave, IDisposable
    {
        public const string FileSettingsName = "liquid.xml";
        /// <summary>
        /// Created once and reused by every load and save of every instance.
        /// </summary>
        private static readonly XmlSerializer Ser = new XmlSerializer(typeof(SharedSettings));
        /// <summary>
        /// Static, so saves and reloads are serialized across all instances of this class in the
        /// process, not only within one.
        /// </summary>
        private static object sharedLock = new object();
        /// <summary>
        /// Restarted at each load or save; CurrentSettings forces a reload once it reaches one
        /// minute.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch cacheTimer = new System.Diagnostics.Stopwatch();

        readonly SettingsProviderWorker _worker;
        readonly IClassFactory classFactory;
        string _sharedDataFolder;
        ISharedDataProvider _provider;
        string _dataFolder;
        /// <summary>
        /// Write time of the file at the last load or save; a different time on disk means the file
        /// was written since.
        /// </summary>
        DateTime? lastFileModifiedUtc;
        /// <summary>
        /// Volatile so CurrentSettings can read the latest published instance without taking the
        /// lock.
        /// </summary>
        private volatile SharedSettings _currentInstance;

        public SettingsProviderFile(SettingsProviderWorker settingsProviderWorker, IClassFactory classFactory)
        {
            _worker = settingsProviderWorker;
            this.classFactory = classFactory;
        }

        public ISettingsProviderWorker SettingsWorker
        {
            get { return _worker; }
        }


        public string FileSettingsPath
        {
            get { return Path.Combine(DataFolder, FileSettingsName); }
        }

        struct LoadedSettings
        {
            public SharedSettings Settings { get; set; }
            public DateTime LastWriteTimeUtc { get; set; }
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite so the read does not fail just because another handle has
        /// the file open for writing; the write time is taken after deserializing.
        /// </summary>
        private static LoadedSettings LoadInner(FileInfo fileInfo)
        {
            LoadedSettings result = new LoadedSettings();
            SharedSettings sharedSettings;
            using (var stream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                sharedSettings = (SharedSettings) Ser.Deserialize(stream);
                result.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                result.Settings = sharedSettings;
            }

            return result;
        }

        /// <summary>
        /// Returns null when the file is missing. Otherwise it makes up to four attempts, sleeping
        /// 100 ms after each of the first three IOExceptions; if the fourth also fails with
        /// IOException, or any other exception occurs (which is traced), the result has null
        /// Settings, so callers test Settings and not only HasValue.
        /// </summary>
        private LoadedSettings? LoadFromFile()
        {
            var fileInfo = new FileInfo(FileSettingsPath);
            if (fileInfo.Exists)
            {
                // первая попытка быстрая
                int counter = 0;
                while (true)
                {
                    Exception lastError = null;
                    LoadedSettings result = default(LoadedSettings);
                    // True from the fourth attempt on (counter 3), so an IOException there ends
                    // the loop instead of waiting again.
                    var breakAfterCatch = counter >= 3;

                    try
                    {
                        result = LoadInner(fileInfo);
                        breakAfterCatch = true;
                    }
                    catch (IOException)
                    {
                        // wait
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                        breakAfterCatch = true;
                    }

                    if (breakAfterCatch)
                    {
                        if (lastError != null)
                        {
                            Utils.Trace(lastError);
                        }

                        return result;
                    }

                    Thread.Sleep(100);
                    counter++;
                }
            }
            return null;
        }

        private string RedirectedSharedDataFolder()
        {
            // Taken as stored, without expanding %NAME% tokens, unlike the DataFolder setting.
            return ResolveFolderSetting("SharedDataFolder");
        }

        /// <summary>
        /// Gives null unless the value provider holds a non-empty string for the key; the optional
        /// resolver transforms that string before it is returned.
        /// </summary>
        private string ResolveFolderSetting(string propertyKey, Converter<string, string> resolver = null)
        {
            var valueSet = _worker.ValueProvider.GetValue(new ValueKey(propertyKey));
            if (valueSet.HasValue)
            {
                var value = valueSet.Value as string;
                if (!string.IsNullOrEmpty(value))
                {
                    if (resolver == null)
                    {
                        return value;
                    }
                    else
                    {
                        return resolver(value);
                    }
                }
            }

            return null;
        }

        private string RedirectedDataFolder()
        {
            return ResolveFolderSetting("DataFolder", ResolveEnvironmentalPath);
        }

        enum DataFolderMode
        {
            NoSharedData,
            IncludeSharedData
        }

        /// <summary>
        /// Yields candidate folders in priority order and lazily, so a setting is read only when
        /// earlier candidates gave nothing usable. The bool marks whether an IOException on that
        /// candidate is rethrown; only the last, built-in folder has it set, so configured folders
        /// that fail are skipped.
        /// </summary>
        private IEnumerable<KeyValuePair<string, bool>> DataFolderCandidates(DataFolderMode mode)
        {
            if (mode == DataFolderMode.IncludeSharedData)
            {
                yield return new KeyValuePair<string, bool>(RedirectedSharedDataFolder(), false);
            }

            yield return new KeyValuePair<string, bool>(RedirectedDataFolder(), false);

            // A non-interactive process, such as a service, uses the machine-wide application data
            // folder instead of the user's roaming one; both get a SelveNor subfolder.
            var specialFolder = Environment.UserInteractive ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.CommonApplicationData;
            yield return new KeyValuePair<string, bool>(Path.Combine(Environment.GetFolderPath(specialFolder), "SelveNor"), true);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            // Clearing the provider means a later SharedDataProvider read creates and opens a new
            // one.
            if (isDisposing)
            {
                if (_provider != null)
                {
                    ((IDisposable)_provider).Dispose();
                    _provider = null;
                }
            }
        }

        public ISharedDataProvider SharedDataProvider
        {
            get
            {
                // Created on first read. A type named by the SharedDataProviderClassName policy is
                // tried first; when that name is empty, unknown, or its type fails to be created
                // or opened, the code falls back to a zip provider if SharedDataFolder is an
                // existing file, or else a file system provider, opened on SharedDataFolder.
                // Reading the policy settings goes through CurrentSettings and so can itself load
                // the settings file.
                if (_provider == null)
                {
                    Utils.TraceVerbose("Using SharedDataProviderClassName to dynamically load ISharedDataProvider");
                    var providerFullTypeName = CurrentSettings.GetStringPolicySetting("SharedDataProviderClassName");
                    if (!string.IsNullOrEmpty(providerFullTypeName))
                    {
                        // With throwOnError false an unknown name gives null instead of throwing,
                        // and ignoreCase false makes the match case-sensitive.
                        Type providerType = Type.GetType(providerFullTypeName, false, false);
                        if (providerType == null)
                        {
                            Utils.TraceVerbose(string.Format(CultureInfo.CurrentCulture, "Failed to load ISharedDataProvider from unknown type {0}", providerFullTypeName));
                        }
                        else
                        {
                            var sharedDataProviderArg = CurrentSettings.GetStringPolicySetting("SharedDataProviderOpenArg");
                            if (string.IsNullOrEmpty(sharedDataProviderArg))
                            {
                                // backward compatibility
                                sharedDataProviderArg = SharedDataFolder;
                            }

                            try
                            {
                                _provider = (ISharedDataProvider)classFactory.CreatePolicy(providerType);
                                _provider.Open(sharedDataProviderArg);
                            }
                            catch (Exception ex)
                            {
                                // A null provider here means creation failed; otherwise Open
                                // failed and the provider is dropped so the fallback below runs.
                                if (_provider == null)
                                {
                                    Utils.TraceError(string.Format(CultureInfo.CurrentCulture,
                                        "Failed to load ISharedDataProvider from type {0}", providerFullTypeName));
                                }
                                else
                                {
                                    Utils.TraceError(string.Format(CultureInfo.CurrentCulture, "Failed to open ISharedDataProvider of type {0} with argument {1}", providerFullTypeName, sharedDataProviderArg));
                                    _provider = null;
                                }
                                
                                Utils.Trace(ex);
                            }
                        }
                    }

                    if (_provider == null)
                    {
                        if (File.Exists(SharedDataFolder))
                        {
                            ZipSharedDataProvider instance = null;
                            try
                            {
                                instance = classFactory.CreatePolicy<ZipSharedDataProvider>();
                                // The zip provider gets the data folder directory in addition to
                                // the file it is opened on.
                                instance.DataFolder = DataFolder; // to save new.XML data
                                if (ClassFactory.HasInstance)
                                {
                                    ClassFactory.Instance.Register(instance);
                                }
                            }
                            catch
                            {
                                // A failure while creating or registering disposes the partly
                                // set-up instance, and the rethrown exception reaches the caller
                                // of SharedDataProvider.
                                instance?.Dispose();
                                throw;
                            }
                            _provider = instance;
                        }
                        else
                        {
                            _provider = new SelveNor.Windows.FileSystemSharedDataProvider();
                        }

                        _provider.Open(SharedDataFolder);
                    }
                }

                return _provider;
            }
            set
            {
                _provider = value;
            }
        }
        public string SharedDataFolder
        {
            // Resolved once and cached; setting it overrides the result, and setting null makes
            // the next read resolve again.
            get { return _sharedDataFolder ?? (_sharedDataFolder = ResolveDataFolder(DataFolderMode.IncludeSharedData)); }
            set { _sharedDataFolder = value; }
        }

        /// <summary>
        /// Returns the first non-null candidate that is usable: in shared mode an existing file,
        /// such as a zip archive, counts; otherwise the path is treated as a directory and created
        /// if missing. For example, a DataFolder setting of %APPDATA%\Data is expanded and that
        /// directory is created when absent. Exceptions other than IOException propagate from any
        /// candidate.
        /// </summary>
        private string ResolveDataFolder(DataFolderMode mode)
        {
            foreach (var candidateAndException in DataFolderCandidates(mode))
            {
                var candidate = candidateAndException.Key;
                try
                {
                    if (candidate != null)
                    {
                        if (mode == DataFolderMode.IncludeSharedData && File.Exists(candidate))
                        {
                            return candidate;
                        }

                        var dirInfo = new DirectoryInfo(candidate);
                        if (!dirInfo.Exists)
                        {
                            dirInfo.Create();
                        }

                        return candidate;
                    }
                }
                catch (IOException)
                {
                    if (candidateAndException.Value)
                    {
                        throw;
                    }
                }
            }

            throw new InvalidOperationException("Unable to locate data folder");
        }

        public string DataFolder
        {
            // Resolved once without the shared-data candidate, so it is always a directory; the
            // settings file and server response files live here.
            get { return _dataFolder ?? (_dataFolder = ResolveDataFolder(DataFolderMode.NoSharedData)); }
        }

        /// <summary>
        /// Finds the server URI from the settings and, when a saved response file for its host
        /// exists, parses it and installs it as the value provider's response source, which is
        /// asked before every other source.
        /// </summary>
        private void ReadLastPolicy(SharedSettings instance, IContentEncodingService contentEncodingService)
        {
            var requestUri = ((SharedSettingsData)instance).ResolveUri();
            if (requestUri != null)
            {
                var lastDataPath = GetServerResponseFilePath(requestUri, contentEncodingService);
                if (!string.IsNullOrEmpty(lastDataPath) && File.Exists(lastDataPath))
                {
                    using (var fileStream = File.Open(lastDataPath, FileMode.Open, FileAccess.ReadWrite))
                    {
                        var lastResponse = contentEncodingService.Load(fileStream);
                        var converter = (IResponseContentConverter)contentEncodingService.CreateParser(lastResponse);
                        _worker.ValueProvider.SetResponseProvider(converter.GetSettingsProvider());
                    }
                }
            }
        }

        /// <summary>
        /// Saves raw response data to the per-host response file, replacing earlier content; a null
        /// encoding service throws, but any other failure, including a null requestUri, is only
        /// traced.
        /// </summary>
        public void UpdateFromServerResponse(IContentEncodingService encodingService, HttpResponseData rawData, Uri requestUri)
        {
            if (encodingService == null) throw new ArgumentNullException("encodingService");

            var path = "";
            try
            {
                path = GetServerResponseFilePath(requestUri, encodingService);

                if (!string.IsNullOrEmpty(path))
                {
                    using (var writeStream = File.Create(path))
                    {
                        encodingService.Save(writeStream, rawData);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("Unable to save settings to '" + path + "': " + ex);
            }
        }

        private string GetServerResponseFilePath(Uri serverUri, IContentEncodingService encodingService)
        {
            var contentTypeParts = encodingService.RequestContentType.Split('/');
            // For a request content type "application/xml" the last segment "xml" is used, so host
            // srv01 gives response_srv01.xml in DataFolder.
            var contentTypeShort = contentTypeParts[contentTypeParts.Length - 1].Trim('.');
            return GetFilePathByHostName("response_{0}." + contentTypeShort, serverUri.Host);
        }

        public string GetFilePathByHostName(string fileNameMask, string hostName)
        {
            return Path.Combine(DataFolder, GetFileNameByHostName(fileNameMask, hostName));
        }

        public static string GetFileNameByHostName(string fileNameMask, string hostName)
        {
            // Each pass replaces every occurrence of the character found with '_'; the loop ends
            // when IndexOfAny returns -1 or 0.
            for (; ; )
            {
                var invalidCharPos = hostName.IndexOfAny(Path.GetInvalidFileNameChars());
                if (invalidCharPos <= 0) break;
                hostName = hostName.Replace(hostName[invalidCharPos], '_');
            }

            // The mask receives the host through string.Format, so it needs a {0} placeholder to
            // include it.
            return string.Format(CultureInfo.CurrentCulture, fileNameMask, hostName);
        }

        /// <summary>
        /// When true, Save(settings) throws InvalidOperationException and the parameterless Save
        /// does nothing.
        /// </summary>
        [XmlIgnore]
        public bool NoSave { get; set; }

        private void InvokeSaved()
        {
            if (Saved != null)
            {
                // The event sender is the CurrentSettings value, not this provider.
                Saved.Invoke(this.CurrentSettings, EventArgs.Empty);
            }
        }

        public event EventHandler Saved;

        public void Save(SharedSettings settings)
        {
            if (NoSave)
            {
                throw new InvalidOperationException();
            }

            SaveInner(settings);
        }

        public void Save()
        {
            if (!NoSave)
            {
                // Writes back the cached instance only if one is loaded; after Refresh nothing is
                // saved until the settings are read again.
                if (currentInstance != null)
                {
                    SaveInner(currentInstance);
                }
            }
        }

        void SaveSettingsAtomic(SharedSettings settings)
        {
            // OpenOrCreate writes from the start of any existing file, and SetLength then cuts off
            // what remains of a longer earlier version so the XML stays well-formed.
            using (var writeStream = File.Open(FileSettingsPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                Ser.Serialize(writeStream, settings);
                writeStream.SetLength(writeStream.Position);
                writeStream.Flush();
            }
        }

        /// <summary>
        /// Writes under the static lock, with the retry helper given 3 and 500 ms for IOExceptions,
        /// then publishes the saved object with the file's new write time so CurrentSettings does
        /// not treat this write as an outside change, and finally raises Saved.
        /// </summary>
        void SaveInner(SharedSettings settings)
        {
            lock (sharedLock)
            {
                Utils.ExecuteWithRetriesOnException<IOException>(() => { SaveSettingsAtomic(settings); },
                    3, TimeSpan.FromMilliseconds(500));
            }

            var fileInfo = new FileInfo(FileSettingsPath);
            OnSettingsLoaded(settings, fileInfo.LastWriteTimeUtc);

            InvokeSaved();
        }

        /// <summary>
        /// Replaces %NAME% tokens: DESKTOP, MYDOCUMENTS, APPDATA and LOCALAPPDATA, in any case,
        /// become special folder paths; other names are looked up as environment variables in upper
        /// case, and a token with no non-empty value stays as written, e.g. %NOPE%\x is returned
        /// unchanged.
        /// </summary>
        public static string ResolveEnvironmentalPath(string folderPath)
        {
            return Regex.Replace(folderPath, @"%(?<w>\w+)%", m =>
            {
                var specialFolderName = m.Groups["w"].Value.ToUpperInvariant();

                switch (specialFolderName)
                {
                    case "DESKTOP": return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    case "MYDOCUMENTS": return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    case "APPDATA": return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    case "LOCALAPPDATA": return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                }

                var envVariableValue = Environment.GetEnvironmentVariable(specialFolderName);
                
                if (!string.IsNullOrEmpty(envVariableValue))
                {
                    return envVariableValue;
                }

                return m.Value;
            });
        }

        /// <summary>
        /// Each non-null instance gets the worker's combined value provider before it is published,
        /// so readers never see one without it; null clears the cache.
        /// </summary>
        private SharedSettings currentInstance
        {
            get { return _currentInstance; }
            set
            {
                if (value != null)
                {
                    value.Settings = (ISharedSettingsValueProvider)_worker.ValueProvider;
                }

                _currentInstance = value;
            }
        }

        /// <summary>
        /// Missing or unreadable settings become a fresh SharedSettings from the class factory. The
        /// order matters: the worker attaches the value provider and builds up the object, then the
        /// last saved server response is replayed through the logging and retry helpers (3 attempts
        /// and 50 ms for IOExceptions), then a policy worker applies policies, and only then is the
        /// instance published.
        /// </summary>
        private void InitializeSettings(LoadedSettings? wrappedSettings)
        {
            SharedSettings newSettings = wrappedSettings?.Settings;

            if (newSettings == null)
            {
                newSettings = classFactory.CreatePolicy<SharedSettings>();
            }

            _worker.Update(newSettings);
            // read from cache
            Utils.ExecuteAndLogError(() =>
            {
                Utils.ExecuteWithRetriesOnException<IOException>(() => ReadLastPolicy(newSettings, classFactory.CreatePolicy<IContentEncodingService>()),
                    3, TimeSpan.FromMilliseconds(50));
            });

            var workerParams = classFactory.CreatePolicy<IPolicyWorker>();
            workerParams.Settings = newSettings.Settings;
            workerParams.UpdateSettingsFromPolicies(newSettings);

            // With no loaded file the write time is null and the last known write time is kept.
            OnSettingsLoaded(newSettings, wrappedSettings?.LastWriteTimeUtc);
        }

        private void OnSettingsLoaded(SharedSettings newSettings, DateTime? writeTimeUtc)
        {
            currentInstance = newSettings;
            if (writeTimeUtc != null)
            {
                lastFileModifiedUtc = writeTimeUtc;
            }
            cacheTimer.Restart();
        }

        /// <summary>
        /// Reloads unconditionally when the file exists and raises Saved. Nothing happens when the
        /// file is absent or cannot be read.
        /// </summary>
        public void ReloadSettings()
        {
            var wrappedSettings = LoadFromFile();
            if (wrappedSettings?.Settings != null)
            {
                InitializeSettings(wrappedSettings);
                InvokeSaved();
            }
        }

        public void Refresh()
        {
            // Clearing the cached instance makes the next CurrentSettings read load again; the
            // timer and last write time are left as they are.
            lock (sharedLock)
            {
                currentInstance = null;
            }
        }

        /// <summary>
        /// Get or set cached settings
        /// </summary>
        public SharedSettings CurrentSettings
        {
            get
            {
                bool reloadFromFile = false;

                // This is basically a DCL check, but we do not control both the first
                // and second "if" statements, so we do not use a Monitor like usual
                SharedSettings instance = currentInstance;
                // Staleness is judged on a snapshot: reload after one minute, when the file's
                // write time differs from the last seen, or when reading it throws IOException. A
                // missing file does not by itself trigger a reload.
                if (instance != null)
                {
                    if (cacheTimer.Elapsed >= TimeSpan.FromMinutes(1))
                    {
                        reloadFromFile = true;
                    }
                    else
                    {
                        try
                        {
                            FileInfo fileInfo = new FileInfo(FileSettingsPath);
                            if (fileInfo.Exists)
                            {
                                var writeTimeUtc = fileInfo.LastWriteTimeUtc;
                                if (writeTimeUtc != lastFileModifiedUtc)
                                {
                                    // new version of the settings has been saved
                                    reloadFromFile = true;
                                }
                            }
                        }
                        catch (IOException)
                        {
                            reloadFromFile = true;
                        }
                    }
                }

                // The comparison with the snapshot skips the reload when another thread has
                // already replaced it.
                if (currentInstance == null || (reloadFromFile && currentInstance == instance))
                {
                    bool onSettingsLoaded = false;
                    lock (sharedLock)
                    {
                        // Only one reader will be trying to reload and save. 
                        // Any other threads will just return the latest instance until the reader gets it done.
                        //  If first run:               readers that fail to get the lock return the default policy until the first writer finishes
                        //  If reloading settings:      readers that fail to get the lock return the last policy during the write process
                        //                              (Shares the same behavior as DPM Agent: do not modify the policy in GPO whilst the client is running)

                        if (currentInstance == null || (reloadFromFile && currentInstance == instance))
                        {
                            LoadedSettings? wrappedSettings = null;
                            try
                            {
                                wrappedSettings = LoadFromFile();
                            }
                            catch (IOException)
                            {
                            }
                            catch (UnauthorizedAccessException)
                            {
                            }

                            // An existing instance is replaced only by settings that were actually
                            // read; with no instance yet, defaults are initialized even if loading
                            // failed. When a due reload fails, the timer is not restarted, so the
                            // next read tries again.
                            if (currentInstance == null || wrappedSettings?.Settings != null)
                            {
                                // still locked and we have the lock_object
                                // so essentially saving what we (or another reader) read in
                                InitializeSettings(wrappedSettings);
                                onSettingsLoaded = true;
                            }
                        }
                    }
                    // Saved is raised only after the lock is released.
                    if (onSettingsLoaded)
                    {
                        InvokeSaved();
                    }
                }
                // Returns the latest published instance, which may be newer than the one this
                // thread loaded.
                return currentInstance;
            }
        }
    }
}
