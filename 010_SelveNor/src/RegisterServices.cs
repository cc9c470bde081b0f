using SelveNor.Settings;

namespace SelveNor
{
    /// <summary>
    /// Registers the WinForms UI services of this library on top of the Windows services (see
    /// <see cref="WindowsUiBootstrapper"/>, which runs after WindowsBootstrapper's registrations).
    /// </summary>
    public class RegisterServices : IClassFactoryAssemblyService
    {
        public void Preregister()
        {
        }

        public void Register(IClassFactory factory)
        {
            // These replace the trace-only helpers the Windows services registered.
            factory.OverrideExistingServicesWhenRegister = true;

            factory.Register<IWinUiHelper, UiHelperWinForm>(true);
            factory.Register<IUiHelper>(f => f.CreatePolicy<IWinUiHelper>().NotificationHelper);
            factory.Register<ILogonUiHelper>(f => new LogonUiHelper(f.CreatePolicy<IWinUiHelper>()));
            factory.Register<IWindowsFormsUIContextInstaller, WindowsFormsUiContextInstaller>(true);
            // One host factory, so CloseAllDialogs finds the hosts DisplayUploadProgressDialog opened.
            factory.Register<IUIHostFactory, WindowsFormUIHostFactory>(true);
            factory.Register<IFileItemMetadataProcessorFactory>(f => new FileItemMetadataProcessorFactory(f.CreatePolicy<ISettingsProvider>()));
        }

        public void Load(IClassFactory factory)
        {
        }
    }
}
