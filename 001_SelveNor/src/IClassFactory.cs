using System;

namespace SelveNor
{
    /// <summary>
    /// Descebes class factory contract to create, dispose and manage entities
    /// </summary>
    /// <remarks>
    /// Representation of Ioc interface
    /// </remarks>
    public interface IClassFactory : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether if singletons ignored when instantiate services
        /// </summary>
        bool OverrideExistingServicesWhenRegister { get; set; }

        /// <summary>
        /// Creates policy instance of powered by specified type if registered
        /// </summary>
        /// <typeparam name="T">exact interface type to find in factory</typeparam>
        /// <param name="ignoreSingletons">indicates whether should be used to ignore singletons under creation process</param>
        /// <returns>
        ///   instance or null if type haven't been registered
        /// </returns>
        T CreatePolicy<T>(bool ignoreSingletons) where T : class;

        /// <summary>
        /// Creates new instance by <see cref="Type"/>
        /// </summary>
        /// <param name="type">type to create instance</param>
        /// <returns>instance of provided service type</returns>
        object CreatePolicy(Type type);

        /// <summary>
        /// Creates policy instance of powered by specified type if registered
        /// </summary>
        /// <typeparam name="T">exact interface type to find in factory</typeparam>
        /// <returns>
        ///   instance or null if type haven't been registered
        /// </returns>
        T CreatePolicy<T>() where T : class;

        /// <summary>
        /// Creates policy instance of powered by specified type and registered with implementationKey
        /// </summary>
        /// <typeparam name="T">exact interface type to find in factory</typeparam>
        /// <param name="implementationKey">key that have been used to register instance</param>                
        /// <returns>
        ///   instance or null if type haven't been registered
        /// </returns>
        T CreatePolicy<T>(string implementationKey) where T : class;

        /// <summary>
        /// Register and instantiate singleton instance with type.
        /// </summary>
        /// <typeparam name="T">service type</typeparam>
        /// <typeparam name="TClass">service type instance type</typeparam>
        void Register<T, TClass>() where TClass : class, T;

        /// <summary>
        /// Register and not instantiate instance with type
        /// </summary>
        /// <typeparam name="T">desired type registration</typeparam>
        /// <typeparam name="TClass">type have to be instantiated</typeparam>
        /// <param name="singleton"><see langword="true"/> if service to be singleton instance, <see langword="false"/> otherwise</param>
        void Register<T, TClass>(bool singleton) where TClass : class, T;

        /// <summary>
        /// Register and not instantiate instance with type and unique key
        /// </summary>
        /// <typeparam name="T">desired type registration</typeparam>
        /// <typeparam name="TClass">type have to be instantiated</typeparam>
        /// <param name="implementationKey">string that uniquely identifiers instance</param>
        void Register<T, TClass>(string implementationKey) where TClass : class, T;

        /// <summary>
        /// Registers new instance, or reregisters existing instance if type or key defined
        /// and set singleton value to value if it's not already defined.
        /// </summary>
        /// <typeparam name="T">valid type for instance</typeparam>
        /// <param name="value">instance to register</param>
        void Reregister<T>(T value) where T : class;

        /// <summary>
        /// Register and instantiate instance of powered <see cref="Type"/>
        /// </summary>
        /// <typeparam name="T">Resolves desired type</typeparam>
        /// <param name="value">Singleton instance to register</param>
        void Register<T>(T value) where T : class;

        /// <summary>
        /// Register and instantiate instance of powered <see cref="Type"/>.
        /// ClassFactory object been built and proccessed by ClassFactoryObjectBuilder prior to actually return.
        /// </summary>
        /// <typeparam name="T">Resolves desired type</typeparam>
        /// <param name="constructor">Delegate that resolve class object instance. ClassFactory passed to parameters</param>
        void Register<T>(Func<IClassFactory, T> constructor) where T : class;

        /// <summary>
        /// Register initialize instance action that performs ClassFactoryObjectBuilder initialization
        /// to configure registered <see cref="Type"/> instance.
        /// </summary>
        /// <typeparam name="T">Resolves desired type</typeparam>
        /// <param name="initializer">Action to initialize object</param> 
        void RegisterInitializer<T>(Action<IClassFactory, T> initializer) where T : class;

        /// <summary>
        /// Register initialize instance action that performs ClassFactoryObjectBuilder initialization
        /// to configure registered <see cref="Type"/> instance.
        /// </summary>
        /// <typeparam name="T">Resolves desired type</typeparam>
        /// <param name="initializer">Action to initialize object</param> 
        /// <typeparam name="TC">Type that would be instantiated. T instance might not be registered</typeparam>
        void RegisterInitializer<T, TC>(Action<IClassFactory, TC> initializer) where TC : class, T;

        /// <summary>
        /// Gets a value indicating whether factory is disposed
        /// </summary>
        bool IsDisposed { get; }

        /// <summary>
        /// Gets a list of services that should be automatically disposed after factory disposed
        /// </summary>
        IDisposableServices DisposableServices { get; }

        /// <summary>
        /// Builds provided objects that additionally defined <see cref="IClassFactoryObjectBuilder"/> interface
        /// </summary>
        /// <param name="service">object to proccess</param>
        /// <param name="registerService">indicates should it be registered</param>
        void Buildup(object service, bool registerService);

        /// <summary>
        /// Builds provided objects that additionally defined <see cref="IClassFactoryObjectBuilder"/> interface
        /// </summary>
        /// <param name="service">object to proccess</param>
        /// <param name="registerService">indicates should it be registered</param>
        void Buildup(object service, bool registerService, Type[] initializeChain);

        /// <summary>
        /// Starts configuration process of class factory.
        /// Should be wrapped by using statements.
        /// Configurations destroyed automatically, after current configuration disposed.
        /// </summary>
        IDisposable StartConfiguration();
    }

    ///<summary>
    ///describes service to contain graph of dependent services
    ///</summary>
    public interface IDisposableServices
    {
        ///<summary>
        ///add to list of disposable services
        ///</summary>
        ///<param name="action">action that should be called after factory disposed</param>
        void RegisterDisposableCallback(Action action);

        /// <summary>
        /// Registers disposable service, that should be automatically disposed after
        /// class factory disposing events raised.
        /// </summary>
        /// <param name="service">
        /// Service that should be disposed with factory instance.
        /// </param>
        void RegisterDisposableService(IDisposable service);

        /// <summary>
        /// Registers disposable service, that should not be disposed automatically
        /// </summary>
        /// <param name="service">
        /// Service that should not be disposed with factory instance.
        /// </param>
        void RegisterNoAutoDispose(IDisposable service);

        /// <summary>
        /// Disponse registred service and unregisters service with it's graph
        /// </summary>
        /// <param name="service">service to dispose</param>
        void DisposeService(IDisposable service);
    }
}
