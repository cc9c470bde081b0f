/*
 * Fills a class factory with the Windows-oriented default services in Register, then sets up the
 * UI culture and localization in Load, which needs the settings provider that Register put in
 * place. Registration order matters: overriding is switched on first so later entries take the
 * place of earlier ones, and the shared settings provider gets its registry source on Windows
 * before it is registered. The API key storage and content encoding services can be swapped for a
 * type named in a policy setting, and fall back to a built-in default. Preregister creates the
 * process-wide factory when one is wanted.
 */
using System;
using System.Diagnostics;
using SelveNor.Fta;
using SelveNor.HttpHelpers;
using SelveNor.Localization;
using SelveNor.Services;
using SelveNor.Settings;
using SelveNor.Settings.ValueProviders;
using SelveNor.Wcf;
using System.Runtime.InteropServices;
using SelveNor.FileLocalization;
using SelveNor.Services.NetHttp;
using static SelveNor.Services.NetHttp.HttpRequestService;
using SelveNor.Services.XmlServices;

namespace SelveNor.Windows
{
    /// <summary>
    /// Supplies a factory configuration for common services for any windows application  
    /// </summary>
    public class WindowsBootstrapperRegisterServices : IClassFactoryAssemblyService
    {
        ///<inheritdoc />
        public void Register(IClassFactory factory)
        {
            
            // Register runs every step against this factory, so a null factory is rejected before
            // anything changes.
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }

            // Set before any registration so that the platform-specific entries further down, such
            // as the second IHttpMessageHandlerFactory, replace the defaults registered ahead of
            // them.
            factory.OverrideExistingServicesWhenRegister = true;

            // The builder gets the factory as its parent before it is registered, so objects it
            // builds can resolve their dependencies from the same factory.
            var builder = new ReflectionObjectBuilder();
            builder.SetParent(factory);

            factory.Register<IArchiveFileHandler, ZipFileHandler>();

            // Reregister (009's form): ClassFactory holds a null IClassFactoryObjectBuilder from its constructor, which Register keeps
            factory.Reregister<IClassFactoryObjectBuilder>(builder);
            factory.Register<IFileDownloader, FileDownloader>(true);
            factory.Register<IFileContentDownloader, LocalFileSystemContentDownloader>();            
            // Registered as a delegate, so the policy setting is read each time the service is
            // created rather than once at startup.
            factory.Register<IContentEncodingService>(CreateContentEncoding);
            factory.Register<ISerializer<UploadSessionStorageXml>, Services.XmlSerializer<UploadSessionStorageXml>>();
            factory.Register<IFactory<IUploadAttachmentState>, UploadSessionStorageXmlFactory>();
            factory.Register<ISettingsValidatorService, SettingsValidatorService>();
            factory.Register<ICultureManager, CultureThreadManager>(true);
            factory.Register<IDelegateListProvider>(c => new EventListDelegateProvider());
            factory.Register<IExceptionFactory, ExceptionFactory>();
            // A single shared instance: the registry provider is chained onto it on Windows below,
            // and the same object is then registered both under its interface and under its own
            // type.
            SharedSettingsCombinedValueProvider sharedSettingsValueProvider =
                SharedSettingsCombinedValueProvider.Instance;
            
            factory.Register<IHttpMessageHandlerFactory, HttpClientHandlerFactory>(true);
            // 009's registrations, and the request factory that UploaderServices, FileDownloader, SettingsValidatorService
            // and HttpsConfigurationService need and no copy registered
            factory.Register<IHttpClientFactory, Services.NetHttp.HttpClientFactory>(true);
            factory.Register<IHttpRequestServiceFactory, HttpRequestFactory>(true);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                
                //
                // The registry is chained in as a further source of policy settings, so values
                // can be overridden for administrative purposes.  
                //
                factory.Register<IHttpsConfigurationService, HttpsConfigurationServiceWindows>(true);
                // Chained before the provider is registered, so every consumer of the shared
                // settings also sees registry values.
                sharedSettingsValueProvider.ChainedProviders.Add(SharedSettingsRegistryValueProvider.RootInstance);
                factory.Register<IApiKeyStorage, ApiKeyStorageCredentialStore>(true);
                if (RuntimeInformation.HasWinHttp)
                {
                    // Registered after HttpClientHandlerFactory, so with overriding on this
                    // handler factory replaces it on Windows when WinHttp is present.
                    factory.Register<IHttpMessageHandlerFactory, Http2WindowsHandlerFactory>(true);
                }
            }
            else
            {
                factory.Register<IHttpsConfigurationService, HttpsConfigurationService>(true);
                
            }

