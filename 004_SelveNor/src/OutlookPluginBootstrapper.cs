using System.Collections.Generic;

namespace SelveNor
{
    /// <summary>
    /// The add-in's start-up configuration of the class factory: the Windows and WinForms UI services (message
    /// boxes, the UI thread's context), then the add-in's own.
    /// </summary>
    internal sealed class OutlookPluginBootstrapper : IClassFactoryBootstrapper
    {
        public IEnumerable<IClassFactoryBootstrapper> Dependencies
        {
            get { yield return new WindowsUiBootstrapper(); }
        }

        public IEnumerable<IClassFactoryAssemblyService> AllFactoryAssemblyServices
        {
            get { yield return new AddinResourcesAssemblyService(); }
        }
    }
}
