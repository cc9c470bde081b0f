/*
 * Stores a set of per-item preference values as named MAPI string properties through Outlook's
 * PropertyAccessor. Each value is read once into a nullable cache field and written only when it
 * differs from that cache. A missing property reads as null, and writing null deletes the
 * property. Any write or delete sets a flag, so Dispose runs the supplied save action. Deserialize
 * returns null unless a mode selector id is stored. Test checks once whether the store works by
 * writing and reading back a temporary value.
 */
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Dispatcher;

namespace SelveNor
{
    namespace ItemContainers
    {
        /// <summary>
        /// Implements chaching of COM API <see cref="PropertyAccessor"/> results.
        /// </summary>
        internal sealed class OutlookItemPreferencesSerializerWithPropertyAccessor : ComItemWrapper<PropertyAccessor>, IOutlookItemPreferencesSerializer
        {
            private enum PropertyValueType
            {
                String,
                Int,
                Bool,
            }

            /// <summary>
            /// Each name becomes part of the property id. The suffixes are the MAPI property type
            /// tags for a Unicode string (PT_UNICODE), a 32-bit integer (PT_LONG) and a boolean
            /// (PT_BOOLEAN).
            /// </summary>
            const string PropertyNamePrivateMessageMode = "PrivateMessageMode",
                PropertyNameSelectedAnyone = "SelectedAnyone",
                PropertyNameModeSelectorId = "ModeSelectorId",
                PropertyNameAutoUploadAll = "AutoUploadAll",
                PropertyNameExpiresAfterDays = "ExpiresAfterDays",
                PropertyNameExpiresAfterDownloads = "ExpiresAfterDownloads",
                PropertyNameActivated = "Activated",
                PropertyNameSender = "Sender",

                PropertyIdString = "0x0000001F",
                PropertyIdInt = "0x00000003",
                PropertyIdBool = "0x0000000B";

            /// <summary>
            /// MAPI_E_NOT_FOUND, the COM error raised when a property does not exist on the item.
            /// </summary>
            private const int ERROR_PROPERTY_NOT_FOUND = unchecked((int)0x8004010F);

            /// <summary>
            /// May be null. In that case Dispose saves nothing, even after updates.
            /// </summary>
            private readonly Action _autoSaveAction;

            /// <summary>
            /// Set by every SetProperty overload, deletes included.
            /// </summary>
            private bool propertyUpdated;

            /// <summary>
            /// Caches the result of TestInner; null means it has not run yet.
            /// </summary>
            private bool? tested;

            public OutlookItemPreferencesSerializerWithPropertyAccessor(PropertyAccessor propertyAccessor, Action autoSaveAction) : base(propertyAccessor)
            {
                _autoSaveAction = autoSaveAction;
            }

            /// <summary>
            /// Late binding lets this read PropertyAccessor from any Outlook item type that exposes
            /// one.
            /// </summary>
            public static OutlookItemPreferencesSerializerWithPropertyAccessor Create(dynamic comItem, Action saveAction)
            {
                return new OutlookItemPreferencesSerializerWithPropertyAccessor(comItem.PropertyAccessor, saveAction);
            }

            /// <summary>
            /// The item is saved only when at least one property was written or deleted during this
            /// wrapper's lifetime.
            /// </summary>
            protected override void Dispose(bool isDisposing)
            {
                if (propertyUpdated && _autoSaveAction != null)
                {
                    Utils.ExecuteAndTraceVerbose(_autoSaveAction, $"Saving item after updating properties");
                }
                base.Dispose(isDisposing);
            }

            /// <summary>
            /// A missing mode selector id means no preferences were ever stored, so null is
            /// returned. The stored id is cast directly to SecureOption, and the other values fall
            /// back to their getters' defaults.
            /// </summary>
            public OutlookItemPreferences Deserialize()
            {
                var modeSelectorId = ModeSelectorId;
                if (modeSelectorId == null)
                {
                    return null;
                }
                var preferences = new OutlookItemPreferences()
                {
                    SelectedSecureOption = (SecureOption)modeSelectorId.Value,
                    SelectedAnyone = SelectedAnyone,
                    PrivateMessageMode = PrivateMessageMode,
                    AutoUploadAll = AutoUploadAll,
                    ExpiresAfterDays = ExpiresAfterDays,
                    ExpiresAfterDownloads = ExpiresAfterDownloads,
                    Sender = Sender,
                    Activated = Activated,
                };
                return preferences;
            }

