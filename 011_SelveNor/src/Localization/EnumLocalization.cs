using System;

namespace SelveNor.Localization
{
	/// <summary>
	/// Maps enum values to texts through a converter; it does not apply resources to objects and
	/// ignores branding filters and property providers.
	/// </summary>
	public sealed class EnumLocalization<T> : ILocalization<T>
		where T : struct
	{
		private readonly Converter<T, string> _converter;

		#region ILocalization Members

		public bool ApplyResources(object propertyProvider, string objectName)
		{
			// We don't care about format so we can ignore propertyProvider and objectName
			return false;
		}

		public bool ApplyResources(object propertyProvider, string objectName, string text)
		{
			// We don't care about format so we can ignore propertyProvider and objectName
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

		public string GetString(string propertyName)
		{
			T etype;
			// Names that do not parse as a T member give null, so an aggregate moves on to its
			// next source; Enum.TryParse also accepts numeric strings.
			if (Enum.TryParse(propertyName, out etype))
				return GetValue(etype);
			else
				return null;
		}

		#endregion

		public EnumLocalization(Converter<T, string> converter)
		{
			if (converter == null)
				throw new ArgumentNullException("converter");
			_converter = converter;
		}

		#region ILocalization<T> Members

		public string GetValue(T value)
		{
			// The converter may return null for unmapped values.
			return _converter(value);
		}

		#endregion
	}
}
