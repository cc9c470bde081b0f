/*
 * Reads setting values from the registry under the base path, optionally a subkey, trying each
 * root from GetRootKeys in turn. Opened key handles and value-name lists are cached in a static
 * dictionary keyed by root and path and shared by every instance. Each GetValue call runs under a
 * static lock and closes all cached handles afterwards, unless this instance has a BeginInit batch
 * open; in that case they stay open until its EndInit. Typed getters convert the raw value, and
 * CreateResourceSet copies every value of a subkey into a resource set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.Linq;
using SelveNor.Localization;
using SelveNor.Settings;
using Microsoft.Win32;

namespace SelveNor.Settings.ValueProviders
{
    /// <summary>
    /// Reads policy values under Software\SelveNor\SFT, trying HKCU, then HKLM, then the other HKLM
    /// view on 64-bit Windows; the first root that holds the name wins.
    /// </summary>
    public class SharedSettingsRegistryValueProvider : ISharedSettingsValueProvider, ISupportInitialize
    {
        /// <summary>
        /// Equality and hash use RootKey only, so Text does not affect the cache key.
        /// </summary>
        struct RootKeyData
        {
            public RootKeyData (RegistryKey rootKey, string text)
            {
                RootKey = rootKey;
                Text = text;
            }
            public RegistryKey RootKey { get; }
            public string Text { get; }

            public override int GetHashCode ()
            {
                return RootKey.GetHashCode ();
            }

            public override bool Equals ([NotNullWhen (true)] object obj)
            {
                if (obj is RootKeyData)
                    return ((RootKeyData)obj).RootKey == RootKey;

                return false;
            }
        }

        /// <summary>
        /// Opens the subkey read-only on first access to RegKey and caches its value names. Close
        /// releases only the handle; valueNames survives, so names read once are reused by later
        /// lookups and the key reopens on demand.
        /// </summary>
        sealed class RegKeyData : IDisposable
        {
            private readonly string _regKeyPath;
            private RegistryKey regKey;
            private string[] valueNames;

            public RegKeyData (RootKeyData root, string regKeyPath)
            {
                Root = root;
                _regKeyPath = regKeyPath;
            }

            public RootKeyData Root { get; }

            public RegistryKey RegKey
            {
                get {
                    if (regKey == null) {
                        // OpenSubKey returns null when the subkey does not exist, and
                        // GetValueNames then reports no names.
                        regKey = Root.RootKey.OpenSubKey (_regKeyPath, false);
                    }
                    return regKey;
                }
            }

            public string[] GetValueNames ()
            {
                return valueNames ?? (valueNames = RegKey?.GetValueNames () ?? Array.Empty<string>());
            }

            public void Dispose ()
            {
                Close ();
            }

            public void Close ()
            {
                regKey?.Dispose ();
                regKey = null;
            }
        }

        static readonly TraceSwitch traceSwitch = new TraceSwitch (typeof (SharedSettingsRegistryValueProvider).FullName, "", "info");
        /// <summary>
        /// Instance for the base path itself.
        /// </summary>
        public static SharedSettingsRegistryValueProvider RootInstance { get; } = new SharedSettingsRegistryValueProvider ("");
        readonly string regKeyPath;

        private const string RegKeyPathRoot = @"Software\SelveNor\SFT";

        /// <summary>
        /// Entries are added by OpenKey and never removed here; closing only releases their
        /// handles.
        /// </summary>
        static readonly ConcurrentDictionary<Tuple<RootKeyData, string>, RegKeyData> cachedData = new ConcurrentDictionary<Tuple<RootKeyData, string>, RegKeyData> ();
        /// <summary>
        /// An empty path selects the base key; "Forms" would select Software\SelveNor\SFT\Forms.
        /// </summary>
        internal SharedSettingsRegistryValueProvider (string regPath)
        {
            if (string.IsNullOrEmpty (regPath)) {
                regKeyPath = RegKeyPathRoot;
            } else {
                regKeyPath = RegKeyPathRoot + @"\" + regPath;
            }
        }

        /// <summary>
        /// Expects exactly two comma-separated integers: "800,600" gives Size(800, 600), while
        /// "800" or "a,b" gives null.
        /// </summary>
        static Size? ParseSize (string value)
        {
            var entries = value.Split (',');
            if (entries.Length == 2) {
                int w;
                int h;
                if (int.TryParse (entries [0], out w) && int.TryParse (entries [1], out h))
                    return new Size (w, h);
            }

            return null;
        }

        /// <summary>
        /// Keeps keys open for the whole scan through BeginInit and EndInit. Names seen in several
        /// roots are read once, compared case-insensitively. A name of the form "X.Location" or
        /// "X.Size" is parsed as two integers and stored as a Point or Size, and skipped entirely
        /// if parsing fails; every other value is stored as its string. Example: "Main.Size" =
        /// "800,600" stores Size(800, 600). Returns null when nothing was stored.
        /// </summary>
        public static IDataResourceSet CreateResourceSet (string registryPath)
        {
            var result = new CachedResourceSet ();
            var root = new SharedSettingsRegistryValueProvider (registryPath);
            root.BeginInit ();
            try {
                var set = new HashSet <string> (StringComparer.OrdinalIgnoreCase);
                foreach (var key in root.AllKeys ()) {
                    if (set.Add (key)) {
                        var strValue = SettingsHelper.GetStringPolicySetting (root, key);
                        if (strValue != null) {
                            object value = strValue;
                            var keyParts = key.Split ('.');
                            // Only names with exactly one dot are candidates for conversion, so
                            // "A.B.Size" stays a string.
                            if (keyParts.Length == 2) {
                                switch (keyParts [1]) {
                                case "Location": {
                                        var size = ParseSize (strValue);
                                        if (size == null)
                                            continue;
                                        value = new Point (size.Value);
                                        break;
                                    }
                                case "Size": {
                                        var size = ParseSize (strValue);
                                        if (size == null)
                                            continue;
                                        value = size.Value;
                                        break;
                                    }
                                }
                            }

                            result.SetValue (key, value);
                        }
                    }
                }
            }
            finally {
                root.EndInit ();
            }

            if (result.AllCachedValues.Any ())
                return result;

            return null;
        }

        /// <summary>
        /// Only multi-string values (string[]) qualify; each entry has trailing NUL characters
        /// trimmed in place before being returned.
        /// </summary>
        public ValueSet<string []> GetValueArray (ValueKey key)
        {
            var result = GetValue (key);
            if (result.HasValue) {
                var strColValue = result.Value as string [];
                if (strColValue != null) {
                    // Clear trailing \0;
                    for (var i = 0; i < strColValue.Length; i++) {
                        strColValue [i] = strColValue [i].TrimEnd ('\0');
                    }
                    return new ValueSet<string []> (strColValue, result.SourceInfo);
                }
            }

            return default (ValueSet<string []>);
        }

        /// <summary>
        /// Convert.ToInt32 with the invariant culture accepts a DWORD as is and parses a numeric
        /// string such as "42". A non-numeric string or an out-of-range value throws, which is
        /// swallowed and gives the default ValueSet.
        /// </summary>
        public ValueSet<int?> GetValueInt32 (ValueKey key)
        {
            var result = GetValue (key);
            if (result.HasValue) {
				var rawValue = result.Value;
                if (rawValue != null) {
                    try {
                        return new ValueSet<int?>(Convert.ToInt32 (rawValue, CultureInfo.InvariantCulture), result.SourceInfo);
                    }
                    catch {
                    }
                }
            }

            return default (ValueSet<int?>);
        }

        /// <summary>
        /// key.Name is the full registry path, giving for example
        /// "HKEY_CURRENT_USER\Software\SelveNor\SFT:Name"; keyName is the requested alias, not the
        /// stored spelling.
        /// </summary>
        static string GetSourceInfo (RegistryKey key, string keyName)
        {
            if (key == null)
                return "";

            return string.Format (CultureInfo.CurrentCulture, "{0}:{1}", key.Name, keyName);
        }

        /// <summary>
        /// Yields HKCU, then HKLM, then on a 64-bit OS the opposite HKLM view from the current
        /// process's. That view is opened once and kept in static fields.
        /// </summary>
        static IEnumerable <RootKeyData> GetRootKeys ()
        {
            yield return new RootKeyData (Registry.CurrentUser, "HKCU");
            yield return new RootKeyData (Registry.LocalMachine, "HKLM");

            if (Environment.Is64BitOperatingSystem) {
                if (otherRootKey == null) {
                    if (Environment.Is64BitProcess) {
                        otherRootKey = RegistryKey.OpenBaseKey (RegistryHive.LocalMachine, RegistryView.Registry32);
                        otherRootKeyDesc = "HKLM-32";
                    }
                    else {
                        otherRootKey = RegistryKey.OpenBaseKey (RegistryHive.LocalMachine, RegistryView.Registry64);
                        otherRootKeyDesc = "HKLM-64";
                    }
                }

                yield return new RootKeyData (otherRootKey, otherRootKeyDesc);
            }
        }

        private static RegistryKey otherRootKey;
        private static string otherRootKeyDesc;

        /// <summary>
        /// The static lock means reads on any instance run one at a time. The finally closes cached
        /// handles after every lookup unless a batch is open.
        /// </summary>
        public ValueSet<object> GetValue (ValueKey key)
        {
            lock (cacheLock) {
                try {
                    return GetValueInternal(key);
                }
                finally {
                    CloseKeysInternal ();
                }
            }
        }

        /// <summary>
        /// All instances with the same path and root share one RegKeyData.
        /// </summary>
        RegKeyData OpenKey (RootKeyData rootKey)
        {
            var cacheKey = regKeyPath;
            var dataKey = Tuple.Create (rootKey, cacheKey);

            return cachedData.GetOrAdd(dataKey, k => new RegKeyData (rootKey, cacheKey));
        }

        /// <summary>
        /// Lazily yields the value names of each root in turn, so a name present under several
        /// roots appears more than once.
        /// </summary>
        public IEnumerable <string> AllKeys ()
        {
            foreach (RootKeyData rootKey in GetRootKeys ()) {
                var namesArr = OpenKey (rootKey).GetValueNames ();
                if (namesArr != null) {
                    foreach (var name in namesArr) {
                        yield return name;
                    }
                }
            }
        }

        /// <summary>
        /// For each root in order, tries each alias in key.AllKeys against the cached names,
        /// ignoring case. The first match returns even when reading it gives null, for example
        /// after the value was deleted since the names were cached, and later roots are not
        /// consulted.
        /// </summary>
        ValueSet <object> GetValueInternal (ValueKey key)
        {
            foreach (RootKeyData rootKey in GetRootKeys ()) {
                var keyData = OpenKey (rootKey);

                var names = keyData.GetValueNames ();
                foreach (string keyName in key.AllKeys) {
                    string name = Array.Find (names, s => string.Equals (keyName, s, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrEmpty (name)) {
                        if (GenerateInitLogs) Trace.TraceInformation (string.Format (CultureInfo.CurrentCulture, "{2} reg key found {0}, querying value {1}", regKeyPath, keyName, keyData.Root.Text));
                        var regKey = keyData.RegKey;

                        object value = regKey?.GetValue(name, null); // the name as stored: Mono's registry compares value names by case
                        if (GenerateInitLogs) Trace.TraceInformation (value != null ? string.Format (CultureInfo.CurrentCulture, "Value is {0}", value) : "value not found");

                        return new ValueSet<object> (value, GetSourceInfo (regKey, keyName));
                    }
                }
            }

            return default (ValueSet<object>);
        }

        /// <summary>
        /// Static and on by default; when true, each lookup that finds a name writes two trace
        /// messages.
        /// </summary>
        public static bool GenerateInitLogs { get; set; } = true;

        /// <summary>
        /// The counter is per instance while the key cache is static, so a GetValue or EndInit on
        /// another instance with no open batch still closes every cached handle.
        /// </summary>
        public void BeginInit ()
        {
            ++loadTransactionsCount;
        }

        public void EndInit ()
        {
            --loadTransactionsCount;
            CloseKeysInternal ();
        }

        private volatile int loadTransactionsCount;

        private static readonly object cacheLock = new object ();

        /// <summary>
        /// A negative count is reset to zero; at zero, every cached RegKeyData, whatever its path,
        /// is closed under cacheLock.
        /// </summary>
        private void CloseKeysInternal ()
        {
            if (loadTransactionsCount < 0)
                loadTransactionsCount = 0;

            if (loadTransactionsCount == 0) {
                lock (cacheLock) {
                    foreach (var item in cachedData.ToArray())
                        item.Value.Close ();
                }
            }
        }

        /// <summary>
        /// String values "true", "1", "false" and "0" are matched after trimming and ignoring case.
        /// Anything else is converted to an integer, and values up to 8, including negatives, map
        /// to value != 0: 1 is true and 0 is false, while 9 or more gives the default. A string
        /// such as "yes" makes the conversion throw, which is swallowed and also gives the default.
        /// </summary>
        public ValueSet <bool?> GetValueBool (ValueKey key)
        {
            try {
                var result = GetValue (key);
                if (result.HasValue) {
                    var rawValue = result.Value;
                    if (rawValue != null) {
                        var strValue = rawValue as string;
                        if (strValue != null) {
                            switch (strValue.Trim ().ToUpperInvariant ()) {
                            case "TRUE":
                            case "1":
                                return new ValueSet <bool?> (true, result.SourceInfo);
                            case "FALSE":
                            case "0":
                                return new ValueSet <bool?> (false, result.SourceInfo);
                            }
                        }

                        var intValue = Convert.ToInt32 (rawValue, CultureInfo.InvariantCulture);
                        if (intValue <= 8)
                            return new ValueSet <bool?> (intValue != 0, result.SourceInfo);
                    }
                }
            }
            catch
            {
            }

            return default (ValueSet<bool?>);
        }
    }
}
