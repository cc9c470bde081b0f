/*
 * Applies policy settings to an object's writable properties through reflection.
 * UpdateSettingsFromPolicies walks the properties, bracketing the whole pass with
 * BeginInit/EndInit when Settings supports ISupportInitialize, and calls UpdatePolicySetting for
 * each. PickValue tries each ServerConfigurableSettingAttribute in turn through a
 * PolicyWorkerStateful built from Settings; if none yields a value, a DefaultValueAttribute or the
 * attribute's own default may be used. The chosen value is converted to the property type and
 * assigned, and an optional private field is set to true to record that a policy enforced it.
 * currentSelectedValue is shared between these calls so a failure can be logged with the value
 * involved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using SelveNor.Settings;

namespace SelveNor.Services
{
	internal class PolicyWorker : IPolicyWorker
	{
		private readonly ITraceWriter trace;
		private readonly IFormatter formatter;
		private static readonly TraceSwitch traceSwitch = TraceSwitchController.Configure( new TraceSwitch( "SelveNor.Services.PolicyWorker", "", "info" ) );

		public PolicyWorker( ITraceWriter trace, IFormatter formatter )
		{
			this.trace = trace;
			this.formatter = formatter;
		}

		public ISharedSettingsValueProvider Settings { get; set; }

		private IHasValue currentSelectedValue;

		/// <summary>
		/// Yields only the given type itself, so the loop below makes a single pass over that
		/// type's properties.
		/// </summary>
		private static IEnumerable<Type> EnumerateBaseTypes( Type t )
		{
			yield return t;
		}

		public void UpdateSettingsFromPolicies( object targetObject )
		{
			if ( targetObject == null ) { throw new ArgumentNullException( "targetObject" ); }

			// One state object is built per call and shared by every property lookup in this pass.
			PolicyWorkerStateful state = new PolicyWorkerStateful( Settings );

			var suppIni = Settings as ISupportInitialize;
			// EndInit sits in the finally block, so it runs even when the reflection loop throws.
			if ( suppIni != null ) { suppIni.BeginInit(); }
			try
			{
				foreach ( Type type in EnumerateBaseTypes( targetObject.GetType() ) )
				{
					foreach ( PropertyInfo propertyInfo in type.GetProperties( BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public ) )
					{
						if ( propertyInfo.CanWrite )
						{
							// Reset before each property so the error log below never shows a
							// value left over from an earlier property.
							currentSelectedValue = null;
							// A failure on one property is traced and swallowed, so the remaining
							// properties are still processed.
							try { UpdatePolicySetting( state, targetObject, propertyInfo ); }
							catch ( Exception ex )
							{
								if ( traceSwitch.TraceError )
								{
									trace.TraceError( formatter.Format( "Error setting property {0}, value {1}: {2}", propertyInfo.Name, currentSelectedValue, ex.Message ) );
								}
							}
						}
					}
				}
			}
			finally
			{
				if ( suppIni != null ) { suppIni.EndInit(); }
			}
		}

		private void UpdatePolicySetting( PolicyWorkerStateful state, object targetObject, PropertyInfo propertyInfo )
		{
			object valueSet;

			var selectedValue = currentSelectedValue;

			Type targetType = propertyInfo.PropertyType;
			bool targetNullable;
			// For int?, targetType becomes int and targetNullable is set, so conversion and
			// defaults work on the underlying type.
			if ( targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof ( Nullable<> ) )
			{
				targetType = Nullable.GetUnderlyingType( targetType );
				targetNullable = true;
			}
			else
			{
				targetNullable = false;
			}

			var trackEnforced = default(ValueKey);
			bool mayNeedConvert = false;
			FieldInfo trackIsEnforcedField = null;
			bool rangeAttributeLoaded = false;
			AllowedRangeAttribute rangeAttribute = null;
			object foundValue;
			Attribute foundAttribute = null;

			var valueWasDefault = false;

			// Only a DefaultValueAttribute declared on the property itself is read; its value is
			// used later only when the server attribute asks for defaults.
			var defaultValueAttributes = propertyInfo.GetCustomAttributes( typeof( DefaultValueAttribute ), false );
			if ( defaultValueAttributes.Length != 0 )
			{
				foundAttribute = (Attribute) defaultValueAttributes[0];
				foundValue = ( (DefaultValueAttribute) foundAttribute ).Value;
			}
			else
			{
				foundValue = null;
			}

			ServerConfigurableSettingAttribute foundServerConfigurableSettingAttribute;

			PickValue( propertyInfo, ref selectedValue, ref mayNeedConvert, ref trackEnforced, ref trackIsEnforcedField, ref rangeAttributeLoaded, ref rangeAttribute, out foundServerConfigurableSettingAttribute, targetType, targetNullable, foundValue, state );

			// Stored in the field so the catch in UpdateSettingsFromPolicies can report it if a
			// later step throws.
			currentSelectedValue = selectedValue;

			bool success;
			if ( selectedValue != null && selectedValue.HasValue )
			{
				valueSet = selectedValue.Value;
				success = true;
			}
			else
			{
				// Without a policy value, a default is applied only when the chosen attribute has
				// SetDefaultValue; otherwise the property keeps its current value.
				if ( foundServerConfigurableSettingAttribute != null && foundServerConfigurableSettingAttribute.SetDefaultValue )
				{
					// DefaultValueAttribute takes precedence; the server attribute's DefaultValue
					// is used only when that one is missing or null.
					if ( foundValue == null )
					{
						foundAttribute = foundServerConfigurableSettingAttribute;
						foundValue = foundServerConfigurableSettingAttribute.DefaultValue;

						// Non-nullable string and value-type targets never receive null: strings
						// get "" and value types their zero value, e.g. 0 for int or false for
						// bool.
						if ( !targetNullable && foundValue == null )
						{
							if ( targetType == typeof(string) )
							{
								foundValue = "";
							}
							else if ( targetType.IsValueType )
							{
								foundValue = Activator.CreateInstance( targetType );
							}
						}
					}

					success = true;
					valueSet = foundValue;
					// Marks the value as a default so the enforcement field below is left
					// untouched.
					valueWasDefault = true;
				}
				else
				{
					success = false;
					valueSet = null;
				}

				if ( success )
				{
					mayNeedConvert = true;

					if ( traceSwitch.TraceInfo )
					{
						trace.TraceInformation( formatter.Format( "Setting value of property '{0}'/ValueKey '{1}' to '{2}', source policy '{3}'", propertyInfo.Name, trackEnforced, valueSet, foundAttribute.GetType().FullName ) );
					}
				}
			}

			if ( success )
			{
				// Only values PickValue flagged for conversion, or defaults, are converted; a null
				// value is assigned as is.
				if ( mayNeedConvert && valueSet != null )
				{
					Utils.ExecuteAndLogError( () => ( valueSet = ConvertSetValue( valueSet, targetType ) ) );
				}
				propertyInfo.SetValue( targetObject, valueSet, null );

				// The tracking field is set only for a real policy value, never for a default.
				if ( !valueWasDefault && trackIsEnforcedField != null ) { trackIsEnforcedField.SetValue( targetObject, true ); }
			}
		}

		private static object ConvertSetValue( object valueSet, Type targetType )
		{
			// Enum targets accept a name parsed case-insensitively, or an underlying number
			// converted with Enum.ToObject.
			if ( targetType.IsEnum )
			{
				string tmpString = valueSet as string;
				if ( tmpString != null )
				{
					valueSet = Enum.Parse( targetType, tmpString, true );
				}
				else if ( !targetType.IsAssignableFrom( valueSet.GetType() ) )
				{
					valueSet = Enum.ToObject( targetType, valueSet );
				}
			}
			else if ( !targetType.IsAssignableFrom( valueSet.GetType() ) )
			{
				string[] stringArray = valueSet as string[];
				if ( stringArray != null )
				{
					// A string array for a target that cannot hold it is joined with newlines,
					// e.g. {"a","b"} becomes "a" + NewLine + "b".
					valueSet = String.Join( Environment.NewLine, stringArray );
				}

				if ( !targetType.IsAssignableFrom( valueSet.GetType() ) )
				{
					// Remaining mismatches go through Convert.ChangeType with the invariant
					// culture, so "1.5" parses as 1.5 whatever the machine's locale.
					valueSet = Convert.ChangeType( valueSet, targetType, CultureInfo.InvariantCulture );
				}
			}

			return valueSet;
		}

		/// <summary>
		/// Walks the property's ServerConfigurableSettingAttributes, inherited ones included, and
		/// stops at the first whose lookup yields a value; that attribute is returned, otherwise
		/// the first one enumerated, or null when there are none.
		/// </summary>
		private void PickValue( PropertyInfo propInfo, ref IHasValue selectedValue, ref bool mayNeedConvert, ref ValueKey valueKey, ref FieldInfo trackEnforced, ref bool rangeAttributeLoaded, ref AllowedRangeAttribute rangeAttribute, out ServerConfigurableSettingAttribute selectedAttribute, Type targetType, bool targetNullable, object propDefaultValue, PolicyWorkerStateful state )
		{
			selectedAttribute = null;

			ServerConfigurableSettingAttribute tmpServerSetting = null;
			foreach ( ServerConfigurableSettingAttribute spSetting in propInfo.GetCustomAttributes( typeof( ServerConfigurableSettingAttribute ), true ) )
			{
				if ( tmpServerSetting == null ) { tmpServerSetting = spSetting; }

				string legacyCompat = spSetting.LegacyCompatibilityData;
				string useXPath = null;

				// LegacyCompatibilityData holds version|path pairs; with a positive state version,
				// the last pair whose version is greater than it replaces XPath.
				if ( !String.IsNullOrEmpty( legacyCompat ) )
				{
					int iversion = state.Version;
					if ( iversion > 0 )
					{
						var tokens = legacyCompat.Split( '|' );
						// An odd token count ignores the data. For "10|a|20|b" at version 15 the
						// scan starts with the "20|b" pair and picks "b"; at version 25 no pair
						// qualifies and XPath is used.
						if ( ( tokens.Length % 2 ) == 0 ) // whole pairs only
						{
							for ( int i = tokens.Length - 2; i >= 0; i -= 2 ) // iterate pairs from end to start
							{
								int cversion;
								// NumberStyles.None accepts digits only, so " 20" or "+20" is
								// skipped.
								if ( Int32.TryParse( tokens[i], NumberStyles.None, CultureInfo.InvariantCulture, out cversion ) && cversion > iversion )
								{
									useXPath = tokens[i + 1];
									break;
								}
							}
						}
					}
				}

				if ( String.IsNullOrEmpty( useXPath ) )
				{
					useXPath = spSetting.XPath;
				}

				valueKey = new ValueKey( propInfo.Name, useXPath );
				// Reset for each attribute because FindSelectedValue sets it by ref for the value
				// it finds.
				mayNeedConvert = false;

				state.FindSelectedValue( propInfo, valueKey, targetNullable, targetType, ref selectedValue, ref mayNeedConvert, ref rangeAttributeLoaded, ref rangeAttribute, spSetting, propDefaultValue );

				if ( selectedValue != null && selectedValue.HasValue )
				{
					if ( !String.IsNullOrEmpty( spSetting.TrackIsEnforcedVarName ) )
					{
						// Looked up only once a value is found; a name matching no private
						// instance field leaves it null.
						trackEnforced = propInfo.DeclaringType.GetField( spSetting.TrackIsEnforcedVarName, BindingFlags.NonPublic | BindingFlags.Instance );
					}

					if ( traceSwitch.TraceInfo )
					{
						trace.TraceInformation( formatter.Format( "Setting value of property '{0}'/ValueKey '{1}' to '{2}', source policy '{3}'", propInfo.Name, valueKey, selectedValue.Value is string[] ? String.Join( ";", (string[]) selectedValue.Value ) : selectedValue.Value, ( (IHasSourceInfo) selectedValue ).SourceInfo ) );
					}

					selectedAttribute = spSetting;
					break;
				}
			}

			if ( selectedAttribute == null ) { selectedAttribute = tmpServerSetting; }
		}
	}
}
