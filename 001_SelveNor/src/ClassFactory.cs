using System;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using SelveNor.HttpHelpers;
using SelveNor.Settings;
using SelveNor.Services;

namespace SelveNor {
	/// <summary>
	/// Main class to load and manage dependency injection for SelveNor core library
	/// </summary>
	public sealed class ClassFactory : IClassFactory {
		/// <summary>
		/// This is a configuration scope. Each added service gets BeginInit immediately and its
		/// EndInit is queued. Disposing the scope runs the queued actions in the order they were
		/// added.
		/// </summary>
		private sealed class DisposableActionWrapper : IDisposable {
			public List<Action> Actions { get; } = new List<Action>();

			public void Dispose() { Actions.ExecuteAndLogError(); }

			public void Add(object svc) {
				// Only ISupportsConfiguration services take part. Null and other objects are
				// ignored, so lazy singletons that are still empty are skipped.
				if (svc is ISupportsConfiguration supportsConfigService) {
					supportsConfigService.BeginInit();
					Actions.Add(supportsConfigService.EndInit);
				}
			}
		}

		private List<DisposableActionWrapper> activeConfigActions = new List<DisposableActionWrapper>();
		private bool isDisposing;
		private static bool isShutDown;
		private static IClassFactory _instance;

	#region Config
		/// <summary>
		/// isShutDown is set first so that Instance returns null afterwards instead of throwing.
		/// </summary>
		public static void Shutdown() {
			if (_instance != null) {
				isShutDown = true;
				_instance.Dispose();
				_instance = null;
			}
		}

		public IDisposable StartConfiguration() {
			DisposableActionWrapper w = null;
			try {
				w = new DisposableActionWrapper();
				activeConfigActions.Add(w);
				// This is queued first, so disposing the scope unregisters it before any EndInit
				// runs.
				w.Actions.Add(() => activeConfigActions.Remove(w));
				foreach (object d in mappedSingletons.Values) {
					w.Add(d);
				}
				return w;
			} catch {
				w?.Dispose();
				throw;
			}
		}
	#endregion

		#region DisposableServices
		readonly DisposableServices disposableServices = new DisposableServices();

		/// <summary>
		/// Gets the app-wide handler for disposable services.
		/// </summary>
		public IDisposableServices DisposableServices => disposableServices;
		#endregion

		#region Dispose
		/// <summary><para>Call Dispose when this instance is no longer needed.</para>
		/// <para>When disposed, the registered disposable services are disposed and all type and singleton registrations are cleared.</para></summary>
		public void Dispose() {
			// DisposableServices are disposed only on the first call.
			if (!isDisposing) {
				isDisposing = true;
				disposableServices.Dispose();
			}
			// Registrations are cleared on every call. Because clones share these dictionaries,
			// disposing a clone also clears the source's registrations.
			mappedSingletons.Clear();
			mappedTypes.Clear();
			IsDisposed = true;
		}

		/// <summary>
		/// Gets whether <see cref="Dispose">Dispose</see> has been called on this instance.
		/// </summary>
		public bool IsDisposed { get; private set; }

		void RegisterIfDisposableService(object service) {
			if (service is IDisposable disposableService) {
				DisposableServices.RegisterDisposableService(disposableService);
			}
		}
		#endregion

		public ClassFactory Clone() => new ClassFactory(this);

		/// <summary>
		/// A clone shares all registration dictionaries with its source, so registering through
		/// either one affects both. The clone gets its own DisposableServices and configuration
		/// scopes, and the built-in defaults are not registered again.
		/// </summary>
		private ClassFactory(ClassFactory source) {
			mappedSingletons = source.mappedSingletons;
			mappedTypes = source.mappedTypes;
			typeInitializers = source.typeInitializers;
			keyedTypes = source.keyedTypes;
		}

		readonly Dictionary<TypeWithKey, Type> keyedTypes = new Dictionary<TypeWithKey, Type>();
		readonly Dictionary<Type, Type> mappedTypes = new Dictionary<Type, Type>();
		readonly Dictionary<Type, object> mappedSingletons = new Dictionary<Type, object>();
		readonly Dictionary<Type, List<Tuple<Type, Delegate>>> typeInitializers = new Dictionary<Type, List<Tuple<Type, Delegate>>>();

