/*
 * Supplies the class factory with one Windows service-registration set and no dependent
 * bootstrappers.
 */
namespace SelveNor.Windows
{
    public class WindowsBootstrapper : IClassFactoryBootstrapper
    {
        public IEnumerable<IClassFactoryAssemblyService> AllFactoryAssemblyServices
        {
            get
            {
                // NoCacheInstance is read each time the sequence is enumerated, so a later change
                // affects only later enumerations.
                yield return new WindowsBootstrapperRegisterServices()
                {
                    NoCacheInstance = NoCacheInstance
                };
            }
        }

        public bool NoCacheInstance { get; set; }

        public IEnumerable<IClassFactoryBootstrapper> Dependencies
        {
            get { yield break; }
        }
    }
}
