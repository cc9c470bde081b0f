/*
 * Resolves a language id to a CultureInfo by exact, case-insensitive name after underscores become
 * hyphens. The answer for each trimmed id is cached, null included.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace SelveNor.Settings
{
    /// <summary>
    /// Finds the CultureInfo for a language id ("de", "de-DE", "de_de"); null when no culture has that name.
    /// </summary>
    public class CultureInfoMatcher
    {
        /// <summary>
        /// Case-insensitive keys let "DE-de" and "de-DE" share one entry. Misses are cached as null
        /// too, so the culture list is scanned once per id.
        /// </summary>
        private readonly ConcurrentDictionary<string, CultureInfo> cache = new ConcurrentDictionary<string, CultureInfo>(StringComparer.OrdinalIgnoreCase);

        public static CultureInfoMatcher Shared { get; } = new CultureInfoMatcher();

        public CultureInfo GetCultureInfo(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }
            return cache.GetOrAdd(id.Trim(), Match);
        }

        private static CultureInfo Match(string id)
        {
            // For example, "de_de" becomes "de-de", which matches "de-DE".
            string name = id.Replace('_', '-');
            return CultureInfo.GetCultures(CultureTypes.AllCultures)
                .FirstOrDefault(c => c.Name.Length > 0 && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
