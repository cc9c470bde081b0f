using System;
using System.Collections.Generic;
using System.Linq;

namespace SelveNor.Localization {
	/// <summary>
	/// Manages creation of localization objects.
	/// </summary>
	public class LocalizationFactory : ILocalizationFactory {
		#region Fields & Properties

		/// <summary>
		/// Lazily created on first read; the check and the store are not locked, so two threads
		/// reading at once can each build a factory and the last store wins.
		/// </summary>
		private static ILocalizationFactory _instance;
		/// <summary>
		/// The currently registered <see cref="ILocalizationFactory"/> for this process. Set to a non-null value to
		/// use a custom factory instead of the default.
		/// </summary>
		public static ILocalizationFactory Instance {
			get {
				// A null assigned through the setter is replaced by a fresh default factory on the
				// next read, so Instance never returns null.
				var factory = _instance ?? new LocalizationFactory();
				_instance = factory;
				return factory;
			}
			set {
				_instance = value;
			}
		}

		private IBrandingFilter brandingFilter;
		/// <summary>
		/// The currently registered branding filter.
		/// </summary>
		public IBrandingFilter BrandingFilter {
			get {
				return brandingFilter;
			}
			set {
				brandingFilter = value;
				// Pushes the new filter into every cached instance, so a filter change reaches
				// localizations that were already handed out.
				OnBrandingFilterUpdate();
			}
		}

		private readonly Dictionary<Type, TypeDefinition> typeDefs = new Dictionary<Type, TypeDefinition>();
		/// <summary>
		/// Both lists are searched from index 0, and registration inserts at index 0, so the most
		/// recently registered factory is consulted first.
		/// </summary>
		private readonly List<Converter<Type, ILocalization>> localizationFactoriesWithPriority = new List<Converter<Type, ILocalization>>();
		private readonly List<Converter<Type, ILocalization>> localizationFactoriesFallback = new List<Converter<Type, ILocalization>>();
		private readonly object createLocalizationLock = new object();
		#endregion

		/// <summary>
		/// Creates a new default instance of the <see cref="LocalizationFactory" /> class.
		/// </summary>
		public LocalizationFactory() {
			// Every new instance registers the caption enum and the resource-class handler on
			// itself, so a bare constructor already resolves those.
			Register(this);
		}

		#region Default Setup

		/// <summary>
		/// Registers the default localizations for common types on the given factory: the caption enumeration and
		/// the strongly typed resource class handler.
		/// </summary>
		/// <param name="factory">The target to register the default services on.</param>
		public static void Register(ILocalizationFactory factory) {
			if (factory == null) {
				throw new ArgumentNullException(nameof(factory));
			}

			factory.RegisterEnumLocalization<SkinCaption>(typeof(Resources.ButtonCaptions), GetSkinCaption);
			// Registered as a fallback, so any priority factory registered later is placed ahead
			// of the resource-class handler.
			factory.RegisterLocalizationFactory(StaticResourceTypeLocalization.ResourceBuilderLocalizationFactory, true);
		}

		private IList<Converter<Type, ILocalization>> GetLocalizationFactories(bool fallback) {
			return fallback ? this.localizationFactoriesFallback : this.localizationFactoriesWithPriority;
		}
		#endregion

		#region RegisterLocalizationFactory

		/// <summary>
		/// Registers a handler which can create <see cref="ILocalization"/> instances for an object type, which this
		/// factory can use to create <see cref="ILocalization{T}"/> instances.
		/// </summary>
		/// <param name="localizationFactory">The localization factory.</param>
		/// <param name="isFallback">if set to <c>true</c>, the provided localization factory is a fallback if no previous localization object
		/// provides the requested information. If <c>false</c>, the specified factory takes priority.</param>
		public void RegisterLocalizationFactory(Converter<Type, ILocalization> localizationFactory, bool isFallback) {
			// Inserting at the front lets a later registration override an earlier one; this list
			// is not locked, unlike the type definitions.
			this.GetLocalizationFactories(isFallback).Insert(0, localizationFactory);
		}

