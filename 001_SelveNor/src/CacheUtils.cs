/*
 * Caches case-insensitive Regex objects keyed by their pattern string, so each CacheUtils instance
 * builds a given pattern only once.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SelveNor
{
    public class CacheUtils
    {
        private readonly Dictionary<string, Regex> cachedSigRegexes = new Dictionary<string, Regex>();
        public Regex GetCompiledRegex(string value)
        {
            Regex output = null;
            // Null or whitespace patterns bypass the cache and return null. A pattern already in
            // the cache returns its stored Regex without building it again.
            if (!string.IsNullOrWhiteSpace(value) && !cachedSigRegexes.TryGetValue(value, out output))
            {
                output = Utils.ExecuteAndLogError(() => new Regex(value, RegexOptions.IgnoreCase));
                // Whatever ExecuteAndLogError returns is stored as it is, and later lookups of the
                // same pattern return that stored value.
                cachedSigRegexes[value] = output;
            }
            return output;
        }
    }
}
