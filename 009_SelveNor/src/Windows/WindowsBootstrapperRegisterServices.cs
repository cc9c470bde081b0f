/*
 * Configures a class factory with the Windows-side service set and attaches localization to it.
 * Preregister can create the global ClassFactory, Register fills a factory, and Load sets the UI
 * culture and installs localization. Register and Load both get a CoreLogic from GetCoreLogic,
 * which shares the global CoreLogic only with the global factory. Some services are chosen at
 * resolve time from a policy setting named after their interface, falling back to a default
 * instance or to JSON encoding. LocalizedResourceMessages wraps the message table so that
 * localized text is preferred and fallback text gets branding.
 */
namespace SelveNor.Windows
{
  using System;
  using System.Runtime.InteropServices;
  using SelveNor.FileLocalization;
  using SelveNor.HttpHelpers;
  using SelveNor.Services;
  using SelveNor.Services.NetHttp;
  using SelveNor.Services.NetHttp.HttpRequestService;
  using SelveNor.Settings;
  using SelveNor.Settings.ValueProviders;
  using SelveNor.Wcf;
  using System.Reflection;
  using Localization;
  using Fta;

  public class WindowsBootstrapperRegisterServices : IClassFactoryAssemblyService
  {
    /// <summary>
    /// Lets a policy-chosen type take over a registration while keeping what the factory produced
    /// before as a fallback. Initialize must run after the regular registration of T, because it
    /// captures that registration's instance once and then replaces it with Create.
    /// </summary>
    private class ServiceWithDefault<T>
      where T : class
    {
      private T defaultValue;

      public Func<IClassFactory, T> CoreDelegate { get; set; }

      /// <summary>
      ///   Remembers runtime instance of T and registers new delegate for instance creation
      /// </summary>
      /// <param name="factory"></param>
      public void Initialize(IClassFactory factory)
      {
        defaultValue = factory.CreatePolicy<T>();
        factory.Register<T>(Create);
      }

      /// <summary>
      ///   Class factory registration method that tries CoreDelegate and falls back to the remembered default instance
      /// </summary>
      /// <param name="factory"></param>
      /// <returns></returns>
      public T Create(IClassFactory factory)
      {
        // CoreDelegate runs on every resolve. When it yields null, for example because no policy
        // names a type, the single instance captured in Initialize is handed out again.
        T result = CoreDelegate(factory);
        // if CoreDelegate returns nothing then defaultValue is used
        if (result == null)
        {
          result = defaultValue;
        }

        return result;
      }
    }

    /// <summary>
    /// Resolves IApiKeyStorage first from a type named by policy and otherwise from the instance
    /// registered before Initialize runs.
    /// </summary>
    private readonly ServiceWithDefault<IApiKeyStorage> apiKeyService = new ServiceWithDefault<IApiKeyStorage>
                                                                        {
                                                                          CoreDelegate = CreateServiceByPolicy<IApiKeyStorage>
                                                                        };

    public void Register(IClassFactory factory)
    {
      if (factory == null)
      {
        throw new ArgumentNullException("factory");
      }

      // Set first so that later registrations, including the second IHttpMessageHandlerFactory
      // registration in the Windows branch, can replace existing ones.
      factory.OverrideExistingServicesWhenRegister = true;

      // reregisters default objects builder
      var builder = new ReflectionObjectBuilder();
      builder.SetParent(factory);
      factory.Reregister<IClassFactoryObjectBuilder>(builder);

      factory.Register<IArchiveFileHandler, ZipFileHandler>();
      factory.Register<IFileDownloader, FileDownloader>(true);
      factory.Register<IFileContentDownloader, LocalFileSystemContentDownloader>();

      // Registered as a delegate, so the policy that picks the encoding is read when the service
      // is resolved, not now.
      factory.Register<IContentEncodingService>(CreateContentEncoding);
      factory.Register<ISerializer<Services.XmlServices.UploadSessionStorageXml>, XmlSerializer<Services.XmlServices.UploadSessionStorageXml>>();
      factory.Register<IFactory<IUploadAttachmentState>, Services.XmlServices.UploadSessionStorageXmlFactory>();

      factory.Register<ISettingsValidatorService, SettingsValidatorService>();

      factory.Register<ICultureManager, CultureThreadManager>(true);
      factory.Register<IDelegateListProvider>(c => new EventListDelegateProvider());

      // factory must be registered before our value provider is initialized
      factory.Register<IExceptionFactory, ExceptionFactory>();

      // overrides memory stream value from core
      var combinedProvider = SharedSettingsCombinedValueProvider.Instance;
      factory.Register(combinedProvider);

      factory.Register<IHttpClientFactory, HttpClientFactory>(true);
      factory.Register<IHttpMessageHandlerFactory, HttpClientHandlerFactory>(true);

      // Off Windows this branch is skipped. No registry settings provider is chained, no
      // IApiKeyStorage is registered here, and HttpClientHandlerFactory remains the message
      // handler factory.
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        factory.Register<IHttpsConfigurationService, HttpsConfigurationServiceWindows>(true);

        // windows provider is root because it has lowest priority of all because enabled only by admin
        combinedProvider.ChainedProviders.Add(SharedSettingsRegistryValueProvider.RootInstance);

        factory.Register<IApiKeyStorage, ApiKeyStorageCredentialStore>(true);

        factory.Register<IHttpMessageHandlerFactory, Http2WindowsHandlerFactory>(true);
      }
      else
      {
        factory.Register<IHttpsConfigurationService, HttpsConfigurationService>(true);
      }

