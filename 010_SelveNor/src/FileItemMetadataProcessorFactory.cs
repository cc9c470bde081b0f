/*
 * Builds metadata-processor settings from policy settings and hands out a processor for files that
 * pass its size and extension checks. A settings delegate chosen by the constructor produces the
 * settings; CreateSettings fills in the shared temporary-folder handler when none is set, and
 * NeedProcess checks the file against them. CacheData lets a caller reuse one settings object for
 * many files while the policy settings object stays the same.
 */
using System;
using System.IO;
using SelveNor.Services;
using SelveNor.Settings;
using SelveNor.Windows;

namespace SelveNor {
    public sealed class FileItemMetadataProcessorFactory : IFileItemMetadataProcessorFactory, IDisposable {
        /// <summary>
        /// Кэширование, CacheData возвращает токен для кэширования, по Dispose
        /// вылетаем из кэширования
        /// </summary>
        private int cacheDepth = 0;
        /// <summary>
        /// Reused only while cacheDepth is above zero and the provider still returns the same
        /// settings object, compared by reference.
        /// </summary>
        private FileItemMetadataProcessorSettings cachedSettings;
        private SharedSettings cachedSettingsDependency; 

        /// <summary>
        /// Each token's Dispose lowers the depth by one, so nested CacheData calls stay cached
        /// until the outermost token is disposed.
        /// </summary>
        private struct DisposableCacheData : IDisposable {
            public FileItemMetadataProcessorFactory Parent { get; set; }
            public void Dispose() {
                Parent.cacheDepth--; //покидаем кэширование
            }
        }

        public IDisposable CacheData() {
            cacheDepth++; //делаем отметку, что начинается кэширование
            //возвращаем объект отмены кэширования
            return new DisposableCacheData() {Parent = this};
        }
        
        private readonly Func<FileItemMetadataProcessorSettings> settingFactory; 
        private readonly TempFolderWorker tempFileHandler = new TempFolderWorker(new GenericEnvironmentInformation() {HostApplicationOrPluginId = "SelveNor.MetadataOutput"});


        public FileItemMetadataProcessorFactory(ISettingsProvider settingsProvider) {
            // Policy settings are read on every call; outside a CacheData scope the cache is
            // cleared each time.
            settingFactory = () => {
                var currentSettings = settingsProvider.CurrentSettings;
                //если есть кэш и ссылка на настройки та же, то возвращаем кэш
                if (cacheDepth > 0 && cachedSettings != null && 
                    ReferenceEquals(currentSettings, cachedSettingsDependency)) {
                    return cachedSettings;
                }
                
                var processorSettings = new FileItemMetadataProcessorSettings();
                // A missing timeout gives zero seconds, which the processor reads as its own
                // default.
                processorSettings.DefaultTimeout = TimeSpan.FromSeconds(
                    SettingsHelper.GetIntPolicySetting(currentSettings, "MetadataProcessingTimeoutSeconds").GetValueOrDefault());
                processorSettings.ExecutablePath = SettingsHelper.GetStringPolicySetting(currentSettings,
                    "MetadataProcessingExecutablePath");
                processorSettings.ExecutableParametersMask = SettingsHelper.GetStringPolicySetting(currentSettings,
                    "MetadataProcessingExecutableParametersMask");
                // Megabytes become bytes in long arithmetic, e.g. 5 gives 5,242,880; a missing
                // value gives 0, which NeedProcess treats as no limit.
                processorSettings.MaxFileSize =
                    SettingsHelper.GetIntPolicySetting(currentSettings, "MetadataProcessingMaxFileSizeMb")
                        .GetValueOrDefault(0)*1024L*1024L;
                processorSettings.SetExtensionsToProcess(SettingsHelper.GetStringArrayPolicySetting(currentSettings,
                    "MetadataProcessingExtensionRegexes"));
                processorSettings.OutputErrorXPath = SettingsHelper.GetStringPolicySetting(currentSettings,
                    "MetadataProcessingOutputErrorXPath");
                processorSettings.OutputLogFileName = SettingsHelper.GetStringPolicySetting(currentSettings,
                    "MetadataProcessingOutputLogFileName");
                processorSettings.OutputSuccessCaptureRegex = SettingsHelper.GetStringPolicySetting(currentSettings,
                    "MetadataProcessingOutputSuccessCaptureRegex");
                processorSettings.OutputErrorCaptureRegex = SettingsHelper.GetStringPolicySetting(currentSettings,
                    "MetadataProcessingOutputErrorCaptureRegex");
                processorSettings.ErrorMessageMask = SettingsHelper.GetStringPolicySetting(currentSettings,
                    "MetadataProcessingErrorMask");
                processorSettings.MetadataCleanFailureAction = SettingsHelper.GetEnumPolicySetting<MetadataCleanFailureAction>(
                    currentSettings, "MetadataCleanFailureAction").GetValueOrDefault();

                //если мы кэшируем, то сохраняем значение в кэш и ссылку на настройки...
                if (cacheDepth > 0) {
                    cachedSettings = processorSettings;
                    cachedSettingsDependency = currentSettings;
                } else {
                    //...иначе - зачищаем кэш и ссылку на настройки
                    cachedSettings = null;
                    cachedSettingsDependency = null;
                }

                return processorSettings;
            };
        }

        /// <summary>
        /// Every call returns this same instance, so the handler that CreateSettings fills in stays
        /// on it.
        /// </summary>
        public FileItemMetadataProcessorFactory(FileItemMetadataProcessorSettings settings) {
            settingFactory = () => settings;
        }

        /// <summary>
        /// Disposes the temporary-folder handler that CreateSettings may have handed to settings.
        /// </summary>
        public void Dispose() {
            tempFileHandler?.Dispose();
        }

        public FileItemMetadataProcessorSettings CreateSettings() {
            var settings = settingFactory();
            if(settings.OutputFileHandler == null) {
                settings.OutputFileHandler = tempFileHandler;
            }
            return settings;
        }
        /// <summary>
        /// Returns null for an empty file name, a file larger than MaxFileSize, invalid settings or
        /// a non-matching extension, taken from the alias without its dot, e.g. "report.docx" gives
        /// "docx". Any exception, such as a missing file, is traced and gives null; only a null
        /// item throws.
        /// </summary>
        public IFileItemMetadataProcessor NeedProcess(FileItem item) {
            if(item == null) {
                throw new ArgumentNullException("item");
            }

            if(!String.IsNullOrEmpty(item.FullFileName)) {
                try {
                    var settings = CreateSettings();
                    if (settings != null) {
                        if (settings.MaxFileSize <= 0 || settings.MaxFileSize >= new FileInfo(item.FullFileName).Length) {
                            if (settings.IsValid && settings.IsMatch(Path.GetExtension(item.Alias).TrimStart('.'))) {
                                return new FileItemMetadataProcessor(settings, item.FullFileName);
                            }
                        }
                    }
                } catch(Exception ex) {
                    Utils.Trace(ex);
                }
            }
            return null;
        }
    }
}
