/*
 * Hosts a WebBrowser whose empty page is switched into design mode so its contents can be edited,
 * and exposes the page's markup and current selection. The document handle _doc is captured
 * whenever SetDesignMode finds a loaded document. BodyHtml and GetCurrentTextRange read it without
 * a null check, so they depend on that capture having happened.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using mshtml;

namespace SelveNor.HtmlEditor
{
	/// <summary>
	/// Web browser control hosting an editable HTML document.
	/// </summary>
	[ComVisible(false)]
	internal class HtmlEditorComponent : WebBrowser
	{
		private IHTMLDocument2 _doc;


		public string GetFullHtml()
		{
			var doc = (HTMLDocument)_doc;
			if (doc != null)
			{
				var html = doc.documentElement;
				if (html != null)
				{
					try
					{
						return html.outerHTML;
					}
					finally
					{
						WindowsUtilities.SafeReleaseComObject(html);
					}
				}
			}
			return null;
		}


		public HtmlEditorComponent()
			: base()
		{
			AllowNavigation = false;
			AllowWebBrowserDrop = false;
			ScriptErrorsSuppressed = true;
			// DocumentText loads asynchronously, so the SetDesignMode call below may find no
			// document yet. This one-time handler applies design mode once the page exists and
			// then unsubscribes.
			DocumentCompleted += OnFirstDocumentCompleted;
			DocumentText = @"<html><body></body></html>";
			SetDesignMode(true);
		}


		private void OnFirstDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			DocumentCompleted -= OnFirstDocumentCompleted;
			SetDesignMode(true);
		}


		/// <summary>
		/// Sets design mode (turns editing on or off).
		/// </summary>
		/// <param name="on">On or off?</param>
		public void SetDesignMode(bool on)
		{
			if (Document != null)
			{
				_doc = (IHTMLDocument2)Document.DomDocument;
				_doc.designMode = on ? @"On" : @"Off";
			}
		}


		/// <summary>
		/// Body html.
		/// </summary>
		public string BodyHtml
		{
			get
			{
				var docBody = _doc.body;
				try
				{
					return docBody != null ? docBody.innerHTML : null;
				}
				finally
				{
					WindowsUtilities.SafeReleaseComObject(docBody);
				}
			}
			set
			{
				var docBody = _doc.body;
				// When there is no body yet, non-empty text is written into the document instead;
				// a null or empty value does nothing.
				if (docBody == null)
				{
					if (!string.IsNullOrEmpty(value))
					{
						Document.Write(value);
					}
				}
				else
				{
					try
					{
						docBody.innerHTML = value;
					}
					finally
					{
						WindowsUtilities.SafeReleaseComObject(docBody);
					}
				}
			}
		}


		public TextRange GetCurrentTextRange()
		{
			// The selection reference is released once the range is built. If that release throws,
			// the range is disposed before the exception propagates.
			var selection = _doc.selection;
			var r = new TextRange(selection);
			try
			{
				WindowsUtilities.SafeReleaseComObject(selection);
				return r;
			}
			catch
			{
				r.Dispose();
				throw;
			}
		}
	}
}
