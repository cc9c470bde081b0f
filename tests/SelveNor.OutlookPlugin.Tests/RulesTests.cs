/*
 * Pure rule checks with no host or server: each theory row sets only the settings or injector
 * fields the rule under test reads. Each row then calls one rule method directly and compares its
 * return value with the row's expected result.
 */
using System;
using SelveNor.ActiveItemProcessing;
using SelveNor.OfficeRibbon;
using SelveNor.OutlookSignatures;
using SelveNor.Settings;
using Xunit;

namespace SelveNor.OutlookPlugin.Tests
{
    /// <summary>The add-in's rules its jobs rest on: auto-upload, link position, security options, ribbon routing.</summary>
    public class RulesTests
    {
        /// <summary>The include and exclude domain rules of AutoUploadRecipientRulesCore; only two modes look at recipients.</summary>
        [Theory]
        [InlineData(AutoUploadRuleMode.None, "example.com", null, "other.org", true)]
        [InlineData(AutoUploadRuleMode.AllowAlways, "*.example.com", null, "mail.example.com", true)]
        [InlineData(AutoUploadRuleMode.AllowAlways, "example.com", null, "example.com,other.org", true)]
        [InlineData(AutoUploadRuleMode.AllowAlways, "example.com", null, "other.org", false)]
        [InlineData(AutoUploadRuleMode.AllowAlways, null, "*.example.com", "example.com,other.org", true)]
        [InlineData(AutoUploadRuleMode.AllowAlways, null, "*.example.com", "example.com,mail.EXAMPLE.com", false)]
        [InlineData(AutoUploadRuleMode.DisableAlways, "example.com", null, "", false)]
        public void RecipientDomainsDecideTheAutoUpload(AutoUploadRuleMode mode, string include, string exclude, string domains, bool allowed)
        {
            // A null include or exclude column leaves that domain list null rather than an empty
            // array. By the rows, None allows any domains, and DisableAlways refuses even with no
            // recipients.
            var settings = new SharedSettings { AutoUploadRuleMode = mode, AutoUploadRuleIncludeDomains = include?.Split(','), AutoUploadRuleExcludeDomains = exclude?.Split(',') };

            // RemoveEmptyEntries turns the empty domains column into an empty array instead of one
            // empty domain.
            Assert.Equal(allowed, AutoUploadRecipientRulesCore.AllowAutoUploadBasedOnRecipients(settings, domains.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)));
        }

        /// <summary>SharedSettings.ResolveAutoUploadOption at send: the size limit, then the auto-send and display thresholds.</summary>
        [Theory]
        [InlineData(true, AutoUploadWhenSendEmail.NoAction, 0, 0, 1, AutoUploadWhenSendEmail.AllowAutoUpload)]
        [InlineData(false, AutoUploadWhenSendEmail.NoAction, 0, 0, 10240, AutoUploadWhenSendEmail.AllowAutoUpload)]
        [InlineData(false, AutoUploadWhenSendEmail.AllowAutoUpload, 1000, 1024, 2000, AutoUploadWhenSendEmail.AllowAutoUpload)]
        [InlineData(false, AutoUploadWhenSendEmail.AllowAutoUpload, 5000, 1024, 2000, AutoUploadWhenSendEmail.AllowDisplayForm)]
        [InlineData(false, AutoUploadWhenSendEmail.AllowDisplayForm, 0, 1024, 500, AutoUploadWhenSendEmail.NoAction)]
        [InlineData(false, AutoUploadWhenSendEmail.NoAction, 0, 0, 2000, AutoUploadWhenSendEmail.NoAction)]
        public void AttachmentSizesDecideTheAutoUploadAtSend(bool anySize, AutoUploadWhenSendEmail mode, int autoSendKb, int displayKb, int attachedKb, AutoUploadWhenSendEmail expected)
        {
            // The predicate turns the attached size into bytes before comparing it with each
            // limit. In row four, 2000 KB is 2,048,000 bytes: that stays under the 5000 KB
            // auto-send limit (5,120,000) but reaches the 1024 KB display limit (1,048,576), so
            // the result is AllowDisplayForm. The 2000 KB versus 10240 KB rows differ only in
            // size, and only 10240 KB gives AllowAutoUpload.
            var settings = new SharedSettings { AutoUploadAnySize = anySize, AutoUploadWhenSendEmail = mode, AutoUploadWhenSendThresholdAutoSendKb = autoSendKb, AutoUploadWhenSendThresholdDisplayKb = displayKb };

            // as SendItemProcessor asks: do the attachments reach the limit?
            Assert.Equal(expected, settings.ResolveAutoUploadOption(limit => attachedKb * 1024L >= limit));
        }

        /// <summary>
        /// A reply body: a "Hello" paragraph, a signature anchored by _MailAutoSig and the quoted
        /// original after _MailOriginal. The position tests find their boundaries by these texts.
        /// </summary>
        private const string Reply = "<html><body><p class=MsoNormal>Hello<o:p></o:p></p><p class=MsoNormal><o:p>&nbsp;</o:p></p>" +
            "<p class=MsoNormal><a name='_MailAutoSig'>Regards</a><o:p></o:p></p><p class=MsoNormal><o:p>&nbsp;</o:p></p>" +
            "<a name='_MailOriginal'></a><div style='border:none;border-top:solid #E1E1E1 1.0pt'><p class=MsoNormal><b>From:</b> x</p></div><p>Quoted</p></body></html>";