      factory.Register<ILocalFileProvider, LocalFileProvider>();
      factory.Register<IProxyFactory, ProxyByConfigFactory>(true);

      // The same combined instance is registered under the interface, so every
      // CreatePolicy<ISharedSettingsValueProvider> call in this class reads through it, including
      // the registry provider chained on Windows.
      factory.Register<ISharedSettingsValueProvider>(combinedProvider);
      factory.Register(combinedProvider);
      factory.Register<IPolicyWorker, PolicyWorker>();

      factory.Register<ITracingModule, DefaultTracingModule>(true);
      // IHttpTracer requests are served by resolving ITracingModule, so both lead to the tracing
      // module registered above.
      factory.Register<IHttpTracer>(c => c.CreatePolicy<ITracingModule>());

      factory.Register<IWcfConnectionParameters, DefaultWcfUploaderConnectionParameters>();
      factory.Register<IUploaderServiceFactory, PassThroughUploaderServiceFactory>();

      // The first initializer fills a missing id and version only for
      // GenericEnvironmentInformation. The second applies policy-driven HTTPS and logging flags to
      // any IEnvironmentInformation.
      factory.RegisterInitializer<IEnvironmentInformation, GenericEnvironmentInformation>(UpdateGenericEnvironmentInformation);
      factory.RegisterInitializer<IEnvironmentInformation, IEnvironmentInformation>(UpdateAllEnvironmentInformation);
      factory.Register<ITraceWriter, WindowsTraceWriter>();

      factory.Register<IMimeDatabase, MimeDatabase>();
      factory.Register<TempFolderWorker, TempFolderWorker>(true);
      factory.Register<ILogonUiHelper, DummyLogonUiHelper>();
      factory.Register<IUiHelper, TraceUiHelper>();
      // Each TraceUiHelper receives a MessageBoxNotifyUiHelper as its chained notification when it
      // is initialized.
      factory.RegisterInitializer<IUiHelper, TraceUiHelper>((f, h) => h.ChainedNotification = f.CreatePolicy<MessageBoxNotifyUiHelper>());

      var coreLogic = GetCoreLogic(factory);
      // same as core, but with windows dependencies
      factory.Register<SettingsProviderWorker>(coreLogic.SettingsProviderWorker);

      var settingsProvider = coreLogic.SettingsProviderFile;
      factory.Register<ISettingsProvider>(settingsProvider);
      // Because this is a delegate, each request returns the provider's CurrentSettings at that
      // moment rather than the settings present during registration.
      factory.Register<ISelveNorServiceRequestSettings>(f => f.CreatePolicy<ISettingsProvider>().CurrentSettings);
      // The watcher is built right away over the same provider instance registered on the line
      // above.
      factory.Register<SettingsFileWatcher>(new SettingsFileWatcher(settingsProvider));

      // since tokens accept values in constructors they cannot be singletons
      factory.Register<IUploadInterface>(f => f.CreatePolicy<UploadInterfaceFactory>().CreateUploadInterface());