            factory.Register<ILocalFileProvider, LocalFileProvider>();

            factory.Register<IProxyFactory, DefaultProxyFactory>(true);
            factory.Register<ISharedSettingsValueProvider>(sharedSettingsValueProvider);
            factory.Register(sharedSettingsValueProvider);
            
            factory.Register<IPolicyWorker, PolicyWorker>();

            factory.Register<ITracingModule, DefaultTracingModule>(true);
            // Each IHttpTracer request is answered by resolving ITracingModule, so both names give
            // a tracing module from the factory.
            factory.Register<IHttpTracer>(c=>c.CreatePolicy<ITracingModule>());

            factory.Register<IUploaderServiceFactory, PassThroughUploaderServiceFactory>();
            factory.Register<IWcfConnectionParameters, DefaultWcfUploaderConnectionParameters>();


            // GenericEnvironmentInformation instances get their blank fields filled by
            // UpdateGenericEnvironmentInformation, which reads the shared settings.
            factory.RegisterInitializer<IEnvironmentInformation, GenericEnvironmentInformation>(UpdateGenericEnvironmentInformation);

            // override the trace writer if you want to just write to a trace or file 
            factory.Register<ITraceWriter, WindowsTraceWriter>();
            
            // replace mime database loader
            factory.Register<IMimeDatabase, MimeDatabaseStaticFiles>();
            factory.Register<TempFolderWorker, TempFolderWorker>(true);
            factory.Register<ILogonUiHelper, DummyLogonUiHelper>();
            factory.Register<IUiHelper, TraceUiHelper>();

            // Supplies the settings worker and settings file registered next; for the shared
            // factory it reuses the existing CoreLogic.
            CoreLogic coreLogic = GetCoreLogic(factory);

            factory.Register<SettingsProviderWorker>(coreLogic.SettingsProviderWorker);
            var settingsFile = coreLogic.SettingsProviderFile;
            factory.Register<ISettingsProvider>(settingsFile);
            // Resolved through a delegate, so each request reads CurrentSettings at that moment
            // and sees reloaded settings.
            factory.Register<ISelveNorServiceRequestSettings>(
                f => f.CreatePolicy<ISettingsProvider>().CurrentSettings);
            factory.Register(new SettingsFileWatcher(settingsFile));

            factory.Register<IUploadInterface>(f => f.CreatePolicy<UploadInterfaceFactory>().CreateUploadInterface());
            factory.Register<ISessionApiKeyProvider, SessionApiKeyProviderDefaultBrowser>();