            public bool Test()
            {
                if (tested == null)
                {
                    tested = TestInner();
                }
                return tested.Value;
            }

            /// <summary>
            /// A stored id proves the store works. Otherwise 1 is written, and the loaded flag is
            /// cleared so the getter reads the value back from the item instead of the cache. The
            /// finally block then writes null, which deletes the probe property whether the check
            /// passed or threw.
            /// </summary>
            private bool TestInner()
            {
                var modeSelected = ModeSelectorId;
                if (modeSelected != null)
                {
                    // seems to work
                    return true;
                }
                try
                {
                    ModeSelectorId = 1;                    
                    this.modeSelectorInitialized = false;
                    return ModeSelectorId == 1;
                }
                finally
                {
                    ModeSelectorId = null;
                }
            }

            /// <summary>
            /// Returns null only for a not-found property; any other COM error is rethrown.
            /// </summary>
            private object GetProperty(string propertyName, string propertyType)
            {
                var fullId = GetPropertyId(propertyName, propertyType);
                try
                {
                    return ComItem.GetProperty(fullId);
                }
                catch (COMException comException)
                {
                    // error handling https://support.microsoft.com/en-us/kb/223085
                    if (comException.ErrorCode == ERROR_PROPERTY_NOT_FOUND)
                    {
                        Utils.TraceVerbose($"COM property not found: {fullId}");
                        return null;
                    }
                    throw;
                }
            }

            private static string GetPropertyId(string propertyName, string propertyType)
            {
                // Example: name "Activated" with the bool suffix gives
                // ".../SelveNor-Activated/0x0000000B".
                var fullId = $"http://schemas.microsoft.com/mapi/string/{{00020329-0000-0000-C000-000000000046}}/SelveNor-{propertyName}/{propertyType}";
                return fullId;
            }

            /// <summary>
            /// A stored bool is returned as is. Any other value counts as true if it converts to a
            /// nonzero integer, for example 1 gives true and 0 gives false. A value that cannot be
            /// converted yields null.
            /// </summary>
            private bool? GetPropertyBool(string propertyName)
            {
                object value = GetProperty(propertyName, PropertyIdBool);
                if (value == null)
                {
                    return null;
                }
                if (value is bool)
                {
                    return (bool)value;
                }
                try
                {
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0;
                }
                catch
                {
                    // pass
                }
                return null;
            }

            /// <summary>
            /// Deleting a property that is already absent is treated as success.
            /// </summary>
            private void DeleteProperty(string propertyId)
            {
                try
                {
                    ComItem.DeleteProperty(propertyId);
                }
                catch (COMException comException) when (comException.ErrorCode == ERROR_PROPERTY_NOT_FOUND)
                {
                    // we asked to delete prop which is already deleted - do nothing
                }
            }

            /// <summary>
            /// Null deletes the property instead of storing it. Either way the item is marked for
            /// saving on dispose.
            /// </summary>
            private void SetProperty(string propertyName, bool? value)
            {
                var fullId = GetPropertyId(propertyName, PropertyIdBool);
                if (value == null)
                {
                    DeleteProperty(fullId);
                }
                else
                {
                    ComItem.SetProperty(fullId, value.Value);
                }
                propertyUpdated = true;
            }

            /// <summary>
            /// Unlike the bool reader, a value that Convert.ToInt32 cannot handle throws here.
            /// </summary>
            private int? GetPropertyInt(string propertyName)
            {
                object value = GetProperty(propertyName, PropertyIdInt);
                if (value == null)
                {
                    return null;
                }
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }

