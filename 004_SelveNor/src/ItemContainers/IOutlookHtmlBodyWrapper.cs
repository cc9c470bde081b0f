/*
 * Reads and writes an item's HTML and text body, and reports or converts its format.
 */
namespace SelveNor.ItemContainers
{
    interface IOutlookHtmlBodyWrapper
    {
        string HtmlBody { get; set; }
        string TextBody { get; set; }
        
        bool IsInHtmlFormat { get; }
        bool SupportsHtmlFormat { get; }

        bool ConvertToHtml();
    }
}
