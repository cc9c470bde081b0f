/*
 * Builds and caches one ILocalization per type by combining three groups in a fixed order:
 * priority factories, a predefined source registered for the type, and fallback factories.
 * Factories are converters from a type to a localization, and the type they receive can be
 * redirected to a registered resource object type. Registrations, the per-type cache and the
 * branding filter live on one instance, which the static Instance property shares.
 * GetLocalization<T> wraps the result so that typed values can be looked up. Changing
 * BrandingFilter pushes the new filter to every cached localization.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelveNor.Localization
{
// ReSharper disable once PossibleInterfaceMemberAmbiguity
	public class LocalizationFactory : ILocalizationFactory
	{
		/// <summary>
		/// Created on first read if nothing was assigned; the constructor then registers the
		/// default sources.
		/// </summary>
		private static ILocalizationFactory _instance;

		public static ILocalizationFactory Instance
		{
			get
			{
				return _instance = _instance ?? new LocalizationFactory();
			}
			set
			{
				_instance = value;
			}
		}

		/// <summary>
		/// Per-type entry: an optional predefined source, an optional type to hand to the factories
		/// in place of the requested type, and the combined localization cached for later calls.
		/// </summary>
		private class TypeDefinition
		{
			private readonly ILocalization predefinedLocalization;
			private readonly Type dependentResourceObjectType;

			public ILocalization PredefinedLocalization
			{
				get
				{
					return predefinedLocalization;
				}
			}

			public Type DependentResourceObjectType
			{
				get
				{
					return dependentResourceObjectType;
				}
			}

			public ILocalization ImplementedInstance
			{
				get;
				set;
			}

			/// <summary>
			/// Used for types with no registration, so there is no predefined source and no type
			/// redirection.
			/// </summary>
			public TypeDefinition()
			{
			}

			public TypeDefinition(ILocalization predefinedLocalization, Type dependentResourceObjectType)
			{
				this.predefinedLocalization = predefinedLocalization;
				this.dependentResourceObjectType = dependentResourceObjectType;
			}
		}

		public IBrandingFilter BrandingFilter
		{
			get
			{
				return brandingFilter;
			}
			set
			{
				// Setting the filter also updates every localization already cached.
				brandingFilter = value;
				OnBrandingFilterUpdate();
			}
		}

		/// <summary>
		/// Keyed by requested type; an entry is added the first time a type is asked for, even when
		/// no source produces anything for it.
		/// </summary>
		private readonly Dictionary<Type, TypeDefinition> typeDefs = new Dictionary<Type, TypeDefinition>();
		private IBrandingFilter brandingFilter;
		/// <summary>
		/// Searched from index 0, so a factory registered later is asked before one registered
		/// earlier.
		/// </summary>
		private readonly List<Converter<Type, ILocalization>> localizationFactoriesWithPriority = new List<Converter<Type, ILocalization>>();
		private readonly List<Converter<Type, ILocalization>> localizationFactoriesFallback = new List<Converter<Type, ILocalization>>();

		/// <summary>
		/// Guards typeDefs; the localizations themselves are built outside this lock.
		/// </summary>
		private readonly object createLocalizationLock = new object();

		public LocalizationFactory()
		{
			Register(this);
		}

		/// <summary>
		/// Registers the SkinCaption enum, with ButtonCaptions as the type its factories receive,
		/// and adds two fallback factories. Since each insert goes to the front, the component
		/// factory ends up ahead of the static-resource one.
		/// </summary>
		public static void Register(ILocalizationFactory factory)
		{
			if (factory == null)
				throw new ArgumentNullException("factory");
			factory.RegisterEnumLocalization<SkinCaption>(typeof(Resources.ButtonCaptions), GetSkinCaption);
			factory.RegisterLocalizationFactory(StaticResourceTypeLocalization.ResourceBuilderLocalizationFactory, true);
			factory.RegisterLocalizationFactory(ComponentResourceManagerLocalization.ComponentLocalizationFactory, true);
		}

		private IList<Converter<Type, ILocalization>> GetLocalizationFactories(bool fallback)
		{
			return fallback ? localizationFactoriesFallback : localizationFactoriesWithPriority;
		}

		public void RegisterLocalizationFactory(Converter<Type, ILocalization> localizationFactory, bool isFallback)
		{
			// Index 0 gives the newest factory precedence within its list.
			GetLocalizationFactories(isFallback).Insert(0, localizationFactory);
		}

		#region ILocalizationFactory Members

		public void RegisterEnumLocalization<T>(Type resourceObjectType, Converter<T, string> getEnumValue)
			where T : struct
		{
			lock (createLocalizationLock)
			{
				// Replaces any earlier entry for T, which also drops its cached localization. A
				// null converter leaves only the type redirection.
				typeDefs[typeof(T)] = new TypeDefinition(
					getEnumValue == null ? null : new EnumLocalization<T>(getEnumValue),
					resourceObjectType
					);
			}
		}

		public ILocalization GetLocalization(Type type, params object[] propertyProviders)
		{
			// Returns null when no registered source produces anything for the type, since
			// ImplementedInstance is then null.
			ILocalization result = GetTypeDefinition(type).ImplementedInstance;
			// The cached instance is shared, so the filter and property providers set here apply
			// to every holder of it.
			result?.SetFilter(BrandingFilter);
			result?.SetPropertyProviders(propertyProviders);
			return result;
		}

		#endregion

		private void OnBrandingFilterUpdate()
		{
			lock (createLocalizationLock)
			{
				foreach (var tdef in typeDefs.Values)
				{
					var localization = tdef.ImplementedInstance;
					if (localization != null)
					{
						localization.SetFilter(BrandingFilter);
					}
				}
			}
		}

		/// <summary>
		/// When true, each lookup rebuilds the combined localization and does not reuse the cached
		/// one.
		/// </summary>
		public bool NoCache { get; set; }

		private TypeDefinition GetTypeDefinition(Type type)
		{
			TypeDefinition result;
			lock (createLocalizationLock)
			{
				if (!typeDefs.ContainsKey(type))
				{
					typeDefs.Add(type, new TypeDefinition());
				}
				result = typeDefs[type];
			}
			// Builds the localization when none is cached or caching is off; a type that produced
			// nothing is tried again on the next call.
			if ((result.ImplementedInstance == null) || NoCache)
			{
				// For SkinCaption this gives ButtonCaptions, so the factories see the resource
				// class and not the enum.
				Type t = result.DependentResourceObjectType ?? type;
				result.ImplementedInstance = Combine(
					   GetLocalization(GetLocalizations(t, false)),
					   result.PredefinedLocalization,
					   GetLocalization(GetLocalizations(t, true)));
			}
			return result;
		}

		/// <summary>
		/// Runs the factories lazily in list order, skips those that return null, and applies the
		/// current filter to each result when one is set.
		/// </summary>
		private IEnumerable<ILocalization> GetLocalizations(Type t, bool fallback)
		{
			foreach (var f in GetLocalizationFactories(fallback))
			{
				var localization = f(t);
				if (localization == null)
					continue;
				if (BrandingFilter != null)
				{
					localization.SetFilter(BrandingFilter);
				}
				yield return localization;
			}
		}

		// Makes sure source is cast to an array so we know how many elements
		// it has when deciding whether to return null, a simple or a compound
		private static ILocalization Combine(params ILocalization[] source)
		{
			if (source == null)
				return null;
			// For [null, X, null] only X remains and is returned without a wrapper.
			ILocalization[] sequence = source.Where(sx => sx != null).ToArray();
			switch (sequence.Length)
			{
				case 0:
					return null;
				case 1:
					return sequence[0];
				default:
					return new AggregateLocalization(sequence);
			}
		}

		#region ILocalizationFactory Members

		/// <summary>
		/// Returns a typed view of the type's localization, wrapping an untyped one when needed.
		/// </summary>
		public ILocalization<T> GetLocalization<T>()
		{
			TypeDefinition tdef = GetTypeDefinition(typeof(T));
			if (tdef.ImplementedInstance != null)
			{
				ILocalization<T> v = tdef.ImplementedInstance as ILocalization<T>;
				if (v == null)
				{
					// The untyped source becomes the before slot, so GetValue(v) looks up
					// v.ToString(); for example, ButtonOkCaption looks up the key
					// "ButtonOkCaption". The wrapper replaces the cached entry, so later calls
					// return it as is.
					v = new AggregateLocalization<T>(tdef.ImplementedInstance, null, null);
					tdef.ImplementedInstance = v;
				}
				return v;
			}

			// Reached when nothing is cached and the type's definition produced no combined
			// localization.
			Type t = tdef.DependentResourceObjectType ?? typeof(T);

			var r1 = GetLocalizations(t, false).ToList();
			ILocalization[] r2 = GetLocalizations(t, true).ToArray();

			ILocalization<T> inner = null;

			if (tdef.PredefinedLocalization != null)
			{
				// A predefined source that is not typed for T can still answer string keys, so it
				// joins the priority group.
				inner = tdef.PredefinedLocalization as ILocalization<T>;
				if (inner == null)
				{
					r1.Add(tdef.PredefinedLocalization);
				}
			}

			var result = new AggregateLocalization<T>(
				GetLocalization(r1),
				inner,
				GetLocalization(r2)
				);

			// Applied to the whole wrapper, which passes it on to every slot.
			result.SetFilter(BrandingFilter);

			return result;

		}

		/// <summary>
		/// Gives null, the single element, or an aggregate; nulls are not filtered here because
		/// GetLocalizations already skips them.
		/// </summary>
		private static ILocalization GetLocalization(IEnumerable<ILocalization> source)
		{
			ILocalization[] sequence = source.ToArray();
			switch (sequence.Length)
			{
				case 0:
					return null;
				case 1:
					return sequence[0];
				default:
					return new AggregateLocalization(sequence);
			}
		}

		#endregion

		/// <summary>
		/// Converter for the registered SkinCaption localization; each case reads the matching
		/// ButtonCaptions property.
		/// </summary>
		private static string GetSkinCaption(SkinCaption value)
		{
			switch (value)
			{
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
				case SkinCaption.TreatAsDefaultOptionCaption:
					return Resources.ButtonCaptions.TreatAsDefaultOptionCaption;
				case SkinCaption.TreatAsDefaultOptionTooltip:
					return Resources.ButtonCaptions.TreatAsDefaultOptionTooltip;
			}
			// Values without a case give null, so a lookup through the enum source finds nothing
			// and moves on to the next source.
			return null;
		}
	}
}