            private void SetProperty(string propertyName, int? value)
            {
                var fullId = GetPropertyId(propertyName, PropertyIdInt);
                if (value == null)
                {
                    DeleteProperty(fullId);
                }
                else
                {
                    ComItem.SetProperty(fullId, value);
                }
                propertyUpdated = true;
            }

            private string GetPropertyString(string propertyName)
            {
                object value = GetProperty(propertyName, PropertyIdString);
                // Convert.ToString turns a missing (null) property into an empty string, so this
                // never returns null.
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            private void SetProperty(string propertyName, string value)
            {
                var fullId = GetPropertyId(propertyName, PropertyIdString);
                if (value == null)
                {
                    DeleteProperty(fullId);
                }
                else
                {
                    ComItem.SetProperty(fullId, value);
                }
                propertyUpdated = true;
            }

            private const string PropertyNameSessionId = "SessionId";

            /// <summary>
            /// Returns the stored session id or creates and stores a new one. Storing it marks the
            /// item for saving on dispose, so the id persists once the wrapper is disposed.
            /// </summary>
            public Guid EnsureSessionId()
            {
                var sessionId = QuerySessionId();
                if (sessionId != null)
                {
                    return sessionId.Value;
                }
                var value = Guid.NewGuid();
                SetProperty(PropertyNameSessionId, value.ToString());
                return value;
            }

            /// <inheritdoc/>
            public Guid? QuerySessionId()
            {
                var text = GetPropertyString(PropertyNameSessionId);
                // A missing, unparsable or Guid.Empty value counts as having no session id.
                if (!string.IsNullOrEmpty(text) && Guid.TryParse(text, out var value) && value != Guid.Empty)
                {
                    return value;
                }
                return null;
            }

            /// <summary>
            /// Null means not yet read. After the first read the field always holds a value.
            /// </summary>
            private bool? selectedAnyone;

            private bool SelectedAnyone
            {
                get
                {
                    if (selectedAnyone == null)
                    {
                        // A missing property falls back to the default preferences. That default
                        // is cached but not written to the item.
                        selectedAnyone = GetPropertyBool(PropertyNameSelectedAnyone) ?? MainLogic.DefaultPreferences.SelectedAnyone;
                    }
                    return selectedAnyone.Value;
                }
                set
                {
                    // Writes when the value was never loaded, even if the item already holds it,
                    // or when it differs from the cached value.
                    if (selectedAnyone == null || selectedAnyone.Value != value)
                    {
                        selectedAnyone = value;
                        SetProperty(PropertyNameSelectedAnyone, value);
                    }
                }
            }

            private bool? autoUploadAll;

            /// <summary>
            /// Needs a separate flag because null is a real value here (no stored setting), so a
            /// null field cannot mean "not loaded".
            /// </summary>
            private bool autoUploadAllLoaded;

            private bool? AutoUploadAll
            {
                get
                {
                    if (!autoUploadAllLoaded)
                    {
                        autoUploadAll = GetPropertyBool(PropertyNameAutoUploadAll);
                        autoUploadAllLoaded = true;
                    }
                    return autoUploadAll;
                }
                set
                {
                    // Nullable comparison, so changing from null to false counts as a change and
                    // writes.
                    if (!autoUploadAllLoaded || autoUploadAll != value)
                    {
                        autoUploadAll = value;
                        autoUploadAllLoaded = true;
                        SetProperty(PropertyNameAutoUploadAll, value);
                    }
                }
            }

            private bool? activated;

            public bool Activated
            {
                get
                {
                    if (activated == null)
                    {
                        // Defaults to false when the property is missing.
                        activated = GetPropertyBool(PropertyNameActivated) ?? false;
                    }
                    return activated.Value;
                }
                set
                {
                    if (activated == null || activated.Value != value)
                    {
                        activated = value;
                        SetProperty(PropertyNameActivated, value);
                    }
                }
            }

            private bool? privateMessageMode;

            private bool PrivateMessageMode
            {
                get
                {
                    if (privateMessageMode == null)
                    {
                        privateMessageMode = GetPropertyBool(PropertyNamePrivateMessageMode) ?? MainLogic.DefaultPreferences.PrivateMessageMode;
                    }
                    return privateMessageMode.Value;
                }
                set
                {
                    if (privateMessageMode == null || privateMessageMode.Value != value)
                    {
                        privateMessageMode = value;
                        SetProperty(PropertyNamePrivateMessageMode, value);
                    }
                }
            }

            /// <summary>
            /// A separate loaded flag is needed because null is a meaningful id ("nothing stored").
            /// </summary>
            private bool modeSelectorInitialized;

            private int? modeSelectorId;

            private int? ModeSelectorId
            {
                get
                {
                    if (!modeSelectorInitialized)
                    {
                        modeSelectorInitialized = true;
                        modeSelectorId = GetPropertyInt(PropertyNameModeSelectorId);
                    }
                    return modeSelectorId;
                }
                set
                {
                    // The setter does not mark the value as loaded, so the next get reads it back
                    // from the item; TestInner relies on this by clearing the flag. Assigning null
                    // when the field is null still deletes the property.
                    if (modeSelectorId == null || modeSelectorId != value)
                    {
                        modeSelectorId = value;
                        SetProperty(PropertyNameModeSelectorId, value);
                    }
                }
            }

            private int? expiresAfterDays;

            public int ExpiresAfterDays
            {
                get
                {
                    if (expiresAfterDays == null)
                    {
                        // Defaults to 0 when the property is missing. Expires-after-downloads
                        // below follows the same pattern.
                        expiresAfterDays = GetPropertyInt(PropertyNameExpiresAfterDays) ?? 0;
                    }
                    return expiresAfterDays.Value;
                }
                set
                {
                    if (expiresAfterDays == null || expiresAfterDays.Value != value)
                    {
                        expiresAfterDays = value;
                        SetProperty(PropertyNameExpiresAfterDays, value);
                    }
                }
            }

            private int? expiresAfterDownloads;

            public int ExpiresAfterDownloads
            {
                get
                {
                    if (expiresAfterDownloads == null)
                    {
                        expiresAfterDownloads = GetPropertyInt(PropertyNameExpiresAfterDownloads) ?? 0;
                    }
                    return expiresAfterDownloads.Value;
                }
                set
                {
                    if (expiresAfterDownloads == null || expiresAfterDownloads.Value != value)
                    {
                        expiresAfterDownloads = value;
                        SetProperty(PropertyNameExpiresAfterDownloads, value);
                    }
                }
            }

            private string sender;

            /// <summary>
            /// The cache holds an empty string for a missing sender. An empty or whitespace-only
            /// value is reported as null, so writing "  " stores it on the item but reads back as
            /// null.
            /// </summary>
            public string Sender
            {
                get
                {
                    if (sender == null)
                    {
                        sender = GetPropertyString(PropertyNameSender) ?? "";
                    }
                    if (!string.IsNullOrWhiteSpace(sender))
                    {
                        return sender;
                    }
                    return null;
                }
                set
                {
                    if (sender == null || sender != value)
                    {
                        // Null is cached as an empty string while the property itself is deleted.
                        this.sender = value ?? "";
                        SetProperty(PropertyNameSender, value);
                    }
                }
            }

            /// <summary>
            /// Each assignment goes through its setter, so values equal to the cache cause no
            /// write. Any value that is written makes Dispose save the item.
            /// </summary>
            public void Serialize(OutlookItemPreferences preferences)
            {
                ModeSelectorId = (int)preferences.SelectedSecureOption;
                SelectedAnyone = preferences.SelectedAnyone;
                PrivateMessageMode = preferences.PrivateMessageMode;
                AutoUploadAll = preferences.AutoUploadAll;
                ExpiresAfterDays = preferences.ExpiresAfterDays;
                ExpiresAfterDownloads = preferences.ExpiresAfterDownloads;
                Sender = preferences.Sender;
                Activated = preferences.Activated;
            }
        }
    }
}