        /// <summary>OutlookHtmlBlockInjector puts the links (LINKS) between the two texts for each InjectPosition.</summary>
        [Theory]
        [InlineData(InjectTextPosition.EndOfBody, "Quoted", "</body>")]
        [InlineData(InjectTextPosition.StartOfBody, "<body>", "Hello")]
        [InlineData(InjectTextPosition.BeforeSignature, "Hello", "_MailAutoSig")]
        [InlineData(InjectTextPosition.AfterSignature, "Regards", "_MailOriginal")]
        public void LinksAreInjectedAtTheChosenPosition(InjectTextPosition position, string before, string after)
        {
            string html = new OutlookHtmlBlockInjector { InjectPosition = position }.InjectHtml(Reply, "LINKS");

            // InRange requires LINKS to start at or after the end of the before text and no later
            // than the start of the after text. For EndOfBody, that means between "Quoted" and
            // "</body>".
            Assert.InRange(html.IndexOf("LINKS", StringComparison.Ordinal), html.IndexOf(before, StringComparison.Ordinal) + before.Length, html.IndexOf(after, StringComparison.Ordinal));
        }

        /// <summary>The marker of Secure Attach goes only next to a signature; at send the links replace the marker of its session.</summary>
        [Fact]
        public void TheSessionMarkerIsReplacedByTheLinks()
        {
            Guid session = Guid.NewGuid();
            // Marker-only mode is the one the session marker is injected with.
            var markerOnly = new OutlookHtmlBlockInjector { InjectPosition = InjectTextPosition.Bottom, MarkerOnlyMode = true };
            // With no signature in the HTML, marker-only mode injects nothing and returns null.
            Assert.Null(markerOnly.InjectHtml("<html><body><p>No signature</p></body></html>", "MARK"));
            // The marker div is named from the session GUID, so only that session can find it
            // again.
            string marked = markerOnly.InjectHtml(Reply, $"<div name='{SelveNorIdDivReplacer.GetNameWithIdBlock(session)}'>&nbsp;</div>");

            string sent = SelveNorIdDivReplacer.ReplaceHtmlIdDivWithContent(marked, "LINKS", session);

            // The assertion checks that the links took the marker's place next to its non-breaking
            // space.
            Assert.Contains("&nbsp;LINKS", sent);
            // No marker name with the "selvenor_id_" prefix may be left in the sent HTML.
            Assert.DoesNotContain("selvenor_id_", sent);
            // A GUID of another session matches no marker, so the replacement returns null.
            Assert.Null(SelveNorIdDivReplacer.ReplaceHtmlIdDivWithContent(marked, "LINKS", Guid.NewGuid()));
        }

        /// <summary>SecureOptionAvailabilityChecker: the option asked, else its preferred fallbacks, else the general order.</summary>
        [Theory]
        [InlineData(true, true, true, null, SecureOption.Anyone, SecureOption.Anyone)]
        [InlineData(false, true, true, null, SecureOption.Anyone, SecureOption.LimitedAnyoneWithoutAuthentication)]
        [InlineData(false, false, true, null, SecureOption.Anyone, SecureOption.OnlySpecified)]
        [InlineData(true, false, true, false, SecureOption.Anyone, SecureOption.OnlySpecified)]
        [InlineData(true, true, true, null, SecureOption.LocalDomain, SecureOption.OnlySpecified)]
        [InlineData(false, false, false, null, SecureOption.OnlySpecified, SecureOption.OnlySpecified)]
        public void UnavailableSecurityOptionsFallBack(bool anyone, bool anyoneWithAuthentication, bool specified, bool? privateModeAnyone, SecureOption asked, SecureOption expected)
        {
            // CanUseSpecifiedRecipientsAndLocal is false in every row. That is why LocalDomain,
            // asked in row five, falls back to OnlySpecified.
            var settings = new SharedSettings { CanUseAnyone = anyone, CanUseAnyoneWithAuthentication = anyoneWithAuthentication, CanUseSpecifiedRecipients = specified, CanUseSpecifiedRecipientsAndLocal = false };

            // The checker's own nullable CanUseAnyone is null in all rows but one. In that row it
            // is false, and Anyone falls back to OnlySpecified even though the settings allow
            // Anyone. When nothing is available at all, asking for OnlySpecified still returns
            // OnlySpecified.
            Assert.Equal(expected, new SecureOptionAvailabilityChecker(settings) { CanUseAnyone = privateModeAnyone }.ResolveAvailableOption(asked));
        }

        /// <summary>RibbonConventions: a control id names its action by its last known part; copies share the model's id.</summary>
        [Theory]
        [InlineData("SelveNor_button_OptionAttach", "AttachFile")]
        [InlineData("SelveNor_compose_OptionSetup", "ShowSetup")]
        [InlineData("SelveNor_OptionResend_menu", "Resend")]
        [InlineData("SelveNor_OptionAttachFolder_DownloadsAvailableCustom", "CustomDownloads")]
        [InlineData("SelveNor_inline_OptionSecureSend_wrapped", "PrivateMessage")]
        [InlineData("Other_OptionAttach", "Unknown")]
        public void RibbonControlIdsRouteToTheirAction(string id, string action)
        {
            // The id is first reduced by GetRibbonId and then mapped to an action. Extra parts
            // such as "button", "compose", "menu" and "wrapped" do not change the action, while an
            // id that does not start with "SelveNor" gives Unknown.
            Assert.Equal(action, RibbonConventions.GetRibbonAction(RibbonConventions.GetRibbonId(id)).ToString());
        }
    }
}
