/*
 * Supplies the class factory system with one RegisterServices instance and declares the Windows
 * bootstrapper as its dependency; each enumeration creates new instances.
 */
using System.Collections.Generic;
using SelveNor;

namespace SelveNor
{
    public class WindowsUiBootstrapper : IClassFactoryBootstrapper
    {
        public IEnumerable<IClassFactoryAssemblyService> AllFactoryAssemblyServices
        {
            get
            {
                yield return new RegisterServices();
            }
        }

        public IEnumerable<IClassFactoryBootstrapper> Dependencies
        {
            get
            {
                yield return new SelveNor.Windows.WindowsBootstrapper();
            }
        }
    }

}
