using System;
using System.Globalization;

namespace SelveNor.OutlookSignatures
{
    static class OutlookSignaturePlaceholder
    {
        // Outlook will NOT keep blank DIVs but will keep nonbreaking space inside them
        const string HtmlDivMask = "<div name='{0}'>&nbsp;</div>";

        public static string ReplaceHtmlIdDivWithContent(string htmlBody, string newHtmlBlock, Guid id)
        {
            return SelveNorIdDivReplacer.ReplaceHtmlIdDivWithContent(htmlBody, newHtmlBlock, id);
        }

        /// <summary>
        /// To find the session id later Only works when inject position is Bottom.
        /// </summary>
        public static string InsertSignatureMarker(string html, Guid id, OutlookSignatureService signatureService)
        {
            if (!SelveNorIdDivReplacer.ContainsIdBlock(html, id))
            {
                var name = SelveNorIdDivReplacer.GetNameWithIdBlock(id);
                var content = string.Format(CultureInfo.InvariantCulture, HtmlDivMask, name);
                // Marker-only mode tries only signature anchors and never falls back to the end of
                // the body.
                var injector = signatureService.CreateSignatureInjector(true);
                return injector.InjectHtml(html, content);
            }
            return null;
        }
    }
}