		private ClassFactory() {
			// This must come first. Registering an instance builds it up, which reads
			// IClassFactoryObjectBuilder and throws if the key is missing. While the slot holds
			// null, objects are neither created automatically nor injected.
			mappedSingletons[typeof(IClassFactoryObjectBuilder)] = null;
			Register<IClassFactory>(this);

			// Built-in defaults
			Register<ITextSanitizer, NoTextSanitizer>();
			Register<IErrorConverter, DefaultErrorConverter>();
			Register<IEnvironmentInformation, GenericEnvironmentInformation>();
			Register<IVersionCompatibilityChecker, VersionCompatibilityCheckerSameBuild>();
			Register<IFormatter, DefaultFormatter>();

			// Our own disposable services
			Register<IDisposableServices>(disposableServices);
			Register<IApiKeyStorage, PlainApiKeyStorage>();
			
			// Settings
			Register<ISettingsLoader, SettingsLoader>(true);
		}

		/// <summary>Initializes ClassFactory with the specified bootstrapper base class. 
		/// Calls the PreRegister method of all the bootstrapper's assembly services, then their Register method and finally their Load method. 
		/// <para>This constructor does not register ClassFactory as the instance and does not set the default logger.</para></summary>
		/// <param name="bootstrapper">The assembly bootstrapper.</param>
		/// <remarks>For global container use, use the static Bootstrap method.</remarks>
		public ClassFactory(IClassFactoryBootstrapper bootstrapper) : this(bootstrapper, true) { }

		/// <summary>
		/// Only the bootstrapper's own services are used, not its Dependencies. All are
		/// preregistered, then all are registered, then they are loaded if requested.
		/// </summary>
		public ClassFactory(IClassFactoryBootstrapper bootstrapper, bool loadServices) : this() {
			if (bootstrapper != null) {
				foreach (IClassFactoryAssemblyService service in bootstrapper.AllFactoryAssemblyServices) {
					service.Preregister();
				}
				foreach (IClassFactoryAssemblyService service in bootstrapper.AllFactoryAssemblyServices) {
					service.Register(this);
				}
				if (loadServices) {
					LoadServices(bootstrapper);
				}
			}
		}

		public void LoadServices(IClassFactoryBootstrapper bootstrapper) {
			if (bootstrapper != null) {
				foreach (IClassFactoryAssemblyService service in bootstrapper.AllFactoryAssemblyServices) {
					service.Load(this);
				}
			}
		}

	#region Register overloads
		/// <summary>
		/// Adds a constructor to call whenever an instance of <typeparamref name="T"/> is to be created as a dependency of some other class.
		/// </summary>
		/// <param name="constructor">The constructor to call whenever <typeparamref name="T"/> is to be created. The ClassFactory instance is passed as a parameter.</param>
		/// <remarks>Due to limitations in C#, arguments to the constructor are not type checked.</remarks>
		public void Register<T>(Func<IClassFactory, T> constructor) where T : class {
			// The factory is stored as the IFactory<T> singleton. It is consulted only when T has
			// neither a singleton nor a type mapping, which is why the override flag removes
			// those.
			Register<IFactory<T>>(new FactoryByAction<T>(constructor));
			if (OverrideExistingServicesWhenRegister) {
				mappedSingletons.Remove(typeof(T));
				mappedTypes.Remove(typeof(T));
			}
		}

		/// <summary>
		/// Registers the class factory with keys.
		/// </summary>
		/// <typeparam name="T">Base type to instantiate</typeparam>
		/// <typeparam name="TC">Implementation type to instantiate</typeparam>
		/// <param name="implementationKey">The implementation key</param>
		/// <exception cref="System.ArgumentNullException">implementationKey</exception>
		public void Register<T, TC>(string implementationKey) where TC : class, T {
			// Keys are case-insensitive, and the first registration wins unless the override flag
			// is set.
			if (implementationKey == null) throw new ArgumentNullException(nameof(implementationKey));
			var k = new TypeWithKey(typeof(T), implementationKey);
			if (OverrideExistingServicesWhenRegister || !keyedTypes.ContainsKey(k)) {
				keyedTypes[k] = typeof(TC);
			}
		}

