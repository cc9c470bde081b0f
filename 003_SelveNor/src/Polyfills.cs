// Attributes of newer .NET that the 003 files use; .NET Framework 4.8 does not have them (compiler-only, no behaviour).
namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue)]
    internal sealed class MaybeNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue)]
    internal sealed class NotNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter)]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        public NotNullWhenAttribute(bool returnValue) => ReturnValue = returnValue;
        public bool ReturnValue { get; }
    }
}

// In namespace SelveNor so that both the 003 files (using System.Runtime.Versioning) and the 009 files (no using) find it.
namespace SelveNor
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = false)]
    internal sealed class SupportedOSPlatformAttribute : Attribute
    {
        public SupportedOSPlatformAttribute(string platformName) => PlatformName = platformName;
        public string PlatformName { get; }
    }
}

namespace SelveNor
{
    /// <summary>The net5 <c>OperatingSystem.IsWindows()</c> that the 003 files call.</summary>
    internal static class OperatingSystem
    {
        public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
    }

    /// <summary>The net5 string overloads that take a char.</summary>
    internal static class StringPolyfills
    {
        public static bool EndsWith(this string value, char c) => value.Length > 0 && value[value.Length - 1] == c;
    }
}
