/*
 * Finds where in an Outlook HTML body injected content should go, usually just after the
 * signature. OutlookSignatureService reads the shared settings and builds an
 * OutlookHtmlBlockInjector. The injector tries an ordered list of regexes, policy patterns first
 * and then built-in patterns keyed to Word-generated HTML. It takes the first usable match and
 * otherwise falls back to the end or top of the body. Parsed pattern info is cached for the whole
 * process by expression text.
 */
using System;
using System.Text.RegularExpressions;
using SelveNor.ItemContainers;
using SelveNor.Settings;
using SharedSettings = SelveNor.Settings.SharedSettings;

namespace SelveNor.OutlookSignatures
{
    internal class OutlookSignatureService
    {
        private readonly SharedSettings currentSettings;

        public OutlookSignatureService(ISettingsProvider settingsProvider)
        {
            this.currentSettings = settingsProvider.CurrentSettings;
        }

        public OutlookSignatureService(SharedSettings settings)
        {
            this.currentSettings = settings;
        }

        public void MarkSignaturePosition(IOutlookItemWrapper outlookItem, ISecureAttachmentWorker secureAttachmentWorker)
        {
            // Errors raised while marking go to Utils.ExecuteAndLogError, so callers such as the
            // resend action carry on.
            Utils.ExecuteAndLogError(() => MarkSignaturePositionInner(outlookItem, secureAttachmentWorker));
        }