		/// <summary>
		/// Creates a policy for the specified type T by the implementation key.
		/// </summary>
		/// <typeparam name="T">The base type to instantiate</typeparam>
		/// <param name="implementationKey">The implementation key.</param>
		/// <returns>New instance of object of type T</returns>
		/// <exception cref="System.InvalidOperationException">
		/// </exception>
		public T CreatePolicy<T>(string implementationKey) where T : class {
			// Resolution goes through CreatePolicy(Type), which ignores singletons. A null key is
			// never registered, so it always throws here.
			var k = new TypeWithKey(typeof(T), implementationKey);
			if (!keyedTypes.ContainsKey(k))
				throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Implementation key {0} not defined for type {1}", implementationKey, typeof(T).FullName));
			return (T)CreatePolicy(keyedTypes[k]);
		}
		/// <summary>
		/// Maps an interface to its actual implementation.
		/// </summary>
		/// <typeparam name="T">Base type.</typeparam>
		/// <typeparam name="TC">Implementation type.</typeparam>
		public void Register<T, TC>() where TC : class, T {
			Register<T, TC>(false);
		}

		/// <summary>
		/// Maps an interface to its actual implementation, optionally as a singleton.
		/// </summary>
		/// <typeparam name="T">Base type</typeparam>
		/// <typeparam name="TC">Implementation type</typeparam>
		/// <param name="singleton">The singleton.</param>
		public void Register<T, TC>(bool singleton) where TC : class, T {
			// The first registration wins unless OverrideExistingServicesWhenRegister is set.
			if (OverrideExistingServicesWhenRegister || !mappedTypes.ContainsKey(typeof(T))) {
				mappedTypes[typeof(T)] = typeof(TC);
			}
			if (singleton) {
				if (OverrideExistingServicesWhenRegister || !mappedSingletons.ContainsKey(typeof(T))) {
					// A null singleton entry means the object is created on first request and then
					// kept.
					mappedSingletons[typeof(T)] = null;
				}
			}
		}

		/// <summary>
		/// If set to true: when calling <see cref="Register&lt;T> (Func&lt;IClassFactory, T>)">Register(Func)</see>, 
		/// any existing registrations of that type are removed. This flag should normally <b>not</b> be set to true, unless you really mean to do so;
		/// instead you should use the <see cref="Reregister&lt;T>(T)">Reregister(T)</see> method.
		/// <para>If set to false: Register methods will <i>keep</i> existing registrations, silently using them if registered. This is the default.</para>
		/// </summary>
		public bool OverrideExistingServicesWhenRegister { get; set; }

		/// <summary>Adds an interface to this service factory using <typeparamref name="T"/> as the concrete type.</summary>
		public void Register<T>() where T : class {
			Register<T>(default(T));
		}

		/// <summary>
		/// If null is passed as value, <typeparamref name="T"/> will be registered as its own concrete type. 
		/// <para>If a <typeparamref name="T"/> instance is passed as value, that instance will be returned for any request to create a <typeparamref name="T"/> in the future.</para>
		/// </summary>
		/// <param name="value">The object instance to use whenever a <typeparamref name="T"/> is to be created. If null, <typeparamref name="T"/> is mapped to itself, and whenever a <typeparamref name="T"/> needs to be created, the ClassFactory will create one itself.</param>
		public void Register<T>(T value) where T : class {
			Register(value, false);
		}

		/// <summary>
		/// Registers <paramref name="value"/> as a service of type T, overriding previous registrations with T.
		/// </summary>
		/// <typeparam name="T">the service type</typeparam>
		/// <param name="value">the service implementation</param>
		public void Reregister<T>(T value) where T : class {
			Register(value, true);
		}

		private void Build(Action<ObjectBuilderHelper> a) {
			// A scope is opened only when none is active, so nested builds share the outer scope
			// and EndInit waits until it closes. A using block with a null resource does nothing.
			using (activeConfigActions.Any() ? null : StartConfiguration()) {
				a(new ObjectBuilderHelper(this));
			}
		}

		private void Register<T>(T value, bool allowReregister) where T : class {
			if (value == null) {
				// A null value only maps T to itself. An existing singleton for T still takes
				// precedence when resolving.
				if (allowReregister || !mappedTypes.ContainsKey(typeof(T))) {
					mappedTypes[typeof(T)] = typeof(T);
				}
			} else {
				if (allowReregister || !mappedSingletons.ContainsKey(typeof(T))) {
					// The value is stored before buildup so that dependencies resolving T during
					// injection receive this instance. Buildup runs the initializers for T and
					// then for the runtime type, and registers the value as disposable.
					mappedSingletons[typeof(T)] = value;
					Build(builder => builder.Buildup(value, true, typeof(T), value.GetType()));
					// Any open scope also calls BeginInit on the new value, so its EndInit runs
					// when that scope closes. Without an outer scope, Build has already run both
					// inside its own temporary scope.
					foreach (DisposableActionWrapper wrapper in activeConfigActions) {
						wrapper.Add(value);
					}
				}
			}
		}
		#endregion

