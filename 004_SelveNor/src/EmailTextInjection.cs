using System;
using SelveNor.ItemContainers;
using SelveNor.Settings;

namespace SelveNor
{
    /// <summary>
    /// Collects the body of the message the server sends, in the form the UploadMessageBodyMode setting asks
    /// for: the item's HTML, its plain text as HTML, or only the "body suppressed" text.
    /// </summary>
    internal class EmailTextInjection
    {
        private readonly IOutlookItemWrapper _itemWrapper;
        private readonly Func<string> _suppressedBody;

        public EmailTextInjection(IOutlookItemWrapper itemWrapper, Func<string> suppressedBody)
        {
            _itemWrapper = itemWrapper;
            _suppressedBody = suppressedBody;
        }

        public string HtmlBody { get; private set; }

        /// <summary>
        /// A private message and an ordinary one are collected alike; the setting alone decides what is sent.
        /// </summary>
        public void CollectItemBody(bool privateMessage, SharedSettings settings)
        {
            switch (settings.UploadMessageBodyMode)
            {
                case UploadMessageBodyMode.DoNotUploadBody:
                    HtmlBody = TextToHtml(_suppressedBody());
                    break;
                case UploadMessageBodyMode.BodyAsPlainFile:
                    HtmlBody = TextToHtml(_itemWrapper.TextBody);
                    break;
                default:
                    HtmlBody = _itemWrapper.IsInHtmlFormat ? _itemWrapper.HtmlBody : TextToHtml(_itemWrapper.TextBody);
                    break;
            }
            Utils.TraceVerbose($"Body collected ({settings.UploadMessageBodyMode}, private={privateMessage}): {HtmlBody?.Length ?? 0} characters");
        }

        private static string TextToHtml(string text)
        {
            var encoded = Utils.HtmlEncode(text ?? "").Replace("\r", "").Replace("\n", "<br>");
            return "<html><body>" + encoded + "</body></html>";
        }
    }
}
