/*
 * Combines several ILocalization sources into one that asks them in order and returns the first
 * non-null string or object, or the first successful resource application. Calls that set filters
 * or property providers go to every source. Subclasses choose the sources by overriding
 * AllElementsInner, and AllElements drops null entries from whatever it yields. The generic
 * subclass adds typed lookup through a before, main and after slot, turning the value into a
 * string key for the untyped slots.
 */
using System.Collections.Generic;

namespace SelveNor.Localization
{
	public class AggregateLocalization : ILocalization
	{
		/// <summary>
		/// Asked in array order; null entries are allowed and are skipped by AllElements.
		/// </summary>
		private readonly ILocalization[] localizations;

		public AggregateLocalization(params ILocalization[] localizations)
		{
			this.localizations = localizations;
		}

		/// <summary>
		/// Leaves the array null so that AllElementsInner yields nothing; a subclass supplies its
		/// sources by overriding that property.
		/// </summary>
		protected AggregateLocalization()
		{
			localizations = null;
		}

		#region ILocalization Members

		/// <summary>
		/// Sent to every source, unlike the lookups below, which stop at the first answer.
		/// </summary>
		public void SetPropertyProviders(object[] propertyProviders)
		{
			foreach (var l in AllElements)
			{
				l.SetPropertyProviders(propertyProviders);
			}
		}

		public void SetFilter(IBrandingFilter brandingFilter)
		{
			foreach (var l in AllElements)
			{
				l.SetFilter(brandingFilter);
			}
		}

		protected virtual IEnumerable<ILocalization> AllElementsInner
		{
			get
			{
				if (localizations == null)
					yield break;
				foreach (var l in localizations)
					yield return l;
			}
		}

		protected IEnumerable<ILocalization> AllElements
		{
			get
			{
				foreach (var l in AllElementsInner)
				{
					if (l != null)
						yield return l;
				}
			}
		}

		/// <summary>
		/// For sources [A, B] where A returns null and B returns "OK", the result is "OK"; if A
		/// answers, B is never asked.
		/// </summary>
		public string GetString(string propertyName)
		{
			foreach (var l in AllElements)
			{
				var s = l.GetString(propertyName);
				if (s != null)
					return s;
			}
			return null;
		}

		public object GetObject(string propertyName)
		{
			foreach (var l in AllElements)
			{
				var s = l.GetObject(propertyName);
				if (s != null)
					return s;
			}
			return null;
		}

		/// <summary>
		/// Stops at the first source that reports success, so later sources never apply their
		/// resources on top.
		/// </summary>
		public bool ApplyResources(object propertyProvider, string objectName)
		{
			foreach (var l in AllElements)
			{
				if (l.ApplyResources(propertyProvider, objectName))
					return true;
			}
			return false;
		}

		public bool ApplyResources(object propertyProvider, string objectName, string text)
		{
			foreach (var l in AllElements)
			{
				if (l.ApplyResources(propertyProvider, objectName, text))
					return true;
			}
			return false;
		}

		#endregion
	}

	public class AggregateLocalization<T> : AggregateLocalization, ILocalization<T>
	{
		private readonly ILocalization _checkBefore;

		private readonly ILocalization _checkAfter;

		private readonly ILocalization<T> _mainLocalization;

		public AggregateLocalization(ILocalization checkBefore, ILocalization<T> mainLocalization, ILocalization checkAfter)
		{
			_checkBefore = checkBefore;
			_checkAfter = checkAfter;
			_mainLocalization = mainLocalization;
			// The default key is value.ToString(), and a null value gives a null key, which skips
			// both string slots.
			StringKeyFactory = DefaultStringKeyFactory;
		}

		public System.Func<T, string> StringKeyFactory
		{
			get;
			set;
		}

		private static string DefaultStringKeyFactory(T value)
		{
			return (value == null) ? null : value.ToString();
		}

		#region ILocalization<T> Members

		/// <summary>
		/// For a value V this asks the before slot for key(V), then the main slot for V, then the
		/// after slot for key(V), and returns the first non-null answer.
		/// </summary>
		public string GetValue(T value)
		{
			string stringKey = null;
			bool hasKeyValue = false;
			if (_checkBefore != null)
			{
				stringKey = StringKeyFactory(value);
				hasKeyValue = true;
				if (stringKey != null)
				{
					var s = _checkBefore.GetString(stringKey);
					if (s != null)
						return s;
				}
			}

			if (_mainLocalization != null)
			{
				var s = _mainLocalization.GetValue(value);
				if (s != null)
					return s;
			}

			if (_checkAfter != null)
			{
				// The key is built at most once per call; hasKeyValue records whether the before
				// step already built it.
				if (!hasKeyValue)
				{
					stringKey = StringKeyFactory(value);
				}
				if (stringKey != null)
				{
					// The after slot's answer is returned as it is, null included.
					return _checkAfter.GetString(stringKey);
				}
			}

			return null;
		}

		#endregion

		/// <summary>
		/// Uses the same order as GetValue, so the inherited string lookups also ask before, main,
		/// then after.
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
	}
}
