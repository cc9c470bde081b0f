/*
 * Finds the div whose name is selvenor_id_ plus a given GUID and can swap it for new HTML; the
 * name built by GetNameWithIdBlock is the same one the search checks for.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Regex = System.Text.RegularExpressions.Regex;

namespace SelveNor.OutlookSignatures
{
    /// <summary>
    /// Locates the hidden div named selvenor_id_ followed by a GUID in "n" format, which is 32 hex
    /// digits without hyphens.
    /// </summary>
    static class SelveNorIdDivReplacer
    {
        const string NameIdMarker = "selvenor_id_";
        const string GuidMarkerFormatString = "n";
        /// <summary>
        /// Upper bound on div candidates checked per search; a matching div after the hundredth
        /// selvenor_id_ div is not found.
        /// </summary>
        const int MAX_RETRY_COUNT = 100;
 
        /// <summary>
        /// Quotes around the name are optional, id captures hex digits and hyphens, and c captures
        /// the div's content up to the first &lt;/div&gt;.
        /// </summary>
        static readonly Regex ParseSelveNorIdDiv =
            new Regex(@"<div\s+name\s*=\s*['""]?selvenor_id_(?<id>[a-f0-9-]+)['""]?[^>]*>(?<c>.*?)</div>",
                RegexOptions.Singleline | RegexOptions.IgnoreCase);

        public static string ReplaceHtmlIdDivWithContent(string htmlBody, string newHtmlBlock, Guid id)
        {
            if (htmlBody == null)
                throw new ArgumentNullException(nameof(htmlBody));

            var match = FindMatchById(htmlBody, id);
            if (match != null)
            {
                var blockContent = match.Groups["c"];
                // Drops the div tags but keeps their content and appends the new block, e.g. A<div
                // name='selvenor_id_…'>&nbsp;</div>B with block S becomes A&nbsp;SB.
                return htmlBody.Substring(0, match.Index) + blockContent.Value + newHtmlBlock + htmlBody.Substring(match.Index + match.Length);
            }
            
            return null;
        }

        public static bool ContainsIdBlock(string htmlBody, Guid id)
        {
            // htmlBody must not be null here.
            return FindMatchById(htmlBody, id) != null;
        }

        internal static string GetNameWithIdBlock(Guid id)
        {
            // Format n gives 32 lowercase hex digits without hyphens.
            return NameIdMarker + id.ToString(GuidMarkerFormatString, CultureInfo.InvariantCulture);
        }

        private static Match FindMatchById(string htmlBody, Guid id)
        {
            return FindMatchByIdInner(htmlBody, id, GetNameWithIdBlock(id));
        }

        private static Match FindMatchByIdInner(string htmlBody, Guid id, string nameWithId)
        {
            // A case-insensitive text check skips the regex scan when the name is absent.
            if (htmlBody.IndexOf(nameWithId, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var matches = ParseSelveNorIdDiv.Match(htmlBody);
                var maxRetry = 0;
                while (matches != null && matches.Success && ++maxRetry <= MAX_RETRY_COUNT)
                {
                    // Parsing with format n rejects hyphenated ids, and comparing Guid values
                    // makes hex letter case irrelevant.
                    if (Guid.TryParseExact(matches.Groups["id"].Value, GuidMarkerFormatString, out var parsedGuid) && parsedGuid == id)
                    {
                        return matches;
                    }

                    matches = matches.NextMatch();
                }
            }

            return null;
        }
    }
}