		/// <summary>
		/// Registers a converter for enum values of the given type to provide their localized value.
		/// </summary>
		/// <typeparam name="T">The type of the enumeration.</typeparam>
		/// <param name="resourceObjectType">The resource type, for which a localization instance should be retrieved initially.</param>
		/// <param name="getEnumValue">The converter to get the localized string value from an enum value, or <c>null</c> to remove it.</param>
		public void RegisterEnumLocalization<T>(Type resourceObjectType, Converter<T, string> getEnumValue) where T : struct {
			lock (createLocalizationLock) {
				// Replaces any earlier definition for T and drops its cached instance. A null
				// converter keeps the resource type but leaves no predefined localization.
				typeDefs[typeof(T)] = new TypeDefinition(getEnumValue == null ? null : new EnumLocalization<T>(getEnumValue), resourceObjectType);
			}
		}
		#endregion

		#region GetLocalization
		/// <summary>
		/// Gets the <see cref="ILocalization" /> implementation for the provided type. The returned instance is cached and returned
		/// upon repeated invocations of this method for the same type.
		/// </summary>
		/// <param name="type">The type to retrieve a localization for.</param>
		/// <param name="propertyProviders">An optional collection of objects to set as property providers before returning the
		/// localization instance.</param>
		/// <returns>The <see cref="ILocalization" /> implementation for the type provided.</returns>
		public ILocalization GetLocalization(Type type, params object[] propertyProviders) {
			TypeDefinition typeDef = GetTypeDefinition(type);
			var localization = typeDef.ImplementedInstance;
			// ImplementedInstance can be null when no source exists for the type; this method then
			// returns null.
			localization?.SetFilter(this.BrandingFilter);
			localization?.SetPropertyProviders(propertyProviders);
			return localization;
		}

