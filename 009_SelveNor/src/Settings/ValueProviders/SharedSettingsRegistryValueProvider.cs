/*
 * Reads setting values from the Windows registry below one fixed root path, searching HKCU first,
 * then HKLM, then on a 64-bit OS the other HKLM view, and returns the first matching value
 * together with a text naming where it came from. Opened keys sit in a static cache shared by all
 * instances. Each GetValue closes every cached key afterwards unless a BeginInit/EndInit bracket
 * is open, which lets a batch of reads reuse the same handles. CreateResourceSet lists every value
 * name and turns ".Location" and ".Size" values into Point and Size objects.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Linq.Expressions;
using SelveNor.Localization;

namespace SelveNor.Settings.ValueProviders
{
	[SupportedOSPlatform("windows")]
	public class SharedSettingsRegistryValueProvider : ISharedSettingsValueProvider, ISupportInitialize
	{
		public static SharedSettingsRegistryValueProvider RootInstance { get; } = new SharedSettingsRegistryValueProvider("");

		/// <summary>
		/// A null or empty path maps to the root; "Forms" becomes the root path plus "\Forms".
		/// </summary>
		internal SharedSettingsRegistryValueProvider(string? regPath)
		{
			if (string.IsNullOrEmpty(regPath))
			{
				regKeyPath = RegKeyPathRoot;
				return;
			}
			regKeyPath = $"{RegKeyPathRoot}\\{regPath}";
		}

		private readonly string regKeyPath;
		private const string RegKeyPathRoot = "Software\\SelveNor\\SFT";

		/// <summary>
		/// "800,600" gives Size(800,600); "800", "1,2,3" or "a,b" give null.
		/// </summary>
		private static Size? ParseSize(string value)
		{
			var ret = value.Split(',');
			if (ret.Length == 2 &&
				int.TryParse(ret[0], out int width) &&
				int.TryParse(ret[1], out int height))
				return new(width, height);
			return null;
		}

		/// <summary>
		/// Creates an instance of <see cref="IDataResourceSet"/> that holds the set of cached values read from the registry
		/// for the registry sub-folder <paramref name="registryPath"/>
		/// </summary>
		/// <param name="registryPath">A registry sub-folder below SelveNor-root folder (or null, for root)</param>
		public static IDataResourceSet? CreateResourceSet(string? registryPath)
		{
			var cachedResourceSet = new CachedResourceSet();
			var registry = new SharedSettingsRegistryValueProvider(registryPath);
			// The open bracket keeps the cached keys alive across the many reads in the loop; the
			// finally block's EndInit releases them even if a read throws.
			registry.BeginInit();
			try
			{
				// The same name can appear under several roots, and GetValue already returns the
				// highest-priority one, so each name is read once, ignoring case.
				var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach (var regName in registry.AllKeys())
				{
					if (processed.Add(regName))
					{
						var value = SettingsHelper.GetStringPolicySetting(registry, regName);
						if (value != null)
						{
							// interpret the registry value according to the key-suffix	
							object? ret = value;
							// "Main.Location" splits into two parts and is converted; "a.b.c" has
							// three parts and stays a string. A suffixed value that fails to parse
							// is dropped entirely rather than stored as text.
							string[] splitRegName = regName.Split('.');
							if (splitRegName.Length == 2)
								switch (splitRegName[1])
								{
									case "Location":
										Size? locationSize = ParseSize(value);
										if (locationSize == null) continue;
										// The parsed width becomes X and the height becomes Y.
										ret = new Point(locationSize.Value);
										break;

									case "Size":
										Size? size = ParseSize(value); 
										if (size == null) continue;
										ret = size.Value;
										break;
								}

							cachedResourceSet.SetValue(regName, ret);
						}
					}
				}
			}
			finally
			{
				registry.EndInit();
			}

			// return the resource set only when it holds any values
			return cachedResourceSet.AllCachedValues.Any() ? cachedResourceSet : null;
		}

		public ValueSet<string[]?> GetValueArray(ValueKey key)
		{
			var value = GetValue(key);
			// Only multi-string values arrive as string[]; trailing null characters are trimmed in
			// place. Any other value type yields no value.
			if (value.HasValue && value.Value is string[] arr)
			{
				for (int i = 0; i < arr.Length; i++)
					arr[i] = arr[i].TrimEnd('\0');
				return new(arr, value.SourceInfo);
			}
			return default;
		}

		public ValueSet<int?> GetValueInt32(ValueKey key)
		{
			var value = GetValue(key);
			if (value.HasValue)
				try
				{
					var ret = value.Value;
					if (ret != null)
						return new(Convert.ToInt32(ret, CultureInfo.InvariantCulture), value.SourceInfo);
				}
				catch
				{ }
			return default;
		}

		private static readonly TraceSwitch traceSwitch = new(typeof(SharedSettingsRegistryValueProvider).FullName, "", "info");

		/// <summary>
		/// Starts from the switch level, which defaults to "info", but can be changed later at run
		/// time.
		/// </summary>
		public static bool GenerateInitLogs { get; set; } = traceSwitch.TraceInfo;

		/// <summary>
		/// Gives e.g. "&lt;full key name&gt;:BaseUrl", using RegKeyData.ToString.
		/// </summary>
		private static string? GetSourceInfo(RegKeyData? key, string keyName)
		{
			if (key == null)
				return "";
			return String.Format(CultureInfo.CurrentCulture, "{0}:{1}", key, keyName);
		}

		/// <summary>
		/// Equality and hash use only RootKey, so the display text plays no part in cache lookups.
		/// </summary>
		private readonly struct RootKeyData
		{
			public RootKeyData(RegistryKey rootKey, string text)
			{
				RootKey = rootKey;
				Text = text;
			}

			public RegistryKey RootKey { get; }

			public string Text { get; }

			public override int GetHashCode()
			{
				return RootKey.GetHashCode();
			}

			public override bool Equals(object? obj)
			{
				return obj is RootKeyData data && data.RootKey == RootKey;
			}
		}

		/// <summary>
		/// The order sets precedence. The alternate view is opened once, on first use, and then
		/// kept in static fields: a 64-bit process gets the 32-bit view, and a 32-bit process gets
		/// the 64-bit view.
		/// </summary>
		private static IEnumerable<RootKeyData> GetRootKeys()
		{
			yield return new(Registry.CurrentUser, "HKCU");
			yield return new(Registry.LocalMachine, "HKLM");
			if (Environment.Is64BitOperatingSystem)
			{
				if (otherRootKey == null)
				{
					if (Environment.Is64BitProcess)
					{
						otherRootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
						otherRootKeyDesc = "HKLM-32";
					}
					else
					{
						otherRootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
						otherRootKeyDesc = "HKLM-64";
					}
				}

				yield return new (otherRootKey, otherRootKeyDesc!);
			}
		}

		private static RegistryKey? otherRootKey;
		private static string? otherRootKeyDesc;

		/// <summary>
		/// This represents a REG-Key for a RootKey (CU|LM) and a regName 'folder' path.
		/// If the key doesn't exist (for example user doesn't have a specific reg key, the regKey object will be null.
		/// Use <see cref="GetValue(string)"/> to recieve key values.
		/// </summary>
		private sealed class RegKeyData: IDisposable
		{
			private readonly string _regKeyPath;
			private RegistryKey? regKey;
			private bool regKeyOpened;
			private string[]? valueNames;

			public RegKeyData(RootKeyData root, string regKeyPath)
			{
				Root = root;
				_regKeyPath = regKeyPath;
			}

			public RootKeyData Root { get; }

			/// <summary>
			/// The subkey is opened only once. A missing subkey stays null without a retry until
			/// CloseHandle resets the flag.
			/// </summary>
			private RegistryKey? RegKey
			{
				get
				{
					if (!regKeyOpened)
					{
						regKey = Root.RootKey.OpenSubKey(_regKeyPath);
						regKeyOpened = true;
					}

					return regKey;
				}
			}

			public object? GetValue(string name)
			{
				return ExecOnKey(k => k.GetValue(name));
			}

			public override string ToString()
			{
				string? regKeyName = null;
				Utils.ExecuteAndLogError(() => regKeyName = ExecOnKey(k => k.Name));
				if (string.IsNullOrEmpty(regKeyName))
					regKeyName = ExecOnKey(k => k.ToString());
				return regKeyName!;
			}

			/// <summary>
			/// Tries up to five times. A failure on the cached handle closes it, so the next
			/// attempt reopens it through RegKey. A missing key returns default without calling
			/// func.
			/// </summary>
			private T ExecOnKey<T>(Func<RegistryKey, T?> func)
			{
				for (int useSnapShot = 0; useSnapShot < 5; useSnapShot++)
				{
					var result = default(T);
					RegistryKey? useKey = null;
					Exception? ex = Utils.ExecuteAndReturnError(() =>
					{
						useKey = RegKey;
						if (useKey != null)
							result = func(useKey);
					});
					if (ex != null)
					{
						if (useKey == regKey) // only close when exception occurred using top level key
							CloseHandle();
						continue;
					}
					return result;
				}
				Utils.TraceError("Unable to execute an operation on registry key");
				return default;
			}

			public string[]? GetValueNames()
			{
				// Names are cached for the life of this object. A missing key or a failed read
				// gives an empty array, so callers can search it without a null check.
				return valueNames = valueNames ?? ExecOnKey(k => k.GetValueNames()) ?? Array.Empty<string>();
			}

			public void Dispose()
			{
				CloseHandle();
			}

			private void CloseHandle()
			{
				Utils.SafeDispose(regKey);
				regKey = null;
				regKeyOpened = false;
			}
		}

		public ValueSet<object?> GetValue(ValueKey key)
		{
			try
			{
				return GetValueInternal(key);
			}
			finally
			{
				CloseKeysInternal();
			}
		}

		/// <summary>
		/// Keyed by root and path. Entries are removed and disposed only when no init bracket is
		/// open.
		/// </summary>
		private static readonly ConcurrentDictionary<Tuple<RootKeyData, string>, RegKeyData> cachedData = new();

		private RegKeyData OpenKey(RootKeyData rootKey)
		{
			var p = regKeyPath;
			var key = Tuple.Create(rootKey, p);
			return cachedData.GetOrAdd(key, k =>
				new (rootKey, p));
		}

		public IEnumerable<string> AllKeys()
		{
			foreach (var rootKey in GetRootKeys())
			{
				var openedKey = OpenKey(rootKey);
				var names = openedKey.GetValueNames();
				if (names != null)
					foreach (var name in names)
						yield return name;
			}
		}

		private ValueSet<object?> GetValueInternal(ValueKey key)
		{
			foreach (var rootKey in GetRootKeys())
			{
				var openedKey = OpenKey(rootKey);
				var names = openedKey.GetValueNames()!;
				foreach (var keyName in key.AllKeys)
				{
					// Within one root, every alias is checked before the next root is tried, so an
					// HKCU match on the second alias beats an HKLM match on the first.
					if (!string.IsNullOrEmpty(Array.Find(names, s => string.Equals(keyName, s, StringComparison.OrdinalIgnoreCase))))
					{
						if (GenerateInitLogs)
						Trace.TraceInformation(
							$"{openedKey.Root.Text} reg key found {regKeyPath}, querying value {keyName}");
						
						object? value = openedKey.GetValue(keyName);

						if (GenerateInitLogs)
							Trace.TraceInformation(value != null ? $"Value is {value}" : "value not found");
						// Returns a set even when the read itself produced null.
						return new ValueSet<object?>(
							value,
							GetSourceInfo(openedKey, keyName));
					}
				}
			}
			return default;
		}

		public void BeginInit()
		{
			// Brackets may nest; keys close only when the outermost one ends.
			++loadTransactionsCount;
		}

		public void EndInit()
		{
			--loadTransactionsCount;
			CloseKeysInternal();			
		}

		private static void CloseKeysInternal()
		{
			// An unbalanced EndInit would push the count below zero; clamping it keeps later
			// closes working.
			if (loadTransactionsCount < 0) 
				loadTransactionsCount = 0;
			
			if (loadTransactionsCount == 0)
			{
				// The cache is copied and cleared before disposing, so keys opened later start
				// fresh entries.
				var items = cachedData.ToArray();
				cachedData.Clear();
				foreach (var x in items)
					x.Value.Dispose();
			}
		}

		private static volatile int loadTransactionsCount;

		public ValueSet<bool?> GetValueBool(ValueKey key)
		{
			try
			{
				var value = GetValue(key);
				if (value.HasValue)
				{
					var ret = value.Value;
					if (ret != null)
					{
						// on case dealing with stric bit values
						if (ret is string s)
							switch (s.Trim().ToUpperInvariant())
							{
								case "TRUE":
								case "1":
									return new(true, value.SourceInfo);
								case "FALSE":
								case "0":
									return new(false, value.SourceInfo);
							}
						// on case dealing with bit mask values
						var value32 = Convert.ToInt32(ret, CultureInfo.InvariantCulture);
						if (value32 < 9)
							return new(value32 != 0, value.SourceInfo);
					}
				}
			}
			catch
			{ }

			return default;
		}
	}
}
