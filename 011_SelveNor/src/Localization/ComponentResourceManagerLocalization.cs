/*
 * Serves strings and objects from a WinForms ComponentResourceManager for one component type, and
 * passes string results through a branding filter. ApplyResources applies a control's resources
 * and then rewrites its Text through the filter. At any DPI other than 96 it skips the full
 * resource application and reads only the ".Text" resource. The culture comes from a static
 * delegate that can be replaced and defaults to the current UI culture.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SelveNor.Localization
{
	public class ComponentResourceManagerLocalization : ILocalization
	{
		private readonly ComponentResourceManager _resourceManager;
		private IBrandingFilter _filter;

		public ComponentResourceManagerLocalization(Type componentType)
		{
			_resourceManager = new ComponentResourceManager(componentType);
		}

		public void SetPropertyProviders(object[] propertyProviders)
		{
		}

		/// <summary>
		/// Creates a pass-through filter on first use, so lookups work before SetFilter is called;
		/// after SetFilter(null), the next access creates one again.
		/// </summary>
		private IBrandingFilter Filter
		{
			get
			{
				return _filter = _filter ?? new NoFilter();
			}
		}

		private class NoFilter : IBrandingFilter
		{
			#region IBrandingFilter Members

			public string ReplaceBrandingInformation(string value)
			{
				return value;
			}

			#endregion
		}

		public void SetFilter(IBrandingFilter brandingFilter)
		{
			_filter = brandingFilter;
		}

		/// <summary>
		/// Returning false here makes ApplyResources report failure, so an aggregate moves on to
		/// its next source.
		/// </summary>
		private static bool CanApplyResourcesToObject(object value)
		{
			if (value is TableLayoutPanel)
			{
				// Throws argument exception on callee
				return false;
			}
			return true;
		}

		#region ILocalization Members

		public bool ApplyResources(object propertyProvider, string objectName)
		{
			return ApplyResources(propertyProvider, objectName, null);
		}

		public bool ApplyResources(object propertyProvider, string objectName, string text)
		{
			if (CanApplyResourcesToObject(propertyProvider))
			{
				var control = propertyProvider as Control;
				bool normalResources = true;
				if (control != null)
				{
					using (Graphics graphics = control.CreateGraphics())
					{
						// At non-96 DPI only the "name.Text" string is read, for example
						// "okButton.Text" for objectName "okButton", and only when the caller
						// passed no text.
						if (graphics.DpiX != 96.0F || graphics.DpiY != 96.0F)
						{
							normalResources = false;
							if (text == null)
							{
								string tmp = _resourceManager.GetString(objectName + ".Text");
								if (!String.IsNullOrEmpty(tmp))
								{
									text = tmp;
								}
							}
						}
					}
				}
				if (normalResources)
				{
					// If the delegate is null or returns null, the current UI culture is used.
					_resourceManager.ApplyResources(propertyProvider, objectName, CurrentUICultureDelegate?.Invoke() ?? CurrentUICultureDefaultDelegate());
				}
				if (control != null)
				{
					// Text from the caller wins; otherwise the control's present Text is filtered.
					// The property is assigned only when the filtered value differs.
					string value = Filter.ReplaceBrandingInformation(text ?? control.Text);
					if (control.Text != value)
						control.Text = value;
				}
				// Any accepted object gives true, including non-controls and objects with no
				// matching resources.
				return true;
			}
			else
			{
				return false;
			}
		}

		[Conditional("DEBUG")]
		private static void AssertTextDoesNotContainProhibitedTerms(object value)
		{
		}

		public string GetString(string propertyName)
		{
			return Filter.ReplaceBrandingInformation(_resourceManager.GetString(propertyName));
		}

		public object GetObject(string propertyName)
		{
			var value = _resourceManager.GetObject(propertyName);
			// Only non-empty strings go through the filter; other objects and empty strings come
			// back unchanged.
			if (value is string && !String.IsNullOrEmpty((string)value))
				return Filter.ReplaceBrandingInformation((string)value);
			return value;
		}
		#endregion

		/// <summary>
		/// Returns null for types that are not Components, so the factory passes over this source
		/// for them.
		/// </summary>
		public static ILocalization ComponentLocalizationFactory(Type componentType)
		{
			if (typeof(Component).IsAssignableFrom(componentType))
			{
				return new ComponentResourceManagerLocalization(componentType);
			}
			return null;
		}

		/// <summary>
		/// Static, so every instance uses the culture it supplies.
		/// </summary>
		public static Func<CultureInfo> CurrentUICultureDelegate
		{
			get;
			set;
		}

		private static CultureInfo CurrentUICultureDefaultDelegate()
		{
			return CultureInfo.CurrentUICulture;
		}

		static ComponentResourceManagerLocalization()
		{
			CurrentUICultureDelegate = CurrentUICultureDefaultDelegate;
		}
	}
}