		#region CreatePolicy overloads
		public bool HasDefinition(Type type)
			=> mappedSingletons.ContainsKey(type) || mappedTypes.ContainsKey(type);

		/// <summary>
		/// Creates a policy for the specified type T.
		/// </summary>
		/// <typeparam name="T">The type to create an instance of</typeparam>
		/// <returns>New instance of object of type T</returns>
		public T CreatePolicy<T>() where T : class {
			return CreatePolicy<T>(false);
		}

		public object CreatePolicy(Type type) {
			// Unlike CreatePolicy<T>(), this overload ignores singletons and has no IFactory
			// fallback.
			return CreatePolicy(type, true, null);
		}

		/// <summary>
		/// Creates a policy for the specified type T.
		/// </summary>
		/// <typeparam name="T">The type to create an instance of</typeparam>
		/// <param name="ignoreSingletons">if set to <c>true</c> existing singletons will be ignored.</param>
		/// <returns>
		/// New instance of object of type T
		/// </returns>
		public T CreatePolicy<T>(bool ignoreSingletons) where T : class {
			// This is the last resort for a T with no singleton or mapping. A registered
			// IFactory<T> is handed this container before Create runs.
			return (T)CreatePolicy(typeof(T), ignoreSingletons, () => {
				if (HasDefinition(typeof(IFactory<T>))) {
					IFactory<T> factory = CreatePolicy<IFactory<T>>();
					factory.DependencyFactory = this;
					return factory.Create();
				} else {
					return null;
				}
			});
		}

		private object CreatePolicy(Type type, bool ignoreSingletons, Func<object> lastAttempt) {
			object result = null;
			Build(builder => { result = builder.CreatePolicy(type, ignoreSingletons, lastAttempt); });
			return result;
		}
		#endregion

		#region RegisterInitializer overloads
		/// <summary>
		/// Registers the specified function that will be called when an object of type T is created, before it is returned for all requesting code.
		/// The initializer is only called if T is created by this class factory; that is, if it was constructed automatically without directly calling the constructor.
		/// <para>The first parameter passed to the initializer is the ClassFactory service currently being used.</para>
		/// </summary>
		/// <typeparam name="T">Type of object to initialize</typeparam>
		/// <param name="initializer">The initialization function to call when an object of type T is created by this ClassFactory instance or a clone.</param>
		public void RegisterInitializer<T>(Action<IClassFactory, T> initializer) where T : class {
			RegisterInitializer<T, T>(initializer);
		}

		/// <summary>
		/// Registers the specified function that will be called when an object of type TC, used as type T, is created, before it is returned for all requesting code.
		/// The initializer is only called if such object is created by this class factory; that is, if it was constructed automatically without directly calling the constructor.
		/// <para>The first parameter passed to the initializer is the ClassFactory service currently being used.</para>
		/// </summary>
		/// <typeparam name="T">Type an object is used as</typeparam>
		/// <typeparam name="TC">Type of object to initialize</typeparam>
		/// <param name="initializer">The initialization function to call when an object of type TC is created as type T.</param>
		public void RegisterInitializer<T, TC>(Action<IClassFactory, TC> initializer) where TC : class, T {
			Type type = typeof(T);
			List<Tuple<Type, Delegate>> initializersForType;
			if (typeInitializers.ContainsKey(type)) {
				initializersForType = typeInitializers[type];
			} else {
				initializersForType = new List<Tuple<Type, Delegate>>();
				typeInitializers[type] = initializersForType;
			}
			// Initializers accumulate per T and run in registration order. An entry runs only when
			// TC is T itself or exactly the object's runtime type, not a base class of it.
			initializersForType.Add(Tuple.Create<Type, Delegate>(typeof(TC), initializer));
		}
		#endregion

