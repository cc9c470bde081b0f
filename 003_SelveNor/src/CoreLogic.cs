using SelveNor.Services;
using SelveNor.Settings;

namespace SelveNor
{
    /// <summary>
    /// Service locator over a class factory: the services the uploader and the tracing module ask for,
    /// and the one settings file provider of that factory.
    /// </summary>
    public class CoreLogic
    {
        private static readonly object instanceLock = new object();
        private static CoreLogic instance;
        private SettingsProviderWorker settingsProviderWorker;
        private SettingsProviderFile settingsProviderFile;

        public CoreLogic(IClassFactory factory)
        {
            Factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>
        /// The CoreLogic of the shared <see cref="ClassFactory.Instance"/>; a new one is made when that factory changes.
        /// </summary>
        public static CoreLogic Instance
        {
            get
            {
                IClassFactory factory = ClassFactory.Instance;
                lock (instanceLock)
                {
                    if (instance == null || !ReferenceEquals(instance.Factory, factory))
                    {
                        instance = (factory as ClassFactory)?.HasDefinition(typeof(CoreLogic)) == true ? factory.CreatePolicy<CoreLogic>() : new CoreLogic(factory);
                    }
                    return instance;
                }
            }
        }

        public IClassFactory Factory { get; }

        public IErrorConverter ErrorConverter => Factory.CreatePolicy<IErrorConverter>();

        public IUiHelper UiHelper => Factory.CreatePolicy<IUiHelper>();

        public ILogonUiHelper LogonUiHelper => Factory.CreatePolicy<ILogonUiHelper>();

        public ITracingModule TracingModule => Factory.CreatePolicy<ITracingModule>();

        public SettingsProviderWorker SettingsProviderWorker
        {
            get
            {
                lock (instanceLock)
                {
                    return settingsProviderWorker ?? (settingsProviderWorker = new SettingsProviderWorker(
                        Factory.CreatePolicy<Settings.ValueProviders.SharedSettingsCombinedValueProvider>(), Factory));
                }
            }
        }

        /// <summary>The settings file provider (liquid.xml in the data folder); one per CoreLogic.</summary>
        public SettingsProviderFile SettingsProviderFile
        {
            get
            {
                SettingsProviderWorker worker = SettingsProviderWorker;
                lock (instanceLock)
                {
                    return settingsProviderFile ?? (settingsProviderFile = new SettingsProviderFile(worker, Factory));
                }
            }
        }

        public T Create<T>() where T : class => Factory.CreatePolicy<T>();

        public void CreatePolicy<T>(out T value) where T : class
        {
            value = Factory.CreatePolicy<T>();
        }

        /// <summary>Creates the service into <paramref name="field"/> when it is still null.</summary>
        public T Ensure<T>(ref T field) where T : class
        {
            return field ?? (field = Factory.CreatePolicy<T>());
        }
    }
}
