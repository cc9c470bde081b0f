/*
 * Places a hidden session-id marker where the signature sits in an item's HTML body, and builds
 * OutlookHtmlBlockInjector instances configured from the shared settings. Settings are captured
 * once in the constructor, so later changes in the provider are not seen by an existing instance.
 */
using SelveNor.ItemContainers;
using SelveNor.Settings;

namespace SelveNor.OutlookSignatures
{
    class OutlookSignatureService
    {
        readonly SharedSettings currentSettings;

        public OutlookSignatureService(ISettingsProvider settingsProvider)
        {
            currentSettings = settingsProvider.CurrentSettings;
        }

        public OutlookSignatureService(SharedSettings settings)
        {
            currentSettings = settings;
        }

        public void MarkSignaturePosition(IOutlookItemWrapper outlookItem, ISecureAttachmentWorker secureAttachmentWorker)
        {
            Utils.ExecuteAndLogError(() =>
            {
                MarkSignaturePositionInner(outlookItem, secureAttachmentWorker);
            });
        }

        void MarkSignaturePositionInner(IOutlookItemWrapper outlookItem, ISecureAttachmentWorker secureAttachmentWorker)
        {
            // Marking happens only for the Bottom position and only when policy does not prevent
            // id injection; other positions leave the body alone.
            if (currentSettings.InjectPosition == InjectTextPosition.Bottom && !currentSettings.PreventInjectionOfIdIntoHtml)
            {
                // A non-HTML item is converted first so there is an HTML body to search.
                if (!outlookItem.IsInHtmlFormat)
                    outlookItem.ConvertToHtml();

                var currentHtmlBody = outlookItem.HtmlBody;
                if (!string.IsNullOrEmpty(currentHtmlBody))
                {
                    // The marker carries the worker's session id; InsertSignatureMarker returns
                    // null when that id's marker is already present or no anchor was found.
                    var sessionId = secureAttachmentWorker.PickSessionId();
                    var newHtmlBody = OutlookSignaturePlaceholder.InsertSignatureMarker(currentHtmlBody, sessionId, this);
                    // The body is written back only when it actually changed.
                    if (!string.IsNullOrEmpty(newHtmlBody) && newHtmlBody != currentHtmlBody)
                    {
                        outlookItem.HtmlBody = newHtmlBody;
                    }
                }
            }
        }

        // in marker only mode leaves comments when signature is not found
        public OutlookHtmlBlockInjector CreateSignatureInjector(bool markerOnlyMode)
        {
            // Marker-only injectors return null instead of falling back to the end of the body; an
            // unset PreventAfterSignatureGenericDetection counts as false, while
            // SkipCaptureSignaturePrevBlock stays nullable.
            var injector = new OutlookHtmlBlockInjector
            {
                CaptureSignaturePlaceholderRegexes = currentSettings.GetStringArrayPolicySetting("CaptureSignaturePlaceholderRegexes"),
                SkipCaptureSignaturePrevBlock = currentSettings.GetBoolPolicySetting("SkipCaptureSignaturePrevBlock"),
                PreventAfterSignatureGenericDetection = currentSettings.GetBoolPolicySetting("PreventAfterSignatureGenericDetection") ?? false,
                InjectPosition = currentSettings.InjectPosition,
                MarkerOnlyMode = markerOnlyMode
            };
            return injector;
        }
    }
}