		#region Buildup overloads
		/// <summary>
		/// Builds up the given object, using dependency injection of the service dependency properties (have the [Dependency] attribute to their properties).
		/// </summary>
		/// <param name="service">The object to buildup</param>
		/// <param name="registerService">whether or not <paramref name="service"/> should be registered with ClassFactory as a disposable service (as part of this buildup).</param>
		/// <exception cref="ArgumentNullException">null was passed as <paramref name="service"/></exception>
		public void Buildup(object service, bool registerService) {
			Build(helper => helper.Buildup(service, registerService));
		}

		/// <summary>
		/// Builds up the given object, using dependency injection of the service dependency properties (have the [Dependency] attribute to their properties).
		/// </summary>
		/// <param name="service">The object to buildup</param>
		/// <param name="registerService">whether or not <paramref name="service"/> should be registered with ClassFactory as a disposable service (as part of this buildup).</param>
		/// <param name="initializeChain">The chain of initializers to call. 
		/// <remarks>Initializers (registered with <see cref="RegisterInitializer&lt;T>(Action&lt;IClassFactory, T>)">RegisterInitializer</see>) are called before dependency injection is applied.</remarks>
		/// </param>
		/// <exception cref="ArgumentNullException">null was passed as <paramref name="service"/></exception>
		public void Buildup(object service, bool registerService, Type[] initializeChain) {
			Build(helper => helper.Buildup(service, registerService, initializeChain));
		}
		#endregion

		#region Static members
		/// <summary>
		/// Gets whether this class factory is initialized.
		/// </summary>
		/// <remarks>This can be used for early startup code to ensure that the class factory is initialized before using it, in case some code expects it and no guaranteed order of initialization exists.</remarks>
		public static bool HasInstance => _instance != null;

		/// <summary>
		/// Creates the specified value of type T using the global ClassFactory instance.
		/// </summary>
		/// <typeparam name="T">Type of value to create</typeparam>
		/// <param name="value">Receives the created object.</param>
		/// <exception cref="System.InvalidOperationException">No ClassFactory instance has been initialized through <see cref="Bootstrap">Bootstrap</see>.</exception>
		public static void Create<T>(out T value) where T : class {
			Create(out value, false);
		}

		/// <summary>
		/// Creates the specified value of type T using the global ClassFactory instance.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="value">Receives the created object.</param>
		/// <param name="registerAsSingleton">Whether to register the created object as a singleton, so that any future requests for a new instance of that type returns the created singleton.</param>
		/// <exception cref="System.InvalidOperationException">No ClassFactory instance has been initialized through <see cref="Bootstrap">Bootstrap</see>.</exception>
		public static void Create<T>(out T value, bool registerAsSingleton) where T : class {
			// The created object is kept only when T has no singleton entry yet, not even a lazy
			// null one. This Register call never replaces an entry, whatever the override flag
			// says.
			value = Instance.CreatePolicy<T>();
			if (registerAsSingleton) {
				Instance.Register(value);
			}
		}

		/// <summary>
		/// Wraps the disposable object typed as IDisposable and immediately creates it to later dispose it properly.
		/// </summary>
		/// <typeparam name="T">type of object to wrap</typeparam>
		/// <param name="disposableObject">Function used to create an instance of T</param>
		/// <returns>The disposable handler that can be disposed to dispose of the returned inner value</returns>
		public static DisposableHandler<T> WrapDisposable<T>(Func<T> disposableObject) where T : class, IDisposable {
			return new DisposableHandler<T>(disposableObject);
		}

		/// <summary>
		/// Wraps the disposable object typed as IDisposable.
		/// </summary>
		/// <typeparam name="T">type of object to wrap</typeparam>
		/// <param name="disposableObject">An instance of T</param>
		/// <returns>The disposable handler that can be disposed to dispose of the returned inner value</returns>
		public static DisposableHandler<T> WrapDisposable<T>(T disposableObject) where T : class, IDisposable {
			return new DisposableHandler<T>(disposableObject);
		}

		public static IClassFactory Instance {
			get {
				// The getter throws until an instance is set; after Shutdown it returns null
				// instead.
				if (_instance == null && !isShutDown) throw new InvalidOperationException();
				return _instance;
			}
			set { // This is to enable a module to set the default Service interface without creating a ClassFactory which in turn wants to load all modules
				_instance = value;
			}
		}

		public static IDisposable Configure() {
			return Instance.StartConfiguration();
		}

