using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace SelveNor
{
	/// <summary>
	/// Provide a free-form class factory with dependency injection system
	/// Registration is based on interface, object constructor is never called (or it can be called for singles, but not always, so constructor shouldn't be used for init code)
	/// Supports delegates, can register non-default constructors.
	/// </summary>
	public sealed class ClassFactory : IClassFactory, IDisposable
	{
		/// <summary>
		/// Set once Shutdown runs so that Instance returns null afterwards instead of throwing.
		/// </summary>
		private static bool isShutDown;

		/// <summary>
		/// Call this method if your library is used in a service, web site, or an app that
		/// allows the app to be unloaded from one time to another without actual app shutdown
		/// to ensure new instance will be created.
		/// Supposed to be called whenever the hosting app is shutdown or reconfigured.
		/// </summary>
		public static void Shutdown()
		{
			// Calling Shutdown a second time does nothing, because _instance is already null.
			if (_instance != null)
			{
				isShutDown = true;

				_instance.Dispose();

				_instance = null;
			}
		}

		public IDisposableServices DisposableServices
		{
			get { return disposableServices; }
		}

		public void Dispose()
		{
			// The guard keeps the shared service set from being disposed twice, since that set
			// lists this factory itself when it is registered as a service.
			if (!isDisposing)
			{
				isDisposing = true;

				disposableServices.Dispose();
			}

			// A clone shares these dictionaries with its source, so clearing them here also
			// empties the source and any other clones.
			mappedSingletons.Clear();
			mappedTypes.Clear();

			IsDisposed = true;
		}

		public bool IsDisposed { get; private set; }

		void RegisterIfDisposableService(object service)
		{
			var ds = service as IDisposable;

			if (ds != null)
			{
				DisposableServices.RegisterDisposableService(ds);
			}
		}

		public ClassFactory Clone()
		{
			return new ClassFactory(this);
		}

		/// <summary>
		/// The clone shares the registration dictionaries by reference and gets its own
		/// DisposableServices, so a registration made on either side is visible to both.
		/// </summary>
		ClassFactory(ClassFactory source)
		{
			mappedSingletons = source.mappedSingletons;

			mappedTypes = source.mappedTypes;

			typeInitializers = source.typeInitializers;

			keyedTypes = source.keyedTypes;
		}

		private readonly DisposableServices disposableServices = new DisposableServices();
		private readonly Dictionary<TypeWithKey, Type> keyedTypes = new Dictionary<TypeWithKey, Type>();
		private readonly Dictionary<Type, Type> mappedTypes = new Dictionary<Type, Type>();
		private readonly Dictionary<Type, object> mappedSingletons = new Dictionary<Type, object>();
		private readonly Dictionary<Type, List<Tuple<Type, Delegate>>> typeInitializers = new Dictionary<Type, List<Tuple<Type, Delegate>>>();

		private bool isDisposing;

		/// <summary>
		/// Create just a minimal factory, registering itself only. It is not singleton, you can use it as a local child factory, for example
		/// </summary>
		ClassFactory()
		{
			// The factory registers itself first so that IClassFactory is resolved as this same
			// instance.
			Register<IClassFactory>(this);

			Register<HttpHelpers.ITextSanitizer, HttpHelpers.NoTextSanitizer>();

			Register<IErrorConverter, Services.DefaultErrorConverter>();
			Register<IEnvironmentInformation, Services.GenericEnvironmentInformation>();
			Register<Services.IVersionCompatibilityChecker, Services.VersionCompatibilityCheckerSameBuild>();
			Register<Services.IFormatter, Services.DefaultFormatter>();

			Register<IDisposableServices>(disposableServices);

			Register<Services.IApiKeyStorage, Services.PlainApiKeyStorage>();

			// Registered as a lazy singleton: the null entry is filled in on the first
			// CreatePolicy call.
			Register<Settings.ISettingsLoader, Settings.SettingsLoader>(true);
		}

		/// <summary>
		/// Create a factory for a bootstrap
		/// </summary>
		public ClassFactory(IClassFactoryBootstrapper bootstrapper) : this(bootstrapper, true)
		{
		}

		/// <summary>
		/// Create a factory for a bootstrap
		/// </summary>
		public ClassFactory(IClassFactoryBootstrapper bootstrapper, bool loadServices) : this()
		{
			if (bootstrapper != null)
			{
				// Every service gets Preregister before any of them gets Register, so
				// registrations can rely on preregistration having run everywhere.
				foreach (var s in bootstrapper.AllFactoryAssemblyServices)
				{
					s.Preregister();
				}

				foreach (var s in bootstrapper.AllFactoryAssemblyServices)
				{
					s.Register(this);
				}

				if (loadServices)
				{
					// now resolve services
					LoadServices(bootstrapper);
				}
			}
		}

		/// <summary>
		/// Some services can't be initialized lazily and have to be initialized right in the beginning of program maybe
		/// That's not lazy-loaded service then :)
		/// </summary>
		/// <param name="bootstrapper">Assembly to load services for</param>
		public void LoadServices(IClassFactoryBootstrapper bootstrapper)
		{
			if (bootstrapper != null)
			{
				foreach (var s in bootstrapper.AllFactoryAssemblyServices)
				{
					s.Load(this);
				}
			}
		}

		#region Register factories
		/// <summary>
		/// You can register custom factory implementation with delegate (lambda)
		/// </summary>
		/// <typeparam name="T">The interface to create</typeparam>
		/// <param name="constructor">Constructor method</param>
		public void Register<T>(Func<IClassFactory, T> constructor) where T : class
		{
			// The delegate is stored as an IFactory<T> singleton, and CreatePolicy<T> only uses it
			// when there is no direct mapping or singleton for T.
			Register<IFactory<T>>(new FactoryByAction<T>(constructor));

			if (OverrideExistingServicesWhenRegister)
			{
				// Removing the direct mappings lets the delegate take over, because they would
				// otherwise be found before it.
				mappedSingletons.Remove(typeof(T));
				mappedTypes.Remove(typeof(T));
			}
		}

		private class FactoryByAction<T> : IFactory<T>, IHasDependencyFactory
		{
			private readonly Func<IClassFactory, T> action;

			public FactoryByAction(Func<IClassFactory, T> action)
			{
				this.action = action;
			}

			public IClassFactory DependencyFactory { get; set; }

			public T Create()
			{
				return action(DependencyFactory);
			}
		}

		private struct TypeWithKey : IEquatable<TypeWithKey>
		{
			private readonly Type _type;
			private readonly string _key;

			public TypeWithKey(Type type, string key)
			{
				_type = type;
				// Keys are upper-cased, so lookup ignores case: "Json" and "JSON" find the same
				// entry.
				_key = key?.ToUpperInvariant();
			}

			public override int GetHashCode()
			{
				// A null type or null key adds 0 to the hash.
				return (_type?.GetHashCode() ?? 0) ^ (_key?.GetHashCode() ?? 0);
			}

			public override bool Equals(object obj)
			{
				return obj is TypeWithKey && Equals((TypeWithKey)obj);
			}

			public bool Equals(TypeWithKey other)
			{
				return _type == other._type && _key == other._key;
			}
		}

		/// <summary>
		/// Register implementation by alternate key.
		/// </summary>
		/// <typeparam name="T">Interface to create</typeparam>
		/// <typeparam name="TC">Class implementing interface T</typeparam>
		/// <param name="implementationKey">implementation key</param>
		public void Register<T, TC>(string implementationKey) where TC : class, T
		{
			if (implementationKey == null)
				throw new ArgumentNullException("implementationKey");

			var key = new TypeWithKey(typeof(T), implementationKey);

			// Without override the first registration wins, and later ones for the same key are
			// ignored.
			if (OverrideExistingServicesWhenRegister || !keyedTypes.ContainsKey(key))
			{
				keyedTypes[key] = typeof(TC);
			}
		}

		/// <summary>
		/// Create policy implementation by key
		/// </summary>
		/// <typeparam name="T">Interface type to create</typeparam>
		/// <param name="implementationKey">key specified during the creation</param>
		/// <returns>Object built</returns>
		public T CreatePolicy<T>(string implementationKey) where T : class
		{
			var key = new TypeWithKey(typeof(T), implementationKey);

			// A null key is allowed here and matches no registration, because Register rejects
			// null keys.
			if (!keyedTypes.ContainsKey(key))
				throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Implementation key {0} not defined for type {1}", implementationKey, typeof(T).FullName));

			return (T)CreatePolicy(keyedTypes[key]);
		}

		/// <summary>
		/// Register non-singleton implementation
		/// </summary>
		/// <typeparam name="T">Interface to create</typeparam>
		/// <typeparam name="TC">Class implementing interface T</typeparam>
		public void Register<T, TC>() where TC : class, T
		{
			Register<T, TC>(false);
		}

		/// <summary>
		/// Register interface implementation
		/// </summary>
		/// <typeparam name="T">Interface to create</typeparam>
		/// <typeparam name="TC">Class implementing interface T</typeparam>
		/// <param name="singleton">Is the class factory singleton?</param>
		public void Register<T, TC>(bool singleton) where TC : class, T
		{
			// The first mapping wins unless override is on, so bootstrapped defaults can be
			// replaced only with OverrideExistingServicesWhenRegister.
			if (OverrideExistingServicesWhenRegister || !mappedTypes.ContainsKey(typeof(T)))
			{
				mappedTypes[typeof(T)] = typeof(TC);
			}

			if (singleton)
			{
				if (OverrideExistingServicesWhenRegister || !mappedSingletons.ContainsKey(typeof(T)))
				{
					// A null entry marks the singleton as pending, and the first resolution builds
					// it and stores it here.
					mappedSingletons[typeof(T)] = null;
				}
			}
		}

		/// <summary>
		/// Override services when reregistering implementation for an interface?
		/// </summary>
        public bool OverrideExistingServicesWhenRegister { get; set; }

		/// <summary>
		/// Register self-objects
		/// </summary>
		/// <typeparam name="T">Object to create</typeparam>
		public void Register<T>() where T : class
		{
			Register<T>(default(T));
		}

		/// <summary>
		/// Register a singleton service via unambigous implementation (e.g. providing a lambda expression)
		/// </summary>
		/// <typeparam name="T">Singleton or service</typeparam>
		/// <param name="value">Object to register</param>
		public void Register<T>(T value) where T : class
		{
			// A null value maps the type to itself, and it is then built on demand as a
			// non-singleton.
			if (value == null)
			{
				if (!mappedTypes.ContainsKey(typeof(T)))
				{
					mappedTypes[typeof(T)] = typeof(T);
				}
			}
			else if (OverrideExistingServicesWhenRegister || !mappedSingletons.ContainsKey(typeof(T)))
			{
				mappedSingletons[typeof(T)] = value;

				// A registered instance that implements IDisposable gets disposed at shutdown.
				RegisterIfDisposableService(value);
			}
		}

		/// <summary>
		/// Determine whether the service is mapped
		/// </summary>
		/// <param name="type">The interface to find</param>
		/// <returns>Is it mapped?</returns>
		public bool HasDefinition(Type type)
		{
			return mappedSingletons.ContainsKey(type) || mappedTypes.ContainsKey(type);
		}
		#endregion

		#region Create Polcies
		/// <summary>
		/// Create a non-singleton object from class factory
		/// </summary>
		/// <typeparam name="T">Defined or registered class</typeparam>
		/// <returns>Interface to an object</returns>
		public T CreatePolicy<T>() where T : class
		{
			return CreatePolicy<T>(false);
		}

		public object CreatePolicy(Type type)
		{
			// The non-generic path ignores singletons and has no IFactory fallback.
			return CreatePolicy(type, true, null);
		}

		/// <summary>
		/// Create an object from class factory
		/// </summary>
		/// <typeparam name="T">Defined or registered class</typeparam>
		/// <param name="ignoreSingletons">Do not use singleton policies?</param>
		/// <returns>Interface to an object</returns>
		public T CreatePolicy<T>(bool ignoreSingletons) where T : class
		{
			return (T)CreatePolicy(typeof(T), ignoreSingletons, () =>
				{
					if (HasDefinition(typeof(IFactory<T>)))
					{
						var factory = CreatePolicy<IFactory<T>>();

						// The dependency factory is set on every call, so the delegate always
						// receives this factory.
						factory.DependencyFactory = this;

						return factory.Create();
					}

					return null;
				});
		}

		private object CreatePolicy(Type type, bool ignoreSingletons, Func<object> lastAttempt)
		{
			var helper = new ObjectBuilderHelper(this);

			return helper.CreatePolicy(type, ignoreSingletons, lastAttempt);
		}
		#endregion

		#region Initializers
		/// <summary>
		/// Initializers are able to prepare object instance with code, which would never be inclulded to the constructor
		/// </summary>
		/// <typeparam name="T">Type of object to initialize</typeparam>
		/// <param name="initializer">Callback method, which will receive the object instance and IClassFactory for its creation</param>
		public void RegisterInitializer<T>(Action<IClassFactory, T> initializer) where T : class
		{
			RegisterInitializer<T, T>(initializer);
		}

		/// <summary>
		/// Initializers are able to prepare object instance with code, which would never be inclulded to the constructor
		/// </summary>
		/// <typeparam name="T">Type of object to initialize</typeparam>
		/// <typeparam name="TC">Type of object (or child) you want to initialize</typeparam>
		/// <param name="initializer">Callback method, which will receive the object instance and IClassFactory for its creation</param>
		public void RegisterInitializer<T, TC>(Action<IClassFactory, TC> initializer) where TC : class, T
		{
			var type = typeof(T);

			List<Tuple<Type, Delegate>> initializers;

			if (typeInitializers.ContainsKey(type))
			{
				initializers = typeInitializers[type];
			}
			else
			{
				initializers = new List<Tuple<Type, Delegate>>();

				typeInitializers[type] = initializers;
			}

			initializers.Add(Tuple.Create(typeof(TC), (Delegate)initializer));
		}
		#endregion

		#region Implement IClassFactoryObjectBuilder
		public void Buildup(object service, bool registerService)
		{
			var helper = new ObjectBuilderHelper(this);

			helper.Buildup(service, registerService);
		}

		[SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
		class ObjectBuilderHelper
		{
			readonly Dictionary<Type, Type> mappedTypes;
			readonly Dictionary<Type, object> mappedSingletons;
			readonly Dictionary<Type, List<Tuple<Type, Delegate>>> typeInitializers;
			readonly ClassFactory _parent;

			public ObjectBuilderHelper(ClassFactory parent)
			{
				this._parent = parent;

				mappedSingletons = parent.mappedSingletons;

				mappedTypes = parent.mappedTypes;

				typeInitializers = parent.typeInitializers;
			}

			IClassFactoryObjectBuilder _objectBuilder;
			private IClassFactoryObjectBuilder ObjectBuilder
			{
				get
				{
					if (_objectBuilder == null)
					{
						// The object builder is resolved as a singleton, and the helper throws if
						// none is registered.
						_objectBuilder = PickSingletonPolicy<IClassFactoryObjectBuilder>();

						_objectBuilder.SetParent(_parent);
					}

					return _objectBuilder;
				}
			}

			public void Buildup(object service, bool autoDispose)
			{
				if (service == null)
				{
					throw new ArgumentNullException("service");
				}

				ObjectBuilder.InjectDependentProperties(service);

				if (autoDispose)
				{
					_parent.RegisterIfDisposableService(service);
				}
			}

			private T PickSingletonPolicy<T>()
			{
				return (T)PickSingletonPolicy(typeof(T));
			}

			/// <summary>
			/// A missing key is turned into InvalidOperationException that names the type.
			/// </summary>
			private object PickSingletonPolicy(Type serviceType)
			{
				try
				{
					return mappedSingletons[serviceType];
				}
				catch (KeyNotFoundException)
				{
					throw new InvalidOperationException(FormattableString.Invariant($"Singleton type not found: {serviceType.FullName}"));
				}
			}

			public object CreatePolicy(Type serviceType, bool ignoreSingletons, Func<object> lastAttempt)
			{
				object result = null;

				var init = true;

				var autoDispose = true;

				// by name all disposable helper objects still should not be disposed, because they are considered to be owned by their singleton parents
				if (serviceType.Name.EndsWith("Helper", StringComparison.OrdinalIgnoreCase)) autoDispose = false;

				// The singleton check comes before the mapping check; mappedTypes only supplies
				// the concrete class for a pending singleton.
				if (!ignoreSingletons && mappedSingletons.ContainsKey(serviceType))
				{
					result = PickSingletonPolicy(serviceType);

					if (result == null)
					{
						var mappedType = mappedTypes.ContainsKey(serviceType) ? mappedTypes[serviceType] : null;

						var realType = mappedType ?? serviceType;

						result = ObjectBuilder.CreateObjectByType(realType, true);

						// Caching the instance here means later requests return it without
						// building it or running initializers again.
						mappedSingletons[serviceType] = result;

						// A singleton built here is not put in the disposable set, so its release
						// is left to the singleton set.
						autoDispose = false; // the service set will take involve singleton disposal
					}

					// Initializers run only on newly built non-singletons; a singleton built here
					// skips them too.
					init = false;
				}
				else if (mappedTypes.ContainsKey(serviceType))
				{
					var type = mappedTypes[serviceType];

					result = ObjectBuilder.CreateObjectByType(type, false);
				}
				else if (lastAttempt != null)
				{
					result = lastAttempt();
				}

				// last attempt for non-explicitly registered types
				if (result == null)
				{
					// An unregistered concrete type is built directly as a last resort.
					result = ObjectBuilder.CreateObjectByType(serviceType, true);
				}

				if (result != null)
				{
					if (init)
					{
						Initialize(serviceType, result);
					}

					// Dependency properties are injected every time, cached singletons included.
					Buildup(result, autoDispose);
				}

				return result;
			}

			void Initialize(Type serviceType, object obj)
			{
				if (typeInitializers.ContainsKey(serviceType))
				{
					Type objType = null;

					foreach (var init in typeInitializers[serviceType])
					{
						// An initializer runs when it was registered for the requested type, or
						// for the exact runtime type of the object; base classes of that type do
						// not count.
						if (init.Item1 == serviceType || (init.Item1 == (objType ?? (objType = obj.GetType()))))
						{
							init.Item2.DynamicInvoke(_parent, obj);
						}
					}
				}
			}
		} // nested
		#endregion

		#region Singleton methods of IClassFactoryFactory and IClassFactoryManager and DisposableHandler

		public static bool HasInstance
		{
			get { return _instance != null; }
		}

		public static void Create<T>(out T value) where T : class
		{
			Create<T>(out value, false);
		}

		public static void Create<T>(out T value, bool registerAsSingleton) where T : class
		{
			value = Instance.CreatePolicy<T>();

			if (registerAsSingleton)
			{
				Instance.Register<T>(value);
			}
		}

		public static DisposableHandler<T> WrapDisposable<T>(Func<T> disposableObject) where T : class, IDisposable
		{
			return new DisposableHandler<T>(disposableObject);
		}

		public static DisposableHandler<T> WrapDisposable<T>(T disposableObject) where T : class, IDisposable
		{
			return new DisposableHandler<T>(disposableObject);
		}


		static IClassFactory _instance;

		public static IClassFactory Instance
		{
			get
			{
				// Before any bootstrap this throws; after Shutdown it returns null.
				if (_instance == null && isShutDown == false)
					throw new InvalidOperationException();

				return _instance;
			}

			set { _instance = value; }
		}

		/// <summary>
		/// Dependencies are collected depth-first, so they are preregistered and ordered before the
		/// bootstrapper that depends on them.
		/// </summary>
		private static void CollectServices(IClassFactoryBootstrapper bootstrapper, List<IClassFactoryAssemblyService> allServices)
		{
			foreach (var dep in bootstrapper.Dependencies)
			{
				CollectServices(dep, allServices);
			}

			foreach (var s in bootstrapper.AllFactoryAssemblyServices)
			{
				s.Preregister();

				allServices.Add(s);
			}
		}

		/// <summary>
		/// Automatically register and load services recursively within initializer and its dependents
		/// </summary>
		/// <param name="bootstrapper">Definition with list of initializers of assembly services</param>
		public static void Bootstrap(IClassFactoryBootstrapper bootstrapper)
		{
			if (_instance != null)
			{
				throw new InvalidOperationException("Cannot bootstrap: already initialized");
			}

			if (bootstrapper == null)
			{
				throw new ArgumentNullException("bootstrapper");
			}

			var allServices = new List<IClassFactoryAssemblyService>();

			CollectServices(bootstrapper, allServices);

			if (!allServices.Any())
			{
				throw new InvalidOperationException("Cannot bootstrap: no assembly services");
			}

			// Some Preregister call must assign Instance; the bootstrap depends on that side
			// effect.
			var localInstance = _instance;

			if (localInstance == null)
			{
				throw new InvalidOperationException("Cannot bootstrap: an initializer must have set ClassFactory.Instance on its PreRegister method but that did not happen");
			}

			// first all
			foreach (var s in allServices)
			{
				s.Register(localInstance);
			}

			// then load
			foreach (var s in allServices)
			{
				s.Load(localInstance);
			}

			_instance = localInstance;
		}
		#endregion
	}
}