            // Must follow the IApiKeyStorage registrations: Initialize resolves the storage
            // registered so far as the default, then registers its own policy-driven creator in
            // its place.
            apiKeyService.Initialize(factory);
            // The delegate resolves ICultureManager on every call, so localization follows the UI
            // culture of whichever thread asks.
            SelveNor.Localization.ComponentResourceManagerLocalization.CurrentUICultureDelegate = () => factory.CreatePolicy<ICultureManager>().CurrentUICulture;

        }


        /// <summary>
        /// Created per bootstrapper instance; its delegate looks for an API key storage type named
        /// in policy settings.
        /// </summary>
        private readonly ServiceWithDefault<IApiKeyStorage> apiKeyService = new ServiceWithDefault<IApiKeyStorage>
        {
            CoreDelegate = CreateServiceByPolicy<IApiKeyStorage>
        };

        
        

        /// <summary>
        /// Looks up a policy string keyed by the full name of T. When it names a type, that type is
        /// loaded, with a throw if it cannot be found, and created through the factory inside
        /// Utils.ExecuteAndLogError. With no setting it returns null, which ServiceWithDefault
        /// turns into its stored default.
        /// </summary>
        private static T CreateServiceByPolicy<T>(IClassFactory classFactory)
            where T : class
        {
            string typeName =
                classFactory.CreatePolicy<ISharedSettingsValueProvider>()
                    .GetStringPolicySetting(typeof (T).FullName);

            if (!string.IsNullOrEmpty(typeName))
            {
                return Utils.ExecuteAndLogError(() => (T) classFactory.CreatePolicy(Type.GetType(typeName, true)));
            }
           
            return default(T);
        }

        private static CoreLogic GetCoreLogic(IClassFactory factory)
        {
            CoreLogic coreLogic;
            // Only the process-wide ClassFactory shares CoreLogic.Instance; any other factory gets
            // its own CoreLogic, registered so later resolutions on that factory find the same
            // object.
            if (ClassFactory.HasInstance && Equals(ClassFactory.Instance, factory))
            {
                coreLogic = CoreLogic.Instance;
            }
            else
            {
                coreLogic = new CoreLogic(factory);
                factory.Register(coreLogic);
            }
            
            return coreLogic;
        }

        /// <summary>
        /// Explicitly reserved for users of the library to manage overrides of the mechanism of supplying services. 
        /// </summary>
        /// <param name="factory">The main class factory configured with Register or Initialize</param>
        public void Load(IClassFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }

            // The UI culture is set before localization is registered, so localization created
            // here starts from the configured culture.
            ISettingsLoader settings = factory.CreatePolicy<ISettingsLoader>();
            settings.SetUiCulture();

            LocalizationHelper.RegisterLocalization(factory,
                factory.CreatePolicy<ISettingsProvider>());
        }

        /// <summary>
        /// Fills only blank values: the host id when empty and the version when its major part is
        /// zero or less, both taken from the entry assembly. It uses the executing assembly when
        /// there is no entry assembly, as when called from unmanaged code.
        /// </summary>
        private static void UpdateGenericEnvironmentInformation(IClassFactory classFactory,
            GenericEnvironmentInformation info)
        {
            System.Reflection.AssemblyName assembly = (
                System.Reflection.Assembly.GetEntryAssembly() ??
                System.Reflection.Assembly.GetExecutingAssembly()).GetName();

            if (string.IsNullOrEmpty(info.HostApplicationOrPluginId))
            {
                info.HostApplicationOrPluginId = assembly.Name;
            }

            if (info.AppVersion.Major <= 0)
            {
                info.AppVersion = assembly.Version;
            }

            ISharedSettingsValueProvider sharedSettingsValueProvider =
                classFactory.CreatePolicy<ISharedSettingsValueProvider>();
            if (sharedSettingsValueProvider != null)
            {
                // The setting inverts into the flag: VerifySSL false gives AllowInsecureHttps
                // true, and when the setting is absent the existing flag stays as it is.
                bool? verifySSL = sharedSettingsValueProvider.GetBoolPolicySetting(@"VerifySSL");
                if (verifySSL.HasValue)
                {
                    info.AllowInsecureHttps = !verifySSL.Value;
                }

                info.VerboseLoggingEnabled = sharedSettingsValueProvider.IsVerboseSettingsEnabled();
            }
        }

        /// <summary>
        /// Creates a class that provides content encoding, either the default JSON encoding or one from a policy 
        /// </summary>
        private static IContentEncodingService CreateContentEncoding(IClassFactory classFactory)
        {
           // The policy key is the full name of IContentEncodingService; its value is the name of
           // a type to create in place of the JSON default.
           string typeName = 
                classFactory.CreatePolicy<ISharedSettingsValueProvider>()
                    .GetStringPolicySetting(typeof (IContentEncodingService).FullName);

            if (!string.IsNullOrEmpty(typeName))
            {
                try
                {
                    return (IContentEncodingService) classFactory.CreatePolicy(Type.GetType(typeName, true));
                }
                catch (Exception e)
                {
                    // Any failure to load or create the named type is traced and falls through to
                    // the JSON encoder, so a bad setting never leaves the service missing.
                    Utils.Trace(e);
                }
            }
            return new ContentEncodingServiceJson();
        }

        /// <summary>
        /// When set, Preregister does not create the shared class factory instance. 
        /// </summary>
        public bool NoCacheInstance { get;set; }

        /// <summary>
        /// Pairs a creation delegate with a default captured at Initialize time. Create returns the
        /// delegate's result, or the default when that is null; before Initialize runs, the default
        /// is null.
        /// </summary>
        private class ServiceWithDefault<T> where T:class
        {
            private T defaultValue;
            
            public Func<IClassFactory, T> CoreDelegate { get; set; }

            public void Initialize(IClassFactory factory)
            {
                defaultValue = factory.CreatePolicy<T>();
                factory.Register(Create);
            }

            public T Create(IClassFactory factory)
            {
                T value = CoreDelegate(factory);
                
                return value ?? defaultValue;
            }
        }

        /// <exclude />
        public void Preregister()
        {
            // Creates the shared factory at most once, and only when caching is allowed.
            if (!NoCacheInstance && !ClassFactory.HasInstance)
            {
                ClassFactory.Instance = new ClassFactory(null);
            }
        }

        private static class LocalizationHelper
        {
            public static void RegisterLocalization(IClassFactory factory,
                ISettingsProvider coreSettingsProvider)
            {
                if (factory == null)
                {
                    throw new ArgumentNullException(nameof(factory));
                }
                if (coreSettingsProvider == null)
                {
                    throw new ArgumentNullException(nameof(coreSettingsProvider));
                }

                
                // A process-wide localization factory, configured from the current settings and
                // then registered into this factory.
                ILocalizationFactory localizationFactory = LocalizationFactory.Instance;
                // A missing setting reads as false, so caching stays on unless policy turns it
                // off.
                localizationFactory.NoCache = coreSettingsProvider.CurrentSettings.GetBoolPolicySetting
                    ("NoXmlResourceManagerLocalizationCache").GetValueOrDefault();

                localizationFactory.BrandingFilter = new SettingsDrivenBrandingProvider
                {
                    SettingsProvider = coreSettingsProvider
                };

                factory.Register(localizationFactory);

                

                FileLocalizationLoader fileLocalizationLoader = factory.CreatePolicy<FileLocalizationLoader>();
                factory.Register(fileLocalizationLoader);


                XmlResourceManagerLocalizationLoader xmlResourceManagerLocalizationLoader =
                    factory.CreatePolicy<XmlResourceManagerLocalizationLoader>();
                factory.Register(xmlResourceManagerLocalizationLoader);


                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    factory.Register(new RegistryLocalizationLoader(localizationFactory));
                }

                IResourceMessages resourceMessages = Utils.MessageData;
                // The check stops repeated Load calls from wrapping the message source again and
                // again; the first wrapper keeps the original source as its fallback.
                if (!(resourceMessages is LocalizedResourceMessages))
                {
                    Utils.MessageData =
                        new LocalizedResourceMessages(
                            localizationFactory.GetLocalization(resourceMessages.ResourceType),
                            resourceMessages,
                            localizationFactory.BrandingFilter);
                }


            }

            private class SettingsDrivenBrandingProvider : IBrandingFilter
            {
                public ISettingsProvider SettingsProvider { get; set; }

                #region IBrandingFilter Members

                /// <summary>
                /// Reads CurrentSettings at call time, so branding follows reloaded settings; with
                /// no provider or no settings the text passes through unchanged.
                /// </summary>
                public string ReplaceBrandingInformation(string value)
                {
                    var settings = SettingsProvider?.CurrentSettings;
                    return settings != null ? settings.ApplyBranding(value) : value;
                }

                #endregion
            }
        }
    }
}