        private void MarkSignaturePositionInner(IOutlookItemWrapper outlookItem, ISecureAttachmentWorker secureAttachmentWorker)
        {
            // A marker is placed only for the after-signature position and only when injecting ids
            // into HTML is allowed. Plain-text items are converted to HTML first so the marker has
            // somewhere to go.
            if (currentSettings.InjectPosition == InjectTextPosition.AfterSignature)
            {
                if (!currentSettings.PreventInjectionOfIdIntoHtml)
                {
                    if (!outlookItem.IsInHtmlFormat)
                    {
                        outlookItem.ConvertToHtml();
                    }
                    var strHtml = outlookItem.HtmlBody;
                    if (!string.IsNullOrEmpty(strHtml))
                    {
                        var newStrHtml = OutlookSignaturePlaceholder.InsertSignatureMarker(strHtml, secureAttachmentWorker.PickSessionId(), this);
                        // The body is written back only when it really changed, because the
                        // placeholder returns null when a marker already exists or when
                        // marker-only mode finds no signature.
                        if (!string.IsNullOrEmpty(newStrHtml) && newStrHtml != strHtml)
                        {
                            outlookItem.HtmlBody = newStrHtml;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With markerOnlyMode true, InjectHtml returns null when no signature matches instead of
        /// falling back to the end of the message. For AfterSignature it also leaves out the
        /// _MailOriginal pattern and every built-in pattern after it.
        /// </summary>
        public OutlookHtmlBlockInjector CreateSignatureInjector(bool markerOnlyMode)
        {
            return new OutlookHtmlBlockInjector()
            {
                CaptureSignaturePlaceholderRegexes = SettingsHelper.GetStringArrayPolicySetting(currentSettings, "CaptureSignaturePlaceholderRegexes"),
                SkipCaptureSignaturePrevBlock = SettingsHelper.GetBoolPolicySetting(currentSettings, "SkipCaptureSignaturePrevBlock"),
                PreventAfterSignatureGenericDetection = SettingsHelper.GetBoolPolicySetting(currentSettings, "PreventAfterSignatureGenericDetection") ?? false,
                InjectPosition = currentSettings.InjectPosition,
                MarkerOnlyMode = markerOnlyMode
            };
        }

    }
    
    /// <summary>
    /// Holds one candidate pattern, with flags read from inline regex comments in its source text.
    /// Because this is a struct, a copy returned from the cache can have PreviousMatch or
    /// PrevBlocks set without changing the cached entry.
    /// </summary>
    [Serializable]
    internal struct OutlookHtmlSignatureRegexInfo
    {
        public Regex Regex { get; set; }
        public bool DeleteMatch { get; set; }
        public bool LastMatch { get; set; }
        /// <summary>
        /// When set, InjectHtml runs this search in front of the main match and uses that result
        /// instead, and DeleteMatch is then ignored.
        /// </summary>
        public Regex PreviousMatch { get; set; }
        /// <summary>
        /// Alternative patterns tried in order. The first one whose match ends exactly where the
        /// current match ends replaces it, which widens the match backwards.
        /// </summary>
        public Regex[] PrevBlocks { get; set; }

        public static OutlookHtmlSignatureRegexInfo CreateNew(string searchExpression)
        {
            var regexOptions = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            // (?#rtl) is a regex comment, so it does not change what matches. It only turns on
            // right-to-left search, which makes Match return the last occurrence first.
            if (searchExpression.Contains("(?#rtl)"))
            {
                regexOptions |= RegexOptions.RightToLeft;
            }
            var newInfo = new OutlookHtmlSignatureRegexInfo()
            {
                Regex = new Regex(searchExpression.Replace("'", "['\"]?"), regexOptions)
            };
            // (?#delete) makes the injector remove the matched text and put the new block in its
            // place. (?#last) makes it take the final match of a left-to-right search.
            if (searchExpression.Contains("(?#delete)"))
            {
                newInfo.DeleteMatch = true;
            }
            if (searchExpression.Contains("(?#last)"))
            {
                newInfo.LastMatch = true;
            }
            return newInfo;
        }
    }

    internal class OutlookHtmlBlockInjector
    {
        public string[] CaptureSignaturePlaceholderRegexes { get; set; }
        public bool? SkipCaptureSignaturePrevBlock { get; set; }

        private bool ResolveSkipSignaturePrevBlock()
        {
            return SkipCaptureSignaturePrevBlock ?? false;
        }

        public InjectTextPosition InjectPosition { get; set; }
        public bool PreventAfterSignatureGenericDetection { get; set; }
        public bool MarkerOnlyMode { get; set; }

        /// <summary>
        /// Returns the new body, or null when no position is found (regexStart is not above zero)
        /// or when marker-only mode has no signature match.
        /// </summary>
        public string InjectHtml(string strHtml, string newHtmlBlock)
        {
            var mode = this.InjectPosition;
            var regexStart = -1;
            var regexLength = 0;
            var useRegardlessParagraphStart = true;
            string usePrefix = null;
            string useSuffix = null;
            var matched = false;
            // Patterns are tried in GetCaptureSignatureRegexes order, and the first one that
            // matches ends the loop. If the follow-up PreviousMatch search then fails, the loop
            // also ends, and later patterns are not tried.
            foreach (var captureSignatureRegex in GetCaptureSignatureRegexes())
            {
                Match matchSig;
                if (captureSignatureRegex.LastMatch)
                {
                    var matches = captureSignatureRegex.Regex.Matches(strHtml);
                    matchSig = matches.Count > 0 ? matches[matches.Count - 1] : null;
                }
                else
                { 
                    matchSig = captureSignatureRegex.Regex.Match(strHtml);
                }
                if (matchSig != null && matchSig.Success)
                {
                    var useNextMatch = false;
                    if (captureSignatureRegex.PreviousMatch != null)
                    {
                        useNextMatch = true;
                        // The second search covers only the text before the main match. For
                        // example, with a bookmark at index 5000 it looks right-to-left in indexes
                        // 0 to 4999 for the nearest closing tag of an empty <o:p> paragraph.
                        matchSig = captureSignatureRegex.PreviousMatch.Match(strHtml, 0, matchSig.Index);
                    }

                    if (matchSig.Success && captureSignatureRegex.PrevBlocks != null)
                    {
                        foreach (var captureSignaturePrevBlockRegex in captureSignatureRegex.PrevBlocks)
                        {
                            var m = captureSignaturePrevBlockRegex.Match(strHtml, 0, matchSig.Index + matchSig.Length);
                            // A block match counts only if it ends exactly where the current match
                            // ends, so the insert point moves back to the start of the preceding
                            // <p> or <div> block and its trailing empty paragraph.
                            if (m.Success && m.Index + m.Length == matchSig.Index + matchSig.Length)
                            {
                                matchSig = m;
                                break;
                            }
                        }
                    }

                    if (!matchSig.Success)
                    {
                        break;
                    }
                    regexStart = matchSig.Index;
                    matched = true;
                    useRegardlessParagraphStart = false;
                    // Deletion applies only to a direct match, never to one found through
                    // PreviousMatch.
                    if (!useNextMatch && captureSignatureRegex.DeleteMatch)
                    {
                        regexLength = matchSig.Length;
                    }
                    break;
                }
            }
            if (!matched)
            {
                if (MarkerOnlyMode)
                {
                    return null;
                }
                else
                {
                    // When no signature pattern matches, both signature-relative positions fall
                    // back to the end of the message.
                    if (mode == InjectTextPosition.AfterSignature ||
                        mode == InjectTextPosition.BeforeSignature)
                    {
                        mode = InjectTextPosition.EndOfMessage;
                    }
                }
            }
            // End-of-message and top-of-message positions override any regex position and never
            // delete text.
            if (mode == InjectTextPosition.EndOfMessage)
            {
                regexStart = this.FindEndOfBody(strHtml);
                regexLength = 0;
            }
            else if (mode == InjectTextPosition.TopOfMessage)
            {
                regexStart = FindStartOfBody(strHtml);
                regexLength = 0;
            }
            // Set when FindEndOfBody found a paragraph before a quoted original message. The block
            // is then wrapped in <BR> tags instead of a new paragraph.
            if (this.insertInParagraph)
            {
                usePrefix = "<BR>";
                useSuffix = "<BR>";
                useRegardlessParagraphStart = false;
            }
            // Index 0 counts as not found, the same as -1, so nothing is ever inserted at the very
            // start of the string.
            if (regexStart > 0)
            {
                var insertValue = PrepareInsertValue(newHtmlBlock, usePrefix, useSuffix, useRegardlessParagraphStart);
                // Removal happens before insertion at the same index, so a deleted match is
                // replaced in place.
                return (regexLength > 0 ? strHtml.Remove(regexStart, regexLength) : strHtml)
                    .Insert(regexStart, insertValue);
            }
            return null;
        }

        /// <summary>
        /// The prefix and suffix wrap the block first, and then the whole value is wrapped in an
        /// MsoNormal paragraph if asked. For example, "X" with no prefix and paragraphs on gives
        /// &lt;p class=MsoNormal&gt;X&lt;/p&gt;.
        /// </summary>
        private static string PrepareInsertValue(string newHtmlBlock, string usePrefix, string useSuffix, bool useParagraphs)
        {
            var insertValue = newHtmlBlock;
            if (!string.IsNullOrEmpty(usePrefix))
            {
                insertValue = usePrefix + insertValue;
            }
            if (!string.IsNullOrEmpty(useSuffix))
            {
                insertValue += useSuffix;
            }
            if (useParagraphs)
            {
                insertValue = string.Format(System.Globalization.CultureInfo.InvariantCulture, "<p class=MsoNormal>{0}</p>",
                    insertValue);
            }
            return insertValue;
        }

        /// <summary>
        /// Set by FindEndOfBody and never cleared, so once it is true it also applies to later
        /// InjectHtml calls on the same instance.
        /// </summary>
        private bool insertInParagraph;
        /// <summary>
        /// Wraps a search pattern so the real insert point is the last empty Word paragraph before
        /// the match. A pattern marked (?#delete) throws, since deletion is ignored whenever
        /// PreviousMatch is set.
        /// </summary>
        private static OutlookHtmlSignatureRegexInfo GetCachedLastParagraphRegex(string searchExpression)
        {
            var returnValue = GetCachedRegex(searchExpression);
            if (returnValue.DeleteMatch)
            {
                throw new InvalidOperationException("Cannot delete match");
            }
            // The struct returned from the cache is a copy, so setting PreviousMatch here leaves
            // the cached entry for searchExpression unchanged.
            returnValue.PreviousMatch = GetCachedRegex(@"(?<=<o:p>(\s|&nbsp;)*)</o:p>(?#rtl)").Regex;

            return returnValue;
        }

        private int FindEndOfBody(string strHtml)
        {
            // Looks for the From: header label of a quoted original message and steps back to the
            // last </o:p> before it, so new text lands above the quoted part.
            var outLookOriginalMesageText = ">From:</span>";
            var returnValue = strHtml.IndexOf(outLookOriginalMesageText, StringComparison.OrdinalIgnoreCase);
            if (returnValue > 0)
            {
                returnValue = strHtml.LastIndexOf("</o:p>", returnValue, returnValue, StringComparison.OrdinalIgnoreCase);
                if (returnValue > 0)
                {
                    insertInParagraph = true;
                }
            }
            // If there is no such header, or no paragraph before it, the </BODY> position is used.
            // If that tag is also missing, -1 is returned and InjectHtml inserts nothing.
            if (returnValue <= 0)
            {
                outLookOriginalMesageText = @"</BODY>";
                returnValue = strHtml.IndexOf(outLookOriginalMesageText, StringComparison.OrdinalIgnoreCase);
            }
            return returnValue;
        }

        /// <summary>
        /// Returns the index just past the &gt; of the opening &lt;BODY tag. For
        /// "&lt;html&gt;&lt;body class=x&gt;" this is 20. It returns -1 when the body has no BODY
        /// tag.
        /// </summary>
        private static int FindStartOfBody(string strHtml)
        {
            var startOfMessageText = @"<BODY";
            var returnValue = strHtml.IndexOf(startOfMessageText, StringComparison.OrdinalIgnoreCase);
            if (returnValue > 0)
            {
                returnValue = strHtml.IndexOf('>', returnValue + 1);
                if (returnValue > 0)
                {
                    returnValue++;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Shared by all injectors. Keys compare without regard to case, so patterns that differ
        /// only in letter case share one entry and its flags.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, OutlookHtmlSignatureRegexInfo> cachedRegexes = new System.Collections.Concurrent.ConcurrentDictionary<string, OutlookHtmlSignatureRegexInfo>(StringComparer.OrdinalIgnoreCase);

        private static OutlookHtmlSignatureRegexInfo GetCachedRegex(string searchExpression)
        {
            return cachedRegexes.GetOrAdd(searchExpression, OutlookHtmlSignatureRegexInfo.CreateNew);
        }

        private static OutlookHtmlSignatureRegexInfo GetRegexLastParagraphBeforeBookmark(string bookmarkName)
        {
            return GetCachedLastParagraphRegex(@"<a\s+name\s*=\s*'" + bookmarkName);
        }

        /// <summary>
        /// Yields candidates lazily, in priority order: policy patterns; for AfterSignature, the
        /// paragraph before the _MailAutoSig bookmark; the paragraph before _MailOriginal; the
        /// paragraph before a top-bordered reply header div; the character after the last
        /// &lt;o:p&gt; that follows a _MailAutoSig span; _MailAutoSig again for BeforeSignature;
        /// and last, the final empty Word paragraph.
        /// </summary>
        public System.Collections.Generic.IEnumerable<OutlookHtmlSignatureRegexInfo> GetCaptureSignatureRegexes()
        {
            if (CaptureSignaturePlaceholderRegexes != null)
            {
                foreach (var reg in CaptureSignaturePlaceholderRegexes)
                {
                    yield return GetCachedRegex(reg);
                }
            }
            if (InjectPosition == InjectTextPosition.AfterSignature)
            {
                yield return GetRegexLastParagraphBeforeBookmark("_MailAutoSig");
            }
            // && binds tighter than ||, so this block always runs for BeforeSignature but runs for
            // AfterSignature only outside marker-only mode.
            if (!MarkerOnlyMode && InjectPosition == InjectTextPosition.AfterSignature ||
                InjectPosition == InjectTextPosition.BeforeSignature)
            {
                yield return GetRegexLastParagraphBeforeBookmark("_MailOriginal");
                // Built once per enumeration and shared by the two patterns that use it. It is
                // null when the policy skips previous-block widening.
                var WithPrevBlocks = ResolveSkipSignaturePrevBlock() ? null : new Regex[]
                {
                    GetCachedRegex(@"<p.*?</p>\s*<p\s[^/]+<o:p>(\s|&nbsp;)*</o:p>(?#rtl)").Regex,
                    GetCachedRegex(@"<div.*?</div>\s*<p\s[^/]+<o:p>(\s|&nbsp;)*</o:p>(?#rtl)").Regex
                };
                // Sets PrevBlocks on a struct copy, so the cached entries stay unchanged.
                Func<OutlookHtmlSignatureRegexInfo, OutlookHtmlSignatureRegexInfo> WithPrevBlocksFunc = (r) => { r.PrevBlocks = WithPrevBlocks; return r; };
                yield return WithPrevBlocksFunc(GetCachedLastParagraphRegex(@"<div[^>]+style\s*=\s*'border:none;\s*border-top:solid"));

                if (!PreventAfterSignatureGenericDetection)
                {
                    yield return GetCachedRegex(@"(?<=<span\s*style\s*=\s*'mso-bookmark:_MailAutoSig.*?<o:p>(?#last)).");
                }
                if (InjectPosition == InjectTextPosition.BeforeSignature)
                {
                    yield return GetRegexLastParagraphBeforeBookmark("_MailAutoSig");
                }

                yield return WithPrevBlocksFunc(GetCachedRegex(@"<o:p>(\s|&nbsp;)*</o:p>(?#rtl)"));
            }
        }
    }
}
