using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelveNor
{
    /// <summary>
    /// Gives a three-way answer. A never-inline extension is checked before the signature patterns,
    /// so an excluded extension always wins over a matching pattern.
    /// </summary>
    internal static class AssumeInlineDetector
    {
        /// <summary>
        /// Determines whether an attachment with the specified <paramref name="attachmentFileName"/> should be assumed inline.
        /// </summary>
        /// <param name="attachmentFileName">Name of the attachment file.</param>
        /// <param name="neverInlineExtensions">File extensions for which an attachment should never be assumed inline.</param>
        /// <param name="signatureImageRegexes">Regular expressions describing signature images that should be assumed inline.</param>
        /// <param name="getCompiledRegex">A function returning a compiled <see cref="Regex"/> for the passed regex pattern.</param>
        /// <returns>
        /// <c>true</c> when the attachment should be assumed inline;
        /// <c>false</c> when the attachment should never be assumed inline;
        /// <c>null</c> to use default logic for detecting whether the attachment should be assumed inline.
        /// </returns>
        public static bool? Evaluate(string attachmentFileName, string[] neverInlineExtensions, string[] signatureImageRegexes, 
            Func<string, Regex> getCompiledRegex)
        {
            if (attachmentFileName == null)
            {
                return null;
            }

            if (neverInlineExtensions != null && neverInlineExtensions.Length > 0)
            {
                // Drops the leading dot, so "Logo.PNG" gives "PNG". List entries must be bare
                // extensions: ".png" would never match.
                string fileExtension = Path.GetExtension(attachmentFileName).TrimStart('.').ToUpperInvariant();
                if (neverInlineExtensions.Any(ext => string.Equals(ext, fileExtension, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }

            if (signatureImageRegexes != null && getCompiledRegex != null)
            {
                foreach (string regex in signatureImageRegexes)
                {
                    // A null compiled regex skips that pattern. The first pattern that matches
                    // decides the result.
                    Regex compiledRegex = getCompiledRegex(regex);
                    if (compiledRegex != null && compiledRegex.IsMatch(attachmentFileName))
                    {
                        return true;
                    }
                }
            }

            // Null means no option applied, and the caller falls back to its own inline detection.
            return null;
        }
    }
}
