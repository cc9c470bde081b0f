using System;
using System.Collections.Generic;
using System.Linq;
using SelveNor.WinUI.Resources;

namespace SelveNor.WinUI.Localization
{
    /// <summary>
    /// Provides a static factory methods for localization instances.
    /// </summary>
    public class LocalizationFactory : ILocalizationFactory
    {
        #region Static Entry Point

        /// <summary>
        /// The lazy initialisation is not locked, so two threads reaching it first may each create
        /// a factory; the last write wins.
        /// </summary>
        private static ILocalizationFactory _instance;
        /// <summary>
        /// Gets or sets the instance of the localization factory.
        /// </summary>
        public static ILocalizationFactory Instance
        {
            get
            {
                // Creating the default instance runs Register, so the built-in enum map and the
                // two fallback factories are always present.
                _instance = _instance ?? new LocalizationFactory();
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        /// <summary>
        /// Gets or sets the branding filter to use for all newly-created localizations.
        /// </summary>
        /// <value>
        /// The branding filter.
        /// </value>
        public IBrandingFilter BrandingFilter { get; set; }

        #endregion
        #region Localization Instance Cache/Storage

        /// <summary>
        /// Maps instances of late-bound localization delegates to types of values for which they are capable of localizing.
        /// </summary>
        readonly Dictionary<Type, TypeDefinition> typeDefs = new Dictionary<Type, TypeDefinition>();

        /// <summary>
        /// A list of factories to be tried first. Additional factories are always added such that they take priority over preexisting ones.
        /// </summary>
        readonly List<Converter<Type, ILocalization>> localizationFactoriesWithPriority = new List<Converter<Type, ILocalization>>();

        /// <summary>
        /// A list of factories to be tried last. Additional factories are always added such that they take priority over preexisting ones.
        /// </summary>
        readonly List<Converter<Type, ILocalization>> localizationFactoriesFallback = new List<Converter<Type, ILocalization>>();
        
        /// <summary>
        /// Per-type cache entry: an optional predefined localization, an optional type whose
        /// resources are used in place of the key type, and the built instance.
        /// </summary>
        class TypeDefinition
        {
            public TypeDefinition()
            {
                
            }

            public TypeDefinition(ILocalization predefinedLocalization, Type dependentResourceObjectType)
            {
                this.predefinedLocalization = predefinedLocalization;
                this.dependentResourceObjectType = dependentResourceObjectType;
            }

            public ILocalization PredefinedLocalization
            {
                get { return this.predefinedLocalization; }
            }

            public Type DependentResourceObjectType
            {
                get { return this.dependentResourceObjectType; }
            }

            private readonly ILocalization predefinedLocalization;
            private readonly Type dependentResourceObjectType;
            public ILocalization ImplementedInstance { get; set; }
        }

        /// <summary>
        /// An object that provides the synchronization lock for <see cref="Localization" /> objects to ensure that multithreaded callers will not initiate multiple redundant requests for the same <see cref="LocalizationManager" /> object.
        /// </summary>
        private readonly object createLocalizationLock = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes an instance of <see cref="LocalizationFactory" /> that can be registered with the <see cref="Instance" />.
        /// </summary>        
        public LocalizationFactory()
        {
            // Built-in registrations go through the same public API, so later callers can override
            // or outrank them.
            Register(this);
        }

        #region Registration

        /// <summary>
        /// Both factories are inserted at index 0 of the fallback list, so the component factory,
        /// registered last, is asked before the static resource one.
        /// </summary>
        public static void Register(ILocalizationFactory factory)
        {
            factory.RegisterEnumLocalization<SkinCaption>(typeof(ButtonCaptions),
                                                          delegate(SkinCaption value)
                                                              {
                                                                  switch (value)
                                                                  {
                                                                      case SkinCaption.AttachFolderCaption:
                                                                          return ButtonCaptions.AttachFolderCaption;
                                                                      case SkinCaption.AttachFolderScreenTip:
                                                                          return ButtonCaptions.AttachFolderScreenTip;
                                                                      case SkinCaption.AttachFolderSuperTip:
                                                                          return ButtonCaptions.AttachFolderSuperTip;
                                                                      case SkinCaption.ButtonCancelCaption:
                                                                          return ButtonCaptions.ButtonCancelCaption;
                                                                      case SkinCaption.ButtonOkCaption:
                                                                          return ButtonCaptions.ButtonOkCaption;
                                                                      case SkinCaption.ButtonSendCaption:
                                                                          return ButtonCaptions.ButtonSendCaption;
                                                                      case SkinCaption.FileLinkCaption:
                                                                          return ButtonCaptions.FileLinkCaption;
                                                                      case SkinCaption.FileLinkScreentip:
                                                                          return ButtonCaptions.FileLinkScreentip;
                                                                      case SkinCaption.FileLinkSuperTip:
                                                                          return ButtonCaptions.FileLinkSuperTip;
                                                                      case SkinCaption.FileRequestCaption:
                                                                          return ButtonCaptions.FileRequestCaption;
                                                                      case SkinCaption.FileRequestScreenTip:
                                                                          return ButtonCaptions.FileRequestScreenTip;
                                                                      case SkinCaption.FileRequestSuperTip:
                                                                          return ButtonCaptions.FileRequestSuperTip;
                                                                      case SkinCaption.LabelFilesExpire:
                                                                          return ButtonCaptions.LabelFilesExpire;
                                                                      case SkinCaption.LabelNumberOfDownloadsShort:
                                                                          return ButtonCaptions.LabelNumberOfDownloadsShort;
                                                                      case SkinCaption.OptionsLauncherCaption:
                                                                          return ButtonCaptions.OptionsLauncherCaption;
                                                                      case SkinCaption.OptionsLauncherScreenTip:
                                                                          return ButtonCaptions.OptionsLauncherScreenTip;
                                                                      case SkinCaption.OptionsLauncherSuperTip:
                                                                          return ButtonCaptions.OptionsLauncherSuperTip;
                                                                      case SkinCaption.ResendFilesCaption:
                                                                          return ButtonCaptions.ResendFilesCaption;
                                                                      case SkinCaption.ResendFilesScreenTip:
                                                                          return ButtonCaptions.ResendFilesScreenTip;
                                                                      case SkinCaption.ResendFilesSuperTip:
                                                                          return ButtonCaptions.ResendFilesSuperTip;
                                                                      case SkinCaption.SecureAttachAllCaption:
                                                                          return ButtonCaptions.SecureAttachAllCaption;
                                                                      case SkinCaption.SecureAttachAllScreenTip:
                                                                          return ButtonCaptions.SecureAttachAllScreenTip;
                                                                      case SkinCaption.SecureAttachAllSuperTip:
                                                                          return ButtonCaptions.SecureAttachAllSuperTip;
                                                                      case SkinCaption.SecureAttachCaption:
                                                                          return ButtonCaptions.SecureAttachCaption;
                                                                      case SkinCaption.SecureAttachScreenTip:
                                                                          return ButtonCaptions.SecureAttachScreenTip;
                                                                      case SkinCaption.SecureAttachSuperTip:
                                                                          return ButtonCaptions.SecureAttachSuperTip;
                                                                      case SkinCaption.SecureSendCaption:
                                                                          return ButtonCaptions.SecureSendCaption;
                                                                      case SkinCaption.SecureSendScreenTip:
                                                                          return ButtonCaptions.SecureSendScreenTip;
                                                                      case SkinCaption.SecureSendSuperTip:
                                                                          return ButtonCaptions.SecureSendSuperTip;
                                                                      // Unmapped values return null, so the aggregate
                                                                      // moves on to the after-sources.
                                                                      default:
                                                                          return null;
                                                                  }
                                                              });
            factory.RegisterLocalizationFactory(StaticResourceTypeLocalization.ResourceBuilderLocalizationFactory, true);
            factory.RegisterLocalizationFactory(ComponentResourceManagerLocalization.ComponentLocalizationFactory, true);
        }

        private IList<Converter<Type, ILocalization>> GetLocalizationFactories(bool fallback)
        {
            return fallback ? (IList<Converter<Type, ILocalization>>)localizationFactoriesFallback : localizationFactoriesWithPriority;
        }

        /// <summary>
        /// Registers a localization factory. Each new registration takes highest priority over previously-registered factories.
        /// </summary>
        /// <param name="localizationFactory">The localization factory.</param>
        /// <param name="isFallback">if set to <c>true</c>, then the registered localization factory will be attempted after those registered prior to calling this method.</param>
        public void RegisterLocalizationFactory(Converter<Type, ILocalization> localizationFactory, bool isFallback)
        {
            // Inserting at the front makes the most recent registration first, e.g. registering A
            // then B queries B, then A.
            GetLocalizationFactories(isFallback).Insert(0, localizationFactory);
        }

        /// <summary>
        /// Registers an enum localization and the resource object from which it should derive.
        /// </summary>
        /// <typeparam name="T">The type of enum being localized.</typeparam>
        /// <param name="resourceObjectType">Type of the resource object.</param>
        /// <param name="getEnumValue">Method that translates the enum value to a resource value.  Return null for unknown or unhandled values.</param>
        public void RegisterEnumLocalization<T>(Type resourceObjectType, Converter<T, string> getEnumValue)
            where T : struct
        {
            lock (createLocalizationLock)
            {
                // Re-registering a type replaces its entry and discards any cached instance built
                // from the old one.
                typeDefs[typeof(T)] = new TypeDefinition(getEnumValue == null ? null : new EnumLocalization<T>(getEnumValue), resourceObjectType);
            }
        }

        #endregion



        /// <summary>
        /// Throws a NullReferenceException when no source produced a localization for the type,
        /// since ImplementedInstance is then null.
        /// </summary>
        public ILocalization GetLocalization(Type type, params object[] propertyProviders)
        {
            var result = GetTypeDefinition(type).ImplementedInstance;
            // The filter and providers are pushed on every call and mutate the shared cached
            // instance for all callers.
            result?.SetFilter(BrandingFilter);
            result?.SetPropertyProviders(propertyProviders);
            return result;
        }

        /// <summary>
        /// Gets or sets a value indicating whether localization instances will be cached in this factory. Set this to true to disable caching.
        /// </summary>
        /// <value>
        ///   <c>true</c> if no cache should be used; otherwise, <c>false</c>.
        /// </value>
        public bool NoCache { get; set; }

        /// <summary>
        /// Gets the type definition for the specified type, adding it if necessary and also configuring the properties of it in case what
        /// exists is stale.
        /// </summary>
        /// <param name="type">The type.</param>
        private TypeDefinition GetTypeDefinition(Type type)
        {
            // Only the dictionary access is locked, so two threads may both build the instance;
            // the last assignment wins.
            TypeDefinition typeDefinition;
            lock (createLocalizationLock)
            {
                if (!typeDefs.ContainsKey(type))
                {
                    typeDefs.Add(type, new TypeDefinition());
                }

                typeDefinition = typeDefs[type];
            }

            // Configure its properties if it is not properly configured or a caching factory is NOT being used.
            if (typeDefinition.ImplementedInstance == null || NoCache)
            {
                // This is outside of the lock to ensure that none of these references happen while the lock is held. 
                // The lock should be quick, and doesn't need anything else to be in it.
                var dependentResourceObjectType = typeDefinition.DependentResourceObjectType ?? type;
                // Priority order is the priority factories, then the predefined localization, then
                // the fallback factories; with NoCache set this is rebuilt on every call.
                typeDefinition.ImplementedInstance = Combine(GetLocalization(GetLocalizations(dependentResourceObjectType, false)),
                    typeDefinition.PredefinedLocalization,
                    GetLocalization(GetLocalizations(dependentResourceObjectType, true)));                
            }
            return typeDefinition;
        }

        /// <summary>
        /// Deferred iteration: factories run only when enumerated, and each non-null result gets
        /// the factory's current filter.
        /// </summary>
        private IEnumerable<ILocalization> GetLocalizations(Type t, bool fallback)
        {
            foreach (var lcle in GetLocalizationFactories(fallback))
            {
                var factoryResult = lcle(t);
                if (factoryResult == null) continue;
                if (BrandingFilter != null) factoryResult.SetFilter(BrandingFilter);
                yield return factoryResult;
            }
        }

        /// <summary>
        /// Builds an aggregate localization instance from the supplied set of localization instances.
        /// </summary>
        /// <returns>Returns null if the supplied array contains no assigned values. Otherwise, an implementation is returned.</returns>
        private static ILocalization Combine(params ILocalization[] source)
        {           
            // Nulls are dropped so that a single surviving source is returned unwrapped.
            if (source != null)
            {
                var resource = source.Where(sx => sx != null).ToArray();
                switch (resource.Length)
                {
                    case 0:
                        return null;
                    case 1:
                        return resource[0];
                    default:
                        return new AggregateLocalization(resource);
                }
            }

            return null;
        }

        
        /// <summary>
        /// Gets an instance of this interface specifically configured for the supplied Type.
        /// </summary>
        /// <returns>Returns the localization for the requested type.</returns>
        public ILocalization<T> GetLocalization< T>()
        {
            // The type definition builds ImplementedInstance whenever any source exists, so the
            // branch below runs only when every source was null.
            var typeDefinition = GetTypeDefinition(typeof(T));

            // If a type doesn't define a localization type, then its localization requests fall directly through to the next managed instance in the chain.  
            // This also means that the extra wrapping can be skipped, so return the result as-is.
            if (typeDefinition.ImplementedInstance != null)
            {
                var c = typeDefinition.ImplementedInstance as ILocalization<T>;
                if (c == null)
                {
                    // A non-generic instance is wrapped as the before-source with the ToString
                    // key, then cached so later calls skip the wrapping.
                    c = new AggregateLocalization<T>(typeDefinition.ImplementedInstance, null, null);
                    typeDefinition.ImplementedInstance = c;
                    
                }

                return c;
            }

            var dependentResourceObjectType = typeDefinition.DependentResourceObjectType ?? typeof(T);
            var before = GetLocalizations(dependentResourceObjectType, false).ToList();
            var after = GetLocalizations(dependentResourceObjectType, true).ToArray();

            // Check to see if there is a custom-specified instance.
            ILocalization<T> customized = null;
            if (typeDefinition.PredefinedLocalization != null)
            {
                customized = typeDefinition.PredefinedLocalization as ILocalization<T>;
                // A predefined localization that does not match T can still answer by string key,
                // so it is queried after the priority factories.
                if (customized == null) before.Add(typeDefinition.PredefinedLocalization); 
            }
            

            var result = new AggregateLocalization<T>(
                GetLocalization(before),
                customized,
                GetLocalization(after));

            // This result is neither cached nor given property providers.
            result.SetFilter(BrandingFilter);            
            return result;
        }
        /// <summary>
        /// Unlike Combine, this expects a non-null sequence that holds no null elements.
        /// </summary>
        private static ILocalization GetLocalization(IEnumerable<ILocalization> source)
        {
            var resource = source.ToArray();
            switch (resource.Length)
            {
                case 0:
                    return null;
                case 1:
                    return resource[0];
                default:
                    return new AggregateLocalization(resource);
            }
        }
        #endregion
    }
}
