namespace SelveNor
{
    /// <summary>
    /// Defines interface for common logic of all factory assemblies participating IOC architecture.
    /// This intntended to extend capabilities of class factory system by invoking assemblies registration methods 
    /// or assemblies services instantiation (in specific order, defined by <see cref="IClassFactoryBootstrapper.Dependencies"/> and <see cref="IClassFactoryBootstrapper.AllFactoryAssemblyServices"/> interaction rules).
    /// </summary>
    public interface IClassFactoryAssemblyService
    {
        /// <summary>
        /// Invoked after start new IOC configuration 
        /// to preregister dependent factory dependency instances
        /// before Register method invoked by ioc system to register all other registrations
        /// </summary>
        void Preregister();

        /// <summary>
        /// Invoked during IOC system configuration to perform instances registration in ioc class factory
        /// </summary>
        /// <param name="factory">
        /// Factory instance that should be used to register any type of dependencies avaible in assemblies.
        /// </param>
        void Register(IClassFactory factory);

        /// <summary>
        /// Invoked once after all dependency assemblies typeinstances registrations completed
        /// </summary>
        /// <param name="factory">
        /// Factory instance that should be used to create any services defined in assemblies.
        /// </param>
        void Load(IClassFactory factory);
    }
}
