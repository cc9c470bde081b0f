// Stand-in for the MSHTML interop interfaces (Microsoft.mshtml, not to be had here): only the members 010's
// HtmlEditor uses on the document, its elements, its selection and a text range. The editor only casts the
// WebBrowser's DOM document to these; nothing in the project creates one.
namespace mshtml
{
    /// <summary>The HTML document: its editing mode, body and current selection.</summary>
    public interface IHTMLDocument2
    {
        /// <summary>"On" or "Off".</summary>
        string designMode { get; set; }

        IHTMLElement body { get; }

        IHTMLSelectionObject selection { get; }
    }

    /// <summary>The document's root element.</summary>
    public interface IHTMLDocument3
    {
        IHTMLElement documentElement { get; }
    }

    /// <summary>The document object with all its interfaces.</summary>
    public interface HTMLDocument : IHTMLDocument2, IHTMLDocument3
    {
    }

    public interface IHTMLElement
    {
        string innerHTML { get; set; }

        string outerHTML { get; set; }
    }

    public interface IHTMLSelectionObject
    {
        /// <summary>A range over the selection: an IHTMLTxtRange for a text selection.</summary>
        object createRange();
    }

    public interface IHTMLTxtRange
    {
        void pasteHTML(string html);

        bool queryCommandState(string cmdID);

        object queryCommandValue(string cmdID);

        bool execCommand(string cmdID, bool showUI, object value);
    }
}