		private void OnBrandingFilterUpdate() {
			lock (createLocalizationLock) {
				foreach (var typeDef in typeDefs.Values) {
					var localization = typeDef.ImplementedInstance;
					// Null-conditional because definitions can exist whose instance was never
					// built, such as those made by RegisterEnumLocalization.
					localization?.SetFilter(this.BrandingFilter);
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the localization instance provider should skip any caches when invoking
		/// a new instance; set to <c>true</c> to do so. Note that this may cause instability in case of race conditions, so
		/// do not utilize this setting without understanding the risks.
		/// </summary>
		public bool NoCache { get; set; }

		/// <summary>
		/// Only the dictionary lookup is locked. The instance is built outside the lock, so
		/// concurrent first calls can each build one and the last assignment wins.
		/// </summary>
		private TypeDefinition GetTypeDefinition(Type type) {
			TypeDefinition typeDef;
			lock (this.createLocalizationLock) {
				if (!typeDefs.ContainsKey(type)) {
					// Create a new type definition.
					typeDefs.Add(type, new TypeDefinition());
				}

				typeDef = typeDefs[type];
			}

			// Create the localization.
			if (typeDef.ImplementedInstance == null || this.NoCache) {
				// Enum definitions point at a resource class, so factories are asked about that
				// class rather than the enum type itself.
				var implementationType = typeDef.DependentResourceObjectType ?? type;
				// Lookup order is priority factories, then the predefined enum localization, then
				// fallbacks; Combine drops the null entries from missing groups.
				typeDef.ImplementedInstance = Combine(
						GetLocalization(GetLocalizations(implementationType, false)),
						typeDef.PredefinedLocalization,
						GetLocalization(GetLocalizations(implementationType, true)));
			}
			return typeDef;
		}

		/// <summary>
		/// Lazily evaluated: factories are invoked only when the result is enumerated, and the
		/// filter check happens then, not at the call.
		/// </summary>
		private IEnumerable<ILocalization> GetLocalizations(Type t, bool fallback) {
			foreach (var factory in GetLocalizationFactories(fallback)) {
				var localization = factory(t);
				if (localization != null) {
					if (this.BrandingFilter != null) {
						localization.SetFilter(this.BrandingFilter);
					}
					yield return localization;
				}
			}
		}

		private static ILocalization Combine(params ILocalization[] source) {
			if (source != null) {
				var target = source.Where(sx => sx != null).ToArray();
				// A single source is returned unwrapped, so callers may get a
				// StaticResourceTypeLocalization directly instead of an aggregate.
				switch (target.Length) {
					case 0:
						return null;
					case 1:
						return target[0];
					default:
						return new AggregateLocalization(target);
				}
			}
			return null;
		}

		/// <summary>
		/// Gets the <see cref="ILocalization{T}" /> implementation for the type provided. The returned instance is cached and returned
		/// upon repeated invocations of this method for the same type.
		/// </summary>
		/// <typeparam name="T">The type to retrieve a localization for.</typeparam>
		/// <returns>
		/// The <see cref="ILocalization{T}" /> implementation for the type provided.
		/// </returns>
		public ILocalization<T> GetLocalization<T>() {
			TypeDefinition typeDef = GetTypeDefinition(typeof(T));
			// A cached untyped instance is wrapped once and the wrapper replaces it in the cache,
			// so the untyped overload later returns the typed wrapper too.
			if (typeDef.ImplementedInstance != null) {
				ILocalization<T> typedLocalization = typeDef.ImplementedInstance as ILocalization<T>;
				if (typedLocalization == null) {
					// Convert the localization instance to a typed instance implicitly.
					typedLocalization = new AggregateLocalization<T>(typeDef.ImplementedInstance, null, null);
					typeDef.ImplementedInstance = typedLocalization;
				}
				return typedLocalization;
			}

			// No instance found. Set the typed instance now.
			var implementationType = typeDef.DependentResourceObjectType ?? typeof(T);
			// ToList is needed because the predefined localization may be appended below.
			var localizations = GetLocalizations(implementationType, false).ToList();
			var fallbackLocalizations = GetLocalizations(implementationType, true).ToArray();

			ILocalization<T> typedPredefinedLocalization = null;
			if (typeDef.PredefinedLocalization != null) {
				typedPredefinedLocalization = typeDef.PredefinedLocalization as ILocalization<T>;
				// A predefined localization that is not typed for T joins the priority group
				// instead, after all factory results.
				if (typedPredefinedLocalization == null) {
					// Add this as an untyped localization.
					localizations.Add(typeDef.PredefinedLocalization);
				}
			}

			// This path never stores the result in typeDef, so each call with nothing cached
			// builds a new aggregate.
			var localization = new AggregateLocalization<T>(GetLocalization(localizations), typedPredefinedLocalization,
					GetLocalization(fallbackLocalizations));
			localization.SetFilter(BrandingFilter);
			return localization;
		}

		private static ILocalization GetLocalization(IEnumerable<ILocalization> source) {
			var target = source.ToArray();
			switch (target.Length) {
				case 0:
					return null;
				case 1:
					return target[0];
				default:
					return new AggregateLocalization(target);
			}
		}

		/// <summary>
		/// Enum members with no case here, for example ButtonAbortCaption or PasswordLabel, yield
		/// null.
		/// </summary>
		private static string GetSkinCaption(SkinCaption value) {
			switch (value) {
				case SkinCaption.AttachFolderCaption:
					return Resources.ButtonCaptions.AttachFolderCaption;
				case SkinCaption.AttachFolderScreenTip:
					return Resources.ButtonCaptions.AttachFolderScreenTip;
				case SkinCaption.AttachFolderSuperTip:
					return Resources.ButtonCaptions.AttachFolderSuperTip;
				case SkinCaption.ButtonCancelCaption:
					return Resources.ButtonCaptions.ButtonCancelCaption;
				case SkinCaption.ButtonOkCaption:
					return Resources.ButtonCaptions.ButtonOkCaption;
				case SkinCaption.ButtonSendCaption:
					return Resources.ButtonCaptions.ButtonSendCaption;
				case SkinCaption.FileLinkCaption:
					return Resources.ButtonCaptions.FileLinkCaption;
				case SkinCaption.FileLinkScreenTip:
					return Resources.ButtonCaptions.FileLinkScreentip;
				case SkinCaption.FileLinkSuperTip:
					return Resources.ButtonCaptions.FileLinkSuperTip;
				case SkinCaption.FileRequestCaption:
					return Resources.ButtonCaptions.FileRequestCaption;
				case SkinCaption.FileRequestScreenTip:
					return Resources.ButtonCaptions.FileRequestScreenTip;
				case SkinCaption.FileRequestSuperTip:
					return Resources.ButtonCaptions.FileRequestSuperTip;
				case SkinCaption.LabelFilesExpire:
					return Resources.ButtonCaptions.LabelFilesExpire;
				case SkinCaption.LabelNumberOfDownloadsShort:
					return Resources.ButtonCaptions.LabelNumberOfDownloadsShort;
				case SkinCaption.OptionsLauncherCaption:
					return Resources.ButtonCaptions.OptionsLauncherCaption;
				case SkinCaption.OptionsLauncherScreenTip:
					return Resources.ButtonCaptions.OptionsLauncherScreenTip;
				case SkinCaption.OptionsLauncherSuperTip:
					return Resources.ButtonCaptions.OptionsLauncherSuperTip;
				case SkinCaption.ResendFilesCaption:
					return Resources.ButtonCaptions.ResendFilesCaption;
				case SkinCaption.ResendFilesScreenTip:
					return Resources.ButtonCaptions.ResendFilesScreenTip;
				case SkinCaption.ResendFilesSuperTip:
					return Resources.ButtonCaptions.ResendFilesSuperTip;
				case SkinCaption.SecureAttachAllCaption:
					return Resources.ButtonCaptions.SecureAttachAllCaption;
				case SkinCaption.SecureAttachAllScreenTip:
					return Resources.ButtonCaptions.SecureAttachAllScreenTip;
				case SkinCaption.SecureAttachAllSuperTip:
					return Resources.ButtonCaptions.SecureAttachAllSuperTip;
				case SkinCaption.SecureAttachCaption:
					return Resources.ButtonCaptions.SecureAttachCaption;
				case SkinCaption.SecureAttachScreenTip:
					return Resources.ButtonCaptions.SecureAttachScreenTip;
				case SkinCaption.SecureAttachSuperTip:
					return Resources.ButtonCaptions.SecureAttachSuperTip;
				case SkinCaption.SecureSendCaption:
					return Resources.ButtonCaptions.SecureSendCaption;
				case SkinCaption.SecureSendScreenTip:
					return Resources.ButtonCaptions.SecureSendScreenTip;
				case SkinCaption.SecureSendSuperTip:
					return Resources.ButtonCaptions.SecureSendSuperTip;
			}

			return null;
		}

		#endregion

		#region Nested Type: TypeDefinition

		/// <summary>
		/// Holds one per-type entry: an optional predefined localization and resource type fixed at
		/// construction, plus a mutable cached instance.
		/// </summary>
		private class TypeDefinition {
			private readonly ILocalization predefinedLocalization;
			public ILocalization PredefinedLocalization => this.predefinedLocalization;

			private readonly Type dependentResourceObjectType;
			public Type DependentResourceObjectType => this.dependentResourceObjectType;

			public ILocalization ImplementedInstance { get; set; }

			public TypeDefinition() { }

			public TypeDefinition(ILocalization predefinedLocalization, Type dependentResourceObjectType) {
				this.predefinedLocalization = predefinedLocalization;
				this.dependentResourceObjectType = dependentResourceObjectType;
			}
		}

		#endregion
	}
}