		// Loads services from bootstrapper und its dependencies to correctly register and preregister.
		// dependencies must be preregistered and registered before parents.
		private static void CollectServices(IClassFactoryBootstrapper bootstrapper, List<IClassFactoryAssemblyService> allServices) {
			// The walk is depth-first, so dependencies are preregistered and listed before the
			// bootstrapper's own services. They therefore also register and load first.
			foreach (IClassFactoryBootstrapper dependency in bootstrapper.Dependencies) {
				CollectServices(dependency, allServices);
			}
			foreach (IClassFactoryAssemblyService service in bootstrapper.AllFactoryAssemblyServices) {
				service.Preregister();
				allServices.Add(service);
			}
		}

		/// <summary>
		/// Bootstraps the application and starts it.
		/// </summary>
		/// <param name="bootstrapper">A class that specifies all dependencies that your loosely coupled code has. Should not be null.</param>
		/// <exception cref="System.ArgumentNullException">This is thrown if <paramref name="bootstrapper"/> was null</exception>
		public static void Bootstrap(IClassFactoryBootstrapper bootstrapper) {
			using (BootstrapAndConfigure(bootstrapper)) { }
		}

		public static IDisposable BootstrapAndConfigure(IClassFactoryBootstrapper bootstrapper) {
			if (_instance != null) throw new InvalidOperationException("Cannot bootstrap: already initialized");
			if (bootstrapper == null) throw new ArgumentNullException(nameof(bootstrapper));
			var services = new List<IClassFactoryAssemblyService>();
			CollectServices(bootstrapper, services);
			if (!services.Any()) throw new InvalidOperationException("Cannot bootstrap: no assembly services");
			// One of the Preregister calls above must have set Instance. That container is used;
			// no new one is created.
			IClassFactory factory = _instance;
			if (factory == null) {
				throw new InvalidOperationException("Cannot bootstrap: an initializer must have set ClassFactory.Instance on its PreRegister method but that did not happen");
			}
			// Singletons get BeginInit here, and their EndInit waits until the returned scope is
			// disposed. On failure the scope is disposed and the exception is rethrown. Bootstrap
			// disposes the scope at once.
			var cfg = factory.StartConfiguration();
			try {
				foreach (IClassFactoryAssemblyService service in services) {
					service.Register(factory);
				}
				foreach (IClassFactoryAssemblyService service in services) {
					service.Load(factory);
				}
			} catch {
				cfg?.Dispose();
				throw;
			}
			_instance = factory;
			return cfg;
		}
		#endregion

		#region FactoryByAction
		/// <summary>
		/// (Internal utility class) Wraps a function that takes a ClassFactory instance and returns an object inside an object that can return it when 
		/// <see cref="Create">Create()</see> is called. The actual call is made within scope of a ClassFactory instance assigned to the DependencyFactory property before the Create method is called.
		/// </summary>
		/// <typeparam name="T">The type the action is expected to return</typeparam>
		private class FactoryByAction<T> : IFactory<T>, IHasDependencyFactory {
			private readonly Func<IClassFactory, T> action;

			public FactoryByAction(Func<IClassFactory, T> action) {
				this.action = action;
			}

			public IClassFactory DependencyFactory { get; set; }

			public T Create() {
				return action(DependencyFactory);
			}
		}
		#endregion
		#region TypeWithKey
		private struct TypeWithKey : IEquatable<TypeWithKey> {
			private readonly Type _type;
			private readonly string _key;

			public TypeWithKey(Type type, string key) {
				_type = type;
				// Upper-casing with the invariant culture makes keys case-insensitive, so "Fast"
				// and "FAST" match. The type is compared by reference.
				_key = key?.ToUpperInvariant();
			}

			public override int GetHashCode() => (_type?.GetHashCode() ?? 0) ^ (_key?.GetHashCode() ?? 0);

			public override bool Equals(object obj) {
				if (!(obj is TypeWithKey)) return false;
				return Equals((TypeWithKey)obj);
			}

			public bool Equals(TypeWithKey other) {
				return object.ReferenceEquals(_type, other._type) && _key == other._key;
			}
		}
		#endregion

		#region ObjectBuilderHelper
		/// <summary>
		/// (Internal utility class)
		/// </summary>
		private class ObjectBuilderHelper {
			private readonly Dictionary<Type, Type> mappedTypes;
			private readonly Dictionary<Type, object> mappedSingletons;
			private readonly Dictionary<Type, List<Tuple<Type, Delegate>>> typeInitializers;
			private readonly ClassFactory _parent;
			private IClassFactoryObjectBuilder _objectBuilder;