      factory.Register<ISessionApiKeyProvider, SessionApiKeyProviderDefaultBrowser>();
      // Must follow the Windows IApiKeyStorage registration, because Initialize captures the
      // instance that registration yields as its fallback before it re-registers IApiKeyStorage.
      apiKeyService.Initialize(factory);

      // The lambda captures this factory, so every culture lookup resolves ICultureManager again
      // at the time it is made.
      SelveNor.Localization.ComponentResourceManagerLocalization.CurrentUICultureDelegate = () => factory.CreatePolicy<ICultureManager>().CurrentUICulture;
    }

    private static T CreateServiceByPolicy<T>(IClassFactory classFactory) where T : class
    {
      // The policy key is the interface's full type name and its value a type name for
      // Type.GetType. An empty or missing value returns null, which makes ServiceWithDefault use
      // its fallback.
      var serviceType = classFactory.CreatePolicy<ISharedSettingsValueProvider>().GetStringPolicySetting(typeof(T).FullName);

      if (!string.IsNullOrEmpty(serviceType))
      {
        // throwOnError is true, so an unknown type name raises instead of returning null; the call
        // is wrapped in Utils.ExecuteAndLogError.
        return Utils.ExecuteAndLogError(() => (T)classFactory.CreatePolicy(Type.GetType(serviceType, true)));
      }

      return default(T);
    }

    private static CoreLogic GetCoreLogic(IClassFactory factory)
    {
      CoreLogic coreLogic;

      // Only a factory that is itself ClassFactory.Instance shares CoreLogic.Instance. Any other
      // factory gets a new CoreLogic registered into it on each call, so Register and Load each
      // build one.
      if (ClassFactory.HasInstance && ReferenceEquals(ClassFactory.Instance, factory))
      {
        // this is the only instance that stores settings file
        // on windows we need to override core object
        // since it is different class
        coreLogic = CoreLogic.Instance;
      }
      else
      {
        coreLogic = new CoreLogic(factory);
        factory.Register<CoreLogic>(coreLogic);
      }
      return coreLogic;
    }

    public void Load(IClassFactory factory)
    {
      if (factory == null)
      {
        throw new ArgumentNullException("factory");
      }

      // should be called before CoreLogic creation which also initializes branding
      factory.CreatePolicy<ISettingsLoader>().SetUiCulture();

      // Localization is tied to the CoreLogic's settings file provider, which also drives branding
      // and the cache flag.
      LocalizationHelper.RegisterLocalization(factory, GetCoreLogic(factory).SettingsProviderFile);
    }

    /// <summary>
    /// Fills in a missing application id and version from the entry assembly
    /// </summary>
    /// <param name="classFactory"></param>
    /// <param name="info"></param>
    private static void UpdateGenericEnvironmentInformation(IClassFactory classFactory, GenericEnvironmentInformation info)
    {
      // GetEntryAssembly can return null, for example when unmanaged code started the process, so
      // the executing assembly is used instead.
      var appName = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName();
      if (string.IsNullOrEmpty(info.HostApplicationOrPluginId))
      {
        info.HostApplicationOrPluginId = appName.Name;
      }

      // A version such as 0.9 counts as unset and is replaced; 1.0 and above are kept.
      if (info.AppVersion.Major <= 0)
      {
        info.AppVersion = appName.Version;
      }
    }

    private static void UpdateAllEnvironmentInformation(IClassFactory classFactory, IEnvironmentInformation info)
    {
      var provider = classFactory.CreatePolicy<ISharedSettingsValueProvider>();
      if (provider != null)
      {
        // VerifySSL true keeps insecure HTTPS off, false turns it on, and a missing value leaves
        // it unchanged. Verbose logging is overwritten in every case.
        var secure = provider.GetBoolPolicySetting("VerifySSL");
        if (secure.HasValue)
        {
          info.AllowInsecureHttps = !secure.Value;
        }

        info.VerboseLoggingEnabled = provider.IsVerboseSettingsEnabled();
      }
    }

