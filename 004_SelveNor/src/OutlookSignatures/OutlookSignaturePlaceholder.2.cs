/*
 * Plants, and later replaces, an empty marker div that records where secure attachment content
 * belongs in an HTML mail body. InsertSignatureMarker adds the div through the signature injector
 * in marker-only mode, but only when no div for that GUID exists yet. ReplaceHtmlIdDivWithContent
 * later finds the div by GUID and swaps it for the given block. Both methods return null when they
 * change nothing.
 */
using System;
using System.Text.RegularExpressions;

namespace SelveNor.OutlookSignatures
{
    /// <summary>
    /// Places and finds an empty div named selvenor_id_ plus a GUID in "n" format (32 hex digits,
    /// no dashes). The div marks where secure attachment content goes in an HTML body.
    /// </summary>
    internal class OutlookSignaturePlaceholder
    {
        private const string NameIdMarker = "selvenor_id_";
        private const string HtmlDivMask = "<div name='{0}'>&nbsp;</div>";
        private const string GuidMarkerFormatString = "n";

        /// <summary>
        /// Matches a div whose name attribute, quoted or unquoted, starts with the marker. The id
        /// group takes hex digits and dashes, and the c group lazily takes the inner content up to
        /// the first closing div.
        /// </summary>
        private static readonly Regex parseSelveNorIdDiv = new Regex(@"<div\s+name\s*=\s*['""]?" + NameIdMarker +
                                                                        @"(?<id>[a-f0-9-]+)['""]?[^>]*>(?<c>.*?)</div>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public static string ReplaceHtmlIdDivWithContent(string htmlBody, string newHtmlBlock, Guid id)
        {
            var match = FindMatchById(htmlBody, id);
            if (match != null)
            {
                var g = match.Groups["c"];
                // The div tags are dropped but their inner content (normally &nbsp;) is kept,
                // followed by the new block: text before the div + "&nbsp;" + block + text after
                // the div.
                return htmlBody.Substring(0, match.Index) + g.Value + newHtmlBlock + htmlBody.Substring(match.Index + match.Length);
            }
            return null;
        }

        private static string GetNameWithIdBlock(Guid id)
        {
            return NameIdMarker + id.ToString(GuidMarkerFormatString);
        }

        private static Match FindMatchById(string htmlBody, Guid id)
        {
            return FindMatchByIdInner(htmlBody, id, GetNameWithIdBlock(id));
        }

        private static Match FindMatchByIdInner(string htmlBody, Guid id, string nameWithId)
        {
            // A case-insensitive text search runs before the regex scan, so bodies that lack the
            // marker name are never parsed.
            if (htmlBody.IndexOf(nameWithId, StringComparison.OrdinalIgnoreCase) > 0)
            {
                var match = parseSelveNorIdDiv.Match(htmlBody);
                var count = 0;
                for (; match != null && match.Success; match = match.NextMatch())
                {
                    // Scanning stops after 100 candidate divs, so a target div further on is
                    // reported as not found.
                    if (++count > 100)
                    {
                        break;
                    }
                    var idText = match.Groups["id"].Value;
                    Guid parsedId;
                    // The "n" format accepts only 32 hex digits without dashes, so an id written
                    // in any other GUID format never matches, even though the regex accepts
                    // dashes.
                    if (Guid.TryParseExact(idText, GuidMarkerFormatString, out parsedId))
                    {
                        if (parsedId == id)
                        {
                            return match;
                        }
                    }
                }
            }
            return null;
        }

        public static string InsertSignatureMarker(string html, Guid id, OutlookSignatureService signatureService)
        {
            var nameWithId = GetNameWithIdBlock(id);
            var match = FindMatchByIdInner(html, id, nameWithId);
            // A marker is added only when none exists for this id, so a second call for the same
            // GUID returns null.
            if (match == null)
            {
                var newContentBlock =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture, HtmlDivMask, nameWithId);
                var injector = signatureService.CreateSignatureInjector(true);
                var htmlResult = injector.InjectHtml(html, newContentBlock);
                return htmlResult;
            }
            return null;
        }
    }
}