			public ObjectBuilderHelper(ClassFactory parent) {
				_parent = parent;
				mappedSingletons = parent.mappedSingletons;
				mappedTypes = parent.mappedTypes;
				typeInitializers = parent.typeInitializers;
			}

			private IClassFactoryObjectBuilder ObjectBuilder {
				get {
					if (_objectBuilder == null) {
						// The builder is read straight from the singleton table without being
						// created, so it may be null, in which case creation and injection are
						// skipped. It is fetched once per helper, and each Build makes a new
						// helper.
						_objectBuilder = PickSingletonPolicy<IClassFactoryObjectBuilder>();
						_objectBuilder?.SetParent(_parent);
					}
					return _objectBuilder;
				}
			}

			public void Buildup(object service, bool autoDispose) {
				if (service == null) throw new ArgumentNullException(nameof(service));
				Buildup(service, autoDispose, service.GetType());
			}

			public void Buildup(object service, bool autoDispose, params Type[] initializeChain) {
				if (service == null) throw new ArgumentNullException(nameof(service));
				if (initializeChain != null) {
					foreach (Type type in initializeChain) {
						Initialize(type, service);
					}
				}
				ObjectBuilder?.InjectDependentProperties(service);
				if (autoDispose) {
					_parent.RegisterIfDisposableService(service);
				}
			}

			private T PickSingletonPolicy<T>() {
				return (T)PickSingletonPolicy(typeof(T));
			}

			private object PickSingletonPolicy(Type serviceType) {
				try {
					return mappedSingletons[serviceType];
				} catch (KeyNotFoundException) {
					// A missing registration becomes an InvalidOperationException that names the
					// type.
					throw new InvalidOperationException($"Singleton type not found: {serviceType.FullName}");
				}
			}

			public object CreatePolicy(Type serviceType, bool ignoreSingletons, Func<object> lastAttempt) {
				object result = null;
				var doInitialize = true;
				var autoDispose = true;
				// Types whose names end in Helper, compared case-insensitively, are not handed to
				// DisposableServices here.
				if (serviceType.Name.EndsWith("Helper", StringComparison.OrdinalIgnoreCase)) {
					autoDispose = false;
				}
				if (!ignoreSingletons && mappedSingletons.ContainsKey(serviceType)) {
					// An existing singleton is built up again on every request. Its properties are
					// re-injected, and it is offered to DisposableServices again unless its type
					// name ends in Helper.
					result = PickSingletonPolicy(serviceType);
					if (result == null) {
						Type actualType = mappedTypes.ContainsKey(serviceType) ? mappedTypes[serviceType] : null;
						if (actualType == null) actualType = serviceType;
						result = ObjectBuilder?.CreateObjectByType(actualType, true);
						// The singleton is stored before buildup so that a dependency cycle back
						// to this type gets the same instance. A lazily created singleton is not
						// registered for disposal.
						mappedSingletons[serviceType] = result;
						autoDispose = false;
					}
					doInitialize = false;
				} else if (mappedTypes.ContainsKey(serviceType)) {
					Type actualType = mappedTypes[serviceType];
					result = ObjectBuilder?.CreateObjectByType(actualType, false);
				} else if (lastAttempt != null) {
					// The fallback runs only when the type has neither a singleton nor a mapping.
					result = lastAttempt();
				}
				if (result == null) {
					// As a last resort, the requested type itself is constructed.
					result = ObjectBuilder?.CreateObjectByType(serviceType, true);
				}
				if (result != null) {
					// Initializers run for the requested type only, before injection. Singletons
					// skip them.
					Buildup(result, autoDispose, doInitialize ? new[] { serviceType } : null);
				}
				return result;
			}

			private void Initialize(Type serviceType, object obj) {
				if (typeInitializers.ContainsKey(serviceType)) {
					Type actualType = null;
					foreach (Tuple<Type, Delegate> item in typeInitializers[serviceType]) {
						// The runtime type is fetched once, on the first entry that needs it.
						if (item.Item1 != serviceType && item.Item1 != (actualType ?? (actualType = obj.GetType()))) continue;
						// DynamicInvoke wraps an exception thrown by the initializer in a
						// TargetInvocationException.
						item.Item2.DynamicInvoke(_parent, obj);
					}
				}
			}
		}
		#endregion
	}
}