    /// <summary>
    /// HTTP Encoding factory provider.
    /// Default json
    /// </summary>
    /// <param name="classFactory"></param>
    /// <returns></returns>
    private static IContentEncodingService CreateContentEncoding(IClassFactory classFactory)
    {
      var contentEncodingServiceKey = classFactory.CreatePolicy<ISharedSettingsValueProvider>().GetStringPolicySetting(typeof(IContentEncodingService).FullName);

      // A configured type that cannot be found, built or cast to IContentEncodingService is
      // traced, and the JSON encoder is used instead.
      if (!string.IsNullOrEmpty(contentEncodingServiceKey))
      {
        try
        {
          return (IContentEncodingService)classFactory.CreatePolicy(Type.GetType(contentEncodingServiceKey, true));
        }
        catch (Exception e)
        {
          Utils.Trace(e);
        }
      }

      return new ContentEncodingServiceJson();
    }

    public void Preregister()
    {
      // The global instance is created at most once and never when NoCacheInstance is set; an
      // existing global factory is kept.
      if (!NoCacheInstance && !ClassFactory.HasInstance)
      {
        ClassFactory.Instance = new ClassFactory(null);
      }
    }

    public bool NoCacheInstance { get; set; }

    #region Local Language files
    private static class LocalizationHelper
    {
      private class SettingsDrivenBrandingProvider : IBrandingFilter
      {
        public ISettingsProvider SettingsProvider { get; set; }

        /// <summary>
        /// Replace all known keys for application branding.
        /// </summary>
        /// <param name="value">String that might contain branding keywords</param>
        /// <returns>Branded string.</returns>
        public string ReplaceBrandingInformation(string value)
        {
          // Returns the input unchanged when the provider, its current settings or the branded
          // result is null.
          return SettingsProvider?.CurrentSettings?.ApplyBranding(value) ?? value;
        }
      }

      public static void RegisterLocalization(IClassFactory factory, ISettingsProvider coreSettingsProvider)
      {
        if (factory == null)
        {
          throw new ArgumentNullException("factory");
        }

        if (coreSettingsProvider == null)
        {
          throw new ArgumentNullException("coreSettingsProvider");
        }

        var localizationFactory = LocalizationFactory.Instance;
        // A missing policy value leaves caching on.
        localizationFactory.NoCache = coreSettingsProvider.CurrentSettings.GetBoolPolicySetting("NoXmlResourceManagerLocalizationCache") ?? false;
        localizationFactory.BrandingFilter = new SettingsDrivenBrandingProvider
                                             {
                                               SettingsProvider = coreSettingsProvider
                                             };
        // loader must be registered before assignment to Utils.MessageData
        factory.Register<ILocalizationFactory>(localizationFactory);

        var fileLocalizationLoader = factory.CreatePolicy<FileLocalizationLoader>();
        factory.Register(fileLocalizationLoader);
        var xmlResourceManagerLocalizationLoader = factory.CreatePolicy<XmlResourceManagerLocalizationLoader>();
        factory.Register(xmlResourceManagerLocalizationLoader);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
          factory.Register(new RegistryLocalizationLoader(localizationFactory));
        }
        // applies branding to the messages
        var messageData = Utils.MessageData;
        // This check keeps a repeated Load from wrapping an already localized message table a
        // second time.
        if (!(messageData is LocalizedResourceMessages))
        {
          Utils.MessageData = new LocalizedResourceMessages(
            localizationFactory.GetLocalization(messageData.ResourceType), messageData, localizationFactory.BrandingFilter);
        }
      }
    }
    #endregion
  }

  /// <summary>
  /// Looks up message strings in a localization first and in the wrapped message table second.
  /// </summary>
  internal class LocalizedResourceMessages : IResourceMessages
  {
    private readonly ILocalization _lookup;
    private readonly IResourceMessages _fallback;
    private readonly IBrandingFilter _branding;

    public Type ResourceType
    {
      get
      {
        return _fallback.ResourceType;
      }
    }

    public string this[string propertyName]
    {
      get
      {
        // Localized text is returned as is, without branding; only fallback text passes through
        // the branding filter. An empty localized string counts as missing.
        var value = _lookup.GetString(propertyName);
        if (!string.IsNullOrEmpty(value))
        {
          return value;
        }
        return _branding.ReplaceBrandingInformation(_fallback[propertyName]);
      }
    }

    public LocalizedResourceMessages(ILocalization lookup, IResourceMessages fallback, IBrandingFilter branding)
    {
      _lookup = lookup;
      _fallback = fallback;
      _branding = branding;
    }
  }
}
