// ReSharper disable InconsistentNaming

namespace SelveNor
{
    /// <summary>
    /// Only Windows is recognized; anything else is Unknown.
    /// </summary>
    internal enum OSPlatform
    {
        /// <summary>Represents an unknown platform.</summary>
        Unknown,

        /// <summary>Represents the Windows operating system.</summary>
        Windows,
    }
}
