/*
 * Combines several localization sources into one lookup chain and holds the building blocks behind
 * it. AggregateLocalization asks its elements in order and stops at the first non-null or
 * successful answer. The generic variant fixes that order as before, main, after, and keys the
 * before and after sources by a string derived from the typed value. CachedResourceSet is a
 * string-keyed value store with clone and override-import. EnumLocalization turns enum values into
 * text through a converter. LocalizationByResourceSet applies stored "object.property" entries to
 * an object by reflection or through registered extenders, after passing string values through an
 * optional branding filter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

namespace SelveNor.Localization
{
	public class AggregateLocalization : ILocalization
	{
		/// <summary>
		/// May be null when the protected constructor is used, and may contain null entries;
		/// AllElements skips both.
		/// </summary>
		private readonly ILocalization[] localizations;

		/// <summary>
		/// Calling with no arguments gives an empty array, so every lookup returns null or false.
		/// </summary>
		public AggregateLocalization(params ILocalization[] localizations)
		{
			this.localizations = localizations;
		}

		/// <summary>
		/// Leaves the array null for subclasses that supply their elements by overriding
		/// AllElementsInner.
		/// </summary>
		protected AggregateLocalization()
		{
			localizations = null;
		}

		/// <summary>
		/// Forwards to every element that is not null, the same elements the lookups search.
		/// </summary>
		public void SetPropertyProviders(object[] propertyProviders)
		{
			foreach (ILocalization localization in AllElements)
			{
				localization.SetPropertyProviders(propertyProviders);
			}
		}

		public void SetFilter(IBrandingFilter brandingFilter)
		{
			foreach (ILocalization localization in AllElements)
			{
				localization.SetFilter(brandingFilter);
			}
		}

		#region implementation of ILocalization

		/// <summary>
		/// Raw sequence that may contain nulls. Overrides only need to yield their sources in
		/// search order.
		/// </summary>
		protected virtual IEnumerable<ILocalization> AllElementsInner
		{
			get
			{
				if (localizations != null)
				{
					foreach (ILocalization localization in localizations)
					{
						yield return localization;
					}
				}
			}
		}

		/// <summary>
		/// Drops null entries so that every lookup and setter can call elements without checking.
		/// </summary>
		protected IEnumerable<ILocalization> AllElements
		{
			get
			{
				foreach (ILocalization localization in AllElementsInner)
				{
					if (localization != null)
					{
						yield return localization;
					}
				}
			}
		}

		/// <summary>
		/// Returns the first non-null answer in element order. An empty string counts as found,
		/// because only null is tested.
		/// </summary>
		public string GetString(string propertyName)
		{
			foreach (ILocalization localization in AllElements)
			{
				string propertyValue = localization.GetString(propertyName);
				if (propertyValue != null)
				{
					return propertyValue;
				}
			}

			return null;
		}

		public object GetObject(string propertyName)
		{
			// we do not brand here - only the localization that is doing the real search
			foreach (ILocalization localization in AllElements)
			{
				object propertyValue = localization.GetObject(propertyName);
				if (propertyValue != null)
				{
					return propertyValue;
				}
			}

			return null;
		}

		/// <summary>
		/// Stops at the first element that reports success, so at most one element applies
		/// resources to the object.
		/// </summary>
		public bool ApplyResources(object propertyProvider, string objectName)
		{
			foreach (ILocalization localization in AllElements)
			{
				if (localization.ApplyResources(propertyProvider, objectName))
				{
					return true;
				}
			}

			return false;
		}

		public bool ApplyResources(object propertyProvider, string objectName, string text)
		{
			// note that we do not branch the text, since the localization store should contain the complete information (branded and not branded)
			foreach (ILocalization localization in AllElements)
			{
				if (localization.ApplyResources(propertyProvider, objectName, text))
				{
					return true;
				}
			}

			return false;
		}

		#endregion
	}

	/// <summary>
	/// Lookup order is before, main, after. For example, if the before source has a string for the
	/// key "Ok", that string wins. Otherwise the main localization is asked with the typed value.
	/// Otherwise the after source's answer for the key is returned, even when that answer is null.
	/// </summary>
	public class AggregateLocalization<T> : AggregateLocalization, ILocalization<T>, ILocalization
	{
		private readonly ILocalization _checkBefore;
		private readonly ILocalization _checkAfter;
		private readonly ILocalization<T> _mainLocalization;

		public AggregateLocalization(ILocalization checkBefore, ILocalization<T> mainLocalization, ILocalization checkAfter)
		{
			_checkBefore = checkBefore;
			_checkAfter = checkAfter;
			_mainLocalization = mainLocalization;
			// The default key is the value's ToString, so an enum member maps to its name.
			StringKeyFactory = DefaultStringKeyFactory;
		}

		public Func<T, string> StringKeyFactory { get; set; }

		private static string DefaultStringKeyFactory(T value)
		{
			return value == null ? null : value.ToString();
		}

		#region implementation of ICaptionLocalization

		/// <summary>
		/// The string key is computed at most once and only if a before or after source exists. The
		/// main localization receives the typed value, not the key.
		/// </summary>
		public string GetValue(T value)
		{
			string propertyName = null;
			// A separate flag is needed because a null key is a legitimate computed result and
			// must not trigger a second call to the factory.
			bool propertyNameAlreadySet = false;

			if (_checkBefore != null)
			{
				propertyName = StringKeyFactory(value);
				propertyNameAlreadySet = true;
				if (propertyName != null)
				{
					string resourceVersion = _checkBefore.GetString(propertyName);
					if (resourceVersion != null)
					{
						return resourceVersion;
					}
				}
			}

			if (_mainLocalization != null)
			{
				string name = _mainLocalization.GetValue(value);
				if (name != null)
				{
					return name;
				}
			}

			if (_checkAfter != null)
			{
				if (!propertyNameAlreadySet)
				{
					propertyName = StringKeyFactory(value);
				}
				if (propertyName != null)
				{
					return _checkAfter.GetString(propertyName);
				}
			}

			return null;
		}

		#endregion

		#region implementation of ILocalization

		/// <summary>
		/// Gives the inherited string, object and resource lookups the same before, main, after
		/// order that GetValue uses.
		/// </summary>
		protected override IEnumerable<ILocalization> AllElementsInner
		{
			get
			{
				yield return _checkBefore;
				yield return _mainLocalization;
				yield return _checkAfter;
			}
		}

		#endregion
	}
	
	public class CachedResourceSet: IDataResourceSet
	{
		private readonly Dictionary<string,object> cachedValues;

		public IEnumerable<KeyValuePair<string, object>> AllCachedValues
		{
			get { return cachedValues; }
		}

		#region implementation of IDataResourceSet

		/// <summary>
		/// A missing key and a key stored with a null value both return null; only Contains tells
		/// them apart.
		/// </summary>
		public object GetValue(string propertyName)
		{
			if (!Contains(propertyName))
			{
				return null;
			}
			else
			{
				return cachedValues[propertyName];
			}
		}

		public void SetValue(string propertyName, object value)
		{
			cachedValues[propertyName] = value;
		}

		public void Clear()
		{
			cachedValues.Clear();
		}

		public bool Contains(string propertyName)
		{
			return cachedValues.ContainsKey(propertyName);
		}

		#endregion

		public CachedResourceSet()
		{
			cachedValues = new Dictionary<string, object>();
		}

		/// <summary>
		/// Copies the entries into a new dictionary. Later adds or removes on either set do not
		/// affect the other, but reference-type values are shared.
		/// </summary>
		private CachedResourceSet(CachedResourceSet parent)
		{
			cachedValues = new Dictionary<string, object>(parent.cachedValues);
		}

		public CachedResourceSet Clone()
		{
			var clone = new CachedResourceSet(this);
			return clone;
		}

		/// <summary>
		/// Overwrites or adds entries from the argument but skips null values, so a null there
		/// never erases an existing entry. Example: {A=1,B=2} importing {B=3,C=null} becomes
		/// {A=1,B=3}.
		/// </summary>
		public void Import(CachedResourceSet overrideWith)
		{
			if (overrideWith == null)
			{
				throw new ArgumentNullException("overrideWith");
			}

			foreach (var kp in overrideWith.cachedValues)
			{
				if (kp.Value != null)
				{
					cachedValues[kp.Key] = kp.Value;
				}
			}
		}

		public bool IsEmpty => !cachedValues.Any();

		/// <summary>
		/// Produces "key=value" pairs joined by semicolons, formatted with the invariant culture,
		/// such as "A=1;B=2".
		/// </summary>
		public override string ToString()
		{
			return string.Join(";", cachedValues.Select(kp => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}={1}", kp.Key, kp.Value)));
		}
	}

	public sealed class EnumLocalization<T> : ILocalization<T> where T : struct
	{
		private readonly Converter<T, string> _converter;

		#region implementation of ILocalization

		/// <summary>
		/// Always reports failure, so an aggregate moves on to its next element.
		/// </summary>
		public bool ApplyResources(object propertyProvider, string objectName)
		{
			return false;
		}

		public bool ApplyResources(object propertyProvider, string objectName, string text)
		{
			return false;
		}

		public void SetPropertyProviders(object[] propertyProviders)
		{
		}

		public void SetFilter(IBrandingFilter brandingFilter)
		{
		}

		public object GetObject(string propertyName)
		{
			return GetString(propertyName);
		}

		/// <summary>
		/// Enum.TryParse accepts member names, case-sensitively by default, and numeric strings.
		/// Anything else yields null.
		/// </summary>
		public string GetString(string propertyName)
		{
			T value;
			if (Enum.TryParse(propertyName, out value))
			{
				return GetValue(value);
			}
			return null;
		}

		#endregion

		#region implementation of ICaptionLocalization

		public EnumLocalization(Converter<T, string> converter)
		{
			if (converter == null)
			{
				throw new ArgumentNullException("converter");
			}

			_converter = converter;
		}

		public string GetValue(T value)
		{
			return _converter(value);
		}

		#endregion
	}

	public class LocalizationByResourceSet : ILocalization
	{
		#region filter

		/// <summary>
		/// Static and shared by every instance; registering an extender affects all of them, and a
		/// duplicate registration is ignored by the set.
		/// </summary>
		private static readonly HashSet<ILocalizationExtender> extenders= new HashSet<ILocalizationExtender>();

		public static void RegisterLocalizationExtender(ILocalizationExtender extender)
		{
			extenders.Add(extender);
		}

		#endregion

		private readonly IDataResourceSet resourceSet;
		private IBrandingFilter filter;
		private static readonly HashSet<string> missingPropertyNames = new HashSet<string>(new[] { "Localizable", "TrayLocation", "TrayHeight" });

		public LocalizationByResourceSet(IDataResourceSet resourceSet)
		{
			this.resourceSet = resourceSet;
		}

		#region implementation of ILocalization

		/// <summary>
		/// Text is offered to extenders only after the resources were applied and the text is
		/// non-empty. The first extender that accepts it ends the loop.
		/// </summary>
		public bool ApplyResources(object propertyProvider, string objectName, string text)
		{
			bool result = ApplyResources(propertyProvider, objectName);
			if (result && !string.IsNullOrEmpty(text))
			{
				foreach (var extender in extenders)
				{
					if (extender.SetText(propertyProvider, text))
					{
						break;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Returns true whenever a resource set exists, even when no key matched the object name.
		/// An aggregate therefore stops at the first element that has a set.
		/// </summary>
		public bool ApplyResources(object propertyProvider, string objectName)
		{
			if (resourceSet == null)
			{
				return false;
			}

			ApplyResourcesInner(propertyProvider, objectName);
			return true;
		}

		public void SetFilter(IBrandingFilter brandingFilter)
		{
			filter = brandingFilter;
		}

		/// <summary>
		/// Non-string values, such as images, yield null here; use GetObject for those.
		/// </summary>
		public string GetString(string propertyName)
		{
			return GetObject(propertyName) as string;
		}

		public object GetObject(string propertyName)
		{
			object propertyValue = resourceSet == null ? null : resourceSet.GetValue(propertyName);
			return BrandValue(propertyValue);
		}

		#endregion

		[ExcludeFromCodeCoverage]
		private static void ValidateValue(object value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
		}

		[ExcludeFromCodeCoverage]
		private static void ValidateObjectName(string objectName)
		{
			if (string.IsNullOrEmpty(objectName))
			{
				throw new ArgumentNullException("objectName");
			}
		}

		public bool IgnoreCase { get; set; }

		/// <summary>
		/// Only non-blank strings pass through the filter; every other value, null included, is
		/// returned unchanged.
		/// </summary>
		private object BrandValue(object value)
		{
			if (filter != null)
			{
				if (value is string text)
				{
					if (!string.IsNullOrWhiteSpace(text))
					{
						return filter.ReplaceBrandingInformation(text);
					}
				}
			}
			return value;
		}

		#region real localization

		/// <summary>
		/// Maps a property name to the extender that handles it; the first description seen for a
		/// key wins.
		/// </summary>
		private readonly Dictionary<string, LocalizationExtenderData> extendedPropertyActions = new Dictionary<string, LocalizationExtenderData>();

		/// <summary>
		/// Rebuilds the map from scratch using the filter held at this moment, so SetFilter must be
		/// called first for the filter to reach the extenders. A null array leaves the map empty.
		/// </summary>
		public void SetPropertyProviders(object[] propertyProviders)
		{
			extendedPropertyActions.Clear();
			if (propertyProviders != null)
			{
				foreach (ILocalizationExtender extender in extenders)
				{
					foreach (LocalizationExtenderData description in extender.GetExtenderData(propertyProviders, filter))
					{
						if (!extendedPropertyActions.ContainsKey(description.Key))
						{
							extendedPropertyActions.Add(description.Key, description);
						}
					}
				}
			}
		}

		private void ApplyResourcesInner(object value, string objectName)
		{
			ValidateValue(value);
			ValidateObjectName(objectName);

			BindingFlags propertyBindingFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty;
			if (IgnoreCase)
			{
				propertyBindingFlags |= BindingFlags.IgnoreCase;
			}

			StringComparison comparisonType = IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

			// The trailing dot keeps "Label1" from matching keys such as "Label10.Text".
			string prefix = objectName + ".";
			int prefixIndex = prefix.Length;
			Type valueType = value.GetType();
			foreach (KeyValuePair<string, object> resource in resourceSet.AllCachedValues)
			{
				string key = resource.Key;
				if (key.StartsWith(prefix, comparisonType))
				{
					// in general, the key contains the object name and the property name
					// e.g. for a Label the object name might be "Label1" 
					// and the key might be "Label1.Text"
					string propertyName = key.Substring(prefixIndex);

					bool setDirect = true;
					
					
					// Branding is applied before either path, so extenders and plain properties
					// receive the same filtered value.
					object resourceValue = BrandValue(resource.Value);

					// If the extender cannot handle this object, or it throws before completing,
					// setDirect stays true and the value falls back to ordinary property
					// assignment.
					if (extendedPropertyActions.ContainsKey(propertyName))
					{
						try
						{
							LocalizationExtenderData desc = extendedPropertyActions[propertyName];
							if (desc.Provider.CanExtend(value))
							{
								desc.SetValue(value, resourceValue);
								setDirect = false;
							}
						}
						catch (Exception ex)
						{
							Trace.TraceError(ex.ToString());
						}
					}

					if (setDirect)
					{
						PropertyInfo pInfo;

						try
						{
							// GetProperty throws AmbiguousMatchException when more than one
							// property matches, for example when a derived class hides a base
							// property. The fallback then searches declared-only properties from
							// the most derived type down and takes the first match, stopping
							// before object.
							pInfo = valueType.GetProperty(propertyName, propertyBindingFlags);
						}
						catch (AmbiguousMatchException)
						{
							var type = valueType;
							do
							{
								pInfo = type.GetProperty(propertyName, propertyBindingFlags | BindingFlags.DeclaredOnly);
								type = type.BaseType;
							}
							while ((pInfo == null) && (type != null)
							       && (type != typeof (object)));
						}

						// Unknown or read-only properties are skipped silently.
						if (pInfo != null && pInfo.CanWrite)
						{
							// Values of the wrong type are converted with the invariant culture,
							// for example the string "12" into an int property as 12. If
							// conversion fails, the error is logged and the loop moves to the next
							// resource.
							if (resourceValue != null && !pInfo.PropertyType.IsInstanceOfType(resourceValue))
							{
								try
								{
									resourceValue = Convert.ChangeType(resourceValue, pInfo.PropertyType, System.Globalization.CultureInfo.InvariantCulture);
								}
								catch (Exception convertEx)
								{
									Trace.TraceError("unable to convert '{0}' into '{1}' {2}", resourceValue, pInfo.PropertyType.FullName, convertEx.ToString());
									continue;
								}
							}

							try
							{
								// A setter exception is logged and does not stop the remaining
								// resources from being applied.
								pInfo.SetValue(value, resourceValue, null);
							}
							catch (Exception setValueEx)
							{
								Trace.TraceError("unable to set {0}:{1} to'{2}' {3}", pInfo.PropertyType.FullName, pInfo.Name, resourceValue, setValueEx.ToString());
							}
						}
					}
				}
			}
		}

		#endregion
	}

	/// <summary>
	/// Key is matched against the property part of a resource key, Provider decides through
	/// CanExtend whether the target object is handled, and SetValue receives the target and the
	/// branded value.
	/// </summary>
	public struct LocalizationExtenderData
	{
		public IExtenderProvider Provider { get; set; }

		public Action<object, object> SetValue { get; set; }

		public string Key { get; set; }
	}
}
