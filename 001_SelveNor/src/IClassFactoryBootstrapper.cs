using System;
using System.Collections.Generic;

namespace SelveNor
{
    /// <summary>
    /// Defines bootstrap information for all factory assemblies participating IOC architecture.
    /// This intntended to extend capabilities of class factory system by invoking assemblies registration methods 
    /// or assemblies services instantiation (in specific order, defined by <see cref="Dependencies"/> and <see cref="AllFactoryAssemblyServices"/> interaction rules).
    /// </summary>
    /// <remarks>
    /// Each assembly that participates in ioc architecture should have it's own class library to define class factory register methods.
    /// Class libraries should have references to all needed assemblies to create instances of it's types.
    /// Each class factory library should have unique instance of bootstrapper, that is visible to ioc system.
    /// Idealy bootstrapper should have internal visiblity
    /// </remarks>
    public interface IClassFactoryBootstrapper
    {
        /// <summary>
        /// Gets a list of all dependent bootstrappers objects, 
        /// that would be registered and bootstrapped correctly before current library type is processed by ioc system
        /// </summary>
        /// <remarks>
        /// Any dependencies would be used in original order, defined by return object.
        /// If any circular dependencies exists (bootstrapper A depend on bootstrapper B which depend on A)
        /// InvalidOperationException  exception would be thrown while system would start ioc configuration
        /// </remarks>
        IEnumerable<IClassFactoryBootstrapper> Dependencies { get; }

        /// <summary>
        /// Gets list of all assemblies service instances to participate ioc logic.
        /// This objects can be global for all libraries or specific.
        /// </summary>
        /// <remarks>
        /// If any assembly used that not inherited by this returned list, or not in it's dependency bootstappers, 
        /// then this assembly type services information would not be invoked.
        /// Returned list also the only way to set dependency assemblies global execution order.
        /// Order can be overrided via using <see cref="Dependencies"/> entity.
        /// Order can be also overrided via inheritance and visiblity control of each bootstapper entity.
        /// Bootsrappers can be not used by instantinate inheritance or visiblity rules.
        /// </remarks>
        IEnumerable<IClassFactoryAssemblyService> AllFactoryAssemblyServices { get; }
    }
}
