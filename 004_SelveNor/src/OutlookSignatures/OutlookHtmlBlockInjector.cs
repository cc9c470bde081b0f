/*
 * Finds where an HTML block, such as a signature or its hidden marker, belongs in an Outlook HTML
 * body and splices it in. GetCaptureSignatureRegexes yields candidate anchor patterns in priority
 * order, depending on InjectPosition, MarkerOnlyMode and the policy properties. InjectHtml tries
 * them in turn and stops at the first hit, optionally stepping back to an empty paragraph before
 * it or widening to a preceding block. Without a hit it falls back to the end of the body, or
 * returns null in marker-only mode. Compiled patterns are shared across instances through a static
 * cache keyed by expression text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using SelveNor.Settings;
using Regex = System.Text.RegularExpressions.Regex;

namespace SelveNor.OutlookSignatures
{
    /// <summary>
    /// A compiled pattern plus flags read from inline (?#...) markers in its source text; being a
    /// struct, every copy taken from the cache can be changed without touching the cached value.
    /// </summary>
    [Serializable]
    struct OutlookHtmlSignatureRegexInfo
    {
        public Regex Regex
        {
            get;
            set;
        }
        public bool DeleteMatch
        {
            get;
            set;
        }
        public bool LastMatch
        {
            get;
            set;
        }
        public Regex PreviousMatch
        {
            get;
            set;
        }
        public Regex[] PrevBlocks
        {
            get;
            set;
        }

        /// <summary>
        /// The marker checks use the unmodified expression; the markers are regex comments, so they
        /// change options and flags but not what the pattern matches.
        /// </summary>
        public static OutlookHtmlSignatureRegexInfo CreateNew(string searchExpression)
        {
            var opts = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            // RightToLeft makes Match scan from the end, so it returns the occurrence nearest the
            // end of the searched range.
            if (searchExpression.Contains("(?#rtl)"))
                opts |= RegexOptions.RightToLeft;

            // Each single quote becomes ['"]? so a pattern written as name='x' also matches
            // name="x" and name=x.
            var regex = new OutlookHtmlSignatureRegexInfo
            {
                Regex = new Regex(searchExpression.Replace("'", "['\"]?"), opts)
            };

            // (?#delete) makes InjectHtml cut the matched text and put the block in its place;
            // (?#last) makes it take the last of all matches instead of the first.
            if (searchExpression.Contains("(?#delete)"))
                regex.DeleteMatch = true;
            if (searchExpression.Contains("(?#last)"))
                regex.LastMatch = true;
            return regex;
        }
    }

    class OutlookHtmlBlockInjector
    {
        /// <summary>
        /// Keys compare case-insensitively; under contention GetOrAdd may call CreateNew more than
        /// once for a key, but only one result is stored.
        /// </summary>
        static ConcurrentDictionary<string, OutlookHtmlSignatureRegexInfo> cachedRegexes = new ConcurrentDictionary<string, OutlookHtmlSignatureRegexInfo>(StringComparer.OrdinalIgnoreCase);

        static OutlookHtmlSignatureRegexInfo GetCachedLastParagraphRegex(string searchExpression)
        {
            var regex = GetCachedRegex(searchExpression);
            // A delete flag cannot combine with PreviousMatch, because InjectHtml deletes only
            // when no previous-match step ran.
            if (regex.DeleteMatch)
                throw new InvalidOperationException("Cannot delete match");
            // Matches a </o:p> that closes an <o:p> holding only whitespace or &nbsp;. Because of
            // rtl, the one closest to the anchor wins.
            regex.PreviousMatch = GetCachedRegex(@"(?<=<o:p>(\s|&nbsp;)*)</o:p>(?#rtl)").Regex;
            // Only this returned copy carries PreviousMatch; the cached entry for the same
            // expression stays plain, so GetCachedRegex on it still gives a direct anchor.
            return regex;
        }

        static OutlookHtmlSignatureRegexInfo GetCachedRegex(string searchExpression)
        {
            return cachedRegexes.GetOrAdd(searchExpression, OutlookHtmlSignatureRegexInfo.CreateNew);
        }

        static OutlookHtmlSignatureRegexInfo GetRegexLastParagraphBeforeBookmark(string bookmarkName)
        {
            // bookmarkName is appended unescaped, so _MailAutoSig yields
            // <a\s+name\s*=\s*['"]?_MailAutoSig, matching the start of that bookmark's anchor tag.
            return GetCachedLastParagraphRegex(@"<a\s+name\s*=\s*'" + bookmarkName);
        }

        /// <summary>
        /// Set by FindEndOfBody when it anchors before the reply header, which makes InjectHtml
        /// surround the block with &lt;BR&gt; instead of wrapping it in a paragraph; nothing in
        /// this class clears it again.
        /// </summary>
        bool insertInParagraph;

        public IEnumerable<OutlookHtmlSignatureRegexInfo> GetCaptureSignatureRegexes()
        {
            // Candidates are produced lazily in priority order and InjectHtml stops at the first
            // hit, so policy patterns win whenever they match.
            var extraRegex = CaptureSignaturePlaceholderRegexes;
            if (extraRegex != null)
            {
                foreach (var regex in extraRegex)
                {
                    yield return GetCachedRegex(regex);
                }
            }

            // Only Bottom looks first for the empty paragraph before the _MailAutoSig bookmark;
            // EndOfBody and StartOfBody get the policy patterns alone.
            if (InjectPosition == InjectTextPosition.Bottom)
            {
                yield return GetRegexLastParagraphBeforeBookmark("_MailAutoSig");
            }

            // Top always gets the full list, while Bottom gets it only outside marker-only mode,
            // so a Bottom marker insert relies on the policy patterns and _MailAutoSig alone.
            if ((!MarkerOnlyMode && InjectPosition == InjectTextPosition.Bottom) ||
                InjectPosition == InjectTextPosition.Top)
            {
                yield return GetRegexLastParagraphBeforeBookmark("_MailOriginal");

                // Right-to-left block patterns: a <p> or <div> element followed by a <p ...>
                // holding an empty <o:p>; when one ends exactly where an anchor ends, the insert
                // moves to where that element starts.
                Regex[] usePrevBlocks =
                    ResolveSkipSignaturePrevBlock() ? null : new[]
                    {
                        GetCachedRegex(@"<p.*?</p>\s*<p\s[^/]+<o:p>(\s|&nbsp;)*</o:p>(?#rtl)").Regex,
                        GetCachedRegex(@"<div.*?</div>\s*<p\s[^/]+<o:p>(\s|&nbsp;)*</o:p>(?#rtl)").Regex
                    };
                // Signature block insertion point
                Func<OutlookHtmlSignatureRegexInfo, OutlookHtmlSignatureRegexInfo> withPrevBlocks = r =>
                {
                    // Sets PrevBlocks on the lambda's own copy only, since the struct is passed by
                    // value.
                    r.PrevBlocks = usePrevBlocks;
                    return r;
                };

                // Empty paragraph before a div whose style begins border:none; border-top:solid,
                // possibly widened to a preceding block.
                yield return withPrevBlocks(GetCachedLastParagraphRegex(@"<div[^>]+style\s*=\s*'border:none;\s*border-top:solid"));

                if (!PreventAfterSignatureGenericDetection)
                {
                    // Flagged (?#last): matches the character right after the last <o:p> that
                    // follows a span styled mso-bookmark:_MailAutoSig, and that character's index
                    // becomes the insert point directly.
                    yield return GetCachedRegex(@"(?<=<span\s*style\s*=\s*'mso-bookmark:_MailAutoSig.*?<o:p>(?#last)).");
                }

                if (InjectPosition == InjectTextPosition.Top)
                {
                    yield return GetRegexLastParagraphBeforeBookmark("_MailAutoSig");
                }

                // Last resort: the final empty <o:p> paragraph anywhere in the body, found right
                // to left.
                yield return withPrevBlocks(GetCachedRegex(@"<o:p>(\s|&nbsp;)*</o:p>(?#rtl)"));
            }
        }

        public string[] CaptureSignaturePlaceholderRegexes { get; set; }

        /// <summary>
        /// Null means the policy leaves it unset and counts as false, which keeps the
        /// previous-block search on.
        /// </summary>
        public bool? SkipCaptureSignaturePrevBlock { get; set; }

        bool ResolveSkipSignaturePrevBlock()
        {
            return SkipCaptureSignaturePrevBlock ?? false;
        }

        public InjectTextPosition InjectPosition { get; set; }

        public bool PreventAfterSignatureGenericDetection { get; set; }
        public bool MarkerOnlyMode { get; set; }

        public string InjectHtml(string strHtml, string newHtmlBlock)
        {
            var injectPosition = InjectPosition;
            // idx and removeLength describe the splice; prefixSuffix stays true only when no
            // pattern hit, which wraps the block in its own paragraph.
            var idx = -1; var removeLength = 0;
            var prefixSuffix = true;
            string usePrefix = null, useSuffix = null;
            bool anyMatch = false;
            foreach (var searchRegex in GetCaptureSignatureRegexes())
            {
                Match res;
                // LastMatch needs every match to pick the final one; other patterns use Match,
                // whose hit for a right-to-left pattern is the one nearest the end.
                if (searchRegex.LastMatch)
                {
                    var withMatches = searchRegex.Regex.Matches(strHtml);
                    res = withMatches.Count > 0 ? withMatches[withMatches.Count - 1] : null;
                }
                else
                {
                    res = searchRegex.Regex.Match(strHtml);
                }

                if (res != null && res.Success)
                {
                    // positive lookbehind check...
                    var resolvedPrevMatch = false;
                    // Narrows the anchor to the nearest empty-paragraph close before it by
                    // searching only the text ahead of res.Index.
                    if (searchRegex.PreviousMatch != null)
                    {
                        resolvedPrevMatch = true;
                        res = searchRegex.PreviousMatch.Match(strHtml, 0, res.Index);
                    }

                    if (res.Success && searchRegex.PrevBlocks != null)
                    {
                        foreach (var prevBlock in searchRegex.PrevBlocks)
                        {
                            // Each block pattern runs over the text up to the anchor's end and
                            // counts only if it ends at that same position; if none does, the
                            // anchor stays unchanged.
                            var resB = prevBlock.Match(strHtml, 0, res.Index + res.Length);
                            if (resB.Success && resB.Index + resB.Length == res.Index + res.Length)
                                // must hit to end exactly..
                            {
                                res = resB;
                                break;
                            }
                        }
                    }

                    // An anchor with no empty paragraph before it ends the whole search instead of
                    // trying the next candidate, so the fallback positions apply.
                    if (!res.Success)
                        break;

                    idx = res.Index;
                    anyMatch = true;
                    prefixSuffix = false;
                    // Deletion applies only to direct anchors from policy patterns flagged
                    // (?#delete).
                    if (!resolvedPrevMatch && searchRegex.DeleteMatch)
                    {
                        removeLength = res.Length;
                    }

                    break;
                }
            }

            // Without a hit, marker-only mode gives up with null, while Top and Bottom fall back
            // to the end of the body.
            if (!anyMatch)
            {
                // cannot update marker
                if (MarkerOnlyMode)
                    return null;

                switch (injectPosition)
                {
                    case InjectTextPosition.Top:
                    case InjectTextPosition.Bottom:
                        injectPosition = InjectTextPosition.EndOfBody;
                        break;
                }
            }
            // EndOfBody and StartOfBody take their index from the body search even after a pattern
            // hit, and never delete text.
            switch (injectPosition)
            {
                case InjectTextPosition.EndOfBody:
                    idx = FindEndOfBody(strHtml);
                    removeLength = 0;
                    break;
                case InjectTextPosition.StartOfBody:
                    idx = FindStartOfBody(strHtml);
                    removeLength = 0;
                    break;
            }

            // Checked after FindEndOfBody so that call's finding applies to this same insert.
            if (insertInParagraph)
            {
                usePrefix = "<BR>";
                useSuffix = "<BR>";
                prefixSuffix = false;
            }

            // Index 0 or -1 means no usable position, so null is returned and nothing is spliced.
            if (idx > 0)
            {
                string useInsertValue = PrepareInsertValue(newHtmlBlock, usePrefix, useSuffix, prefixSuffix);

                // Removal happens before insertion at the same index, so the block takes exactly
                // the place of the deleted text.
                var src = removeLength > 0 ? strHtml.Remove(idx, removeLength) : strHtml;
                return src.Insert(idx, useInsertValue);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Example: block X with &lt;BR&gt; prefix and suffix and useParagraphs false gives
        /// &lt;BR&gt;X&lt;BR&gt;; with no prefix or suffix and useParagraphs true it gives &lt;p
        /// class=MsoNormal&gt;X&lt;/p&gt;.
        /// </summary>
        static string PrepareInsertValue(string newHtmlBlock, string usePrefix, string useSuffix, bool useParagraphs)
        {
            string useInsertValue = newHtmlBlock;
            if (!string.IsNullOrEmpty(usePrefix))
                useInsertValue = usePrefix + useInsertValue;
            if (!string.IsNullOrEmpty(useSuffix))
                useInsertValue = useInsertValue + useSuffix;
            if (useParagraphs)
                useInsertValue = string.Format(CultureInfo.InvariantCulture, "<p class=MsoNormal>{0}</p>", useInsertValue);
            return useInsertValue;
        }

        int FindEndOfBody(string strHtml)
        {
            // Looks for the first >From:</span>, then for the last </o:p> ahead of it, so the
            // block goes just before that paragraph close above the header.
            var idx = strHtml.IndexOf(@">From:</span>", StringComparison.OrdinalIgnoreCase);
            if (idx > 0)
            {
                // With start idx and count idx, LastIndexOf scans backward from the header toward
                // the beginning of the text.
                idx = strHtml.LastIndexOf(@"</o:p>", idx, idx, StringComparison.OrdinalIgnoreCase);
                if (idx > 0)
                    insertInParagraph = true;
            }

            // Otherwise the position of </BODY> itself, or -1 when the body has none.
            if (idx <= 0)
            {
                idx = strHtml.IndexOf(@"</BODY>", StringComparison.OrdinalIgnoreCase);
            }
            return idx;
        }

        static int FindStartOfBody(string strHtml)
        {
            // Returns the index just after the > that closes the <BODY tag; a <BODY at index 0, a
            // missing tag or no closing > yields 0 or -1, which InjectHtml rejects.
            var idx = strHtml.IndexOf(@"<BODY", StringComparison.OrdinalIgnoreCase);
            if (idx > 0)
            {
                idx = strHtml.IndexOf('>', idx + 1);
                if (idx > 0)
                {
                    return idx + 1;
                }
            }
            return idx;
        }
    }
}
