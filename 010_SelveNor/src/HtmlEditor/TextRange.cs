/*
 * Wraps an MSHTML text range taken from the current selection and exposes editing commands as
 * properties and methods. Each one forwards a command name to the range's execCommand,
 * queryCommandState or queryCommandValue. If the range could not be created, the instance stays
 * usable but invalid: IsValid returns false and any command throws through the Range property.
 * Dispose releases the wrapped COM range.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using mshtml;

namespace SelveNor.HtmlEditor
{
  /// <summary>
  ///   Represents text ranges on HTML documents, uses unmanaged exception handling boundaries to allow selection outside
  ///   range control.
  /// </summary>
  [ComVisible(false)]
  public sealed class TextRange : IDisposable
  {
    /// <summary>
    /// Null when createRange throws or returns something that is not an IHTMLTxtRange, because the
    /// constructor swallows both the call failure and the failed cast.
    /// </summary>
    private readonly IHTMLTxtRange range;

    internal TextRange(IHTMLSelectionObject sel)
    {
      // No exception leaves construction, so callers learn of failure only through IsValid or the
      // InvalidOperationException from a later command.
      try
      {
        this.range = (IHTMLTxtRange) sel.createRange();
      }
      catch
      {
      }
    }

    /// <summary>Gets a value indicating whether this is valid.</summary>
    /// <value>true if this object is valid, false if not.</value>
    public bool IsValid
    {
      get
      {
        return this.range != null;
      }
    }

    /// <summary>
    /// Every command reaches the range through this getter. On an invalid instance each of them
    /// throws here instead of failing inside COM, so callers can test IsValid first to avoid the
    /// exception.
    /// </summary>
    internal IHTMLTxtRange Range
    {
      get
      {
        if (this.range == null)
          throw new InvalidOperationException("Current range is not a text range");
        return this.range;
      }
    }

    public void Dispose()
    {
      // The field is not cleared here, so IsValid still returns true after disposal.
      WindowsUtilities.SafeReleaseComObject(this.range);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string FontSize
    {
      get
      {
        return this.Range.queryCommandValue("FontSize").ToString();
      }
      set
      {
        // A null or empty value is ignored, so assigning "" leaves the current font size unchanged
        // rather than clearing it.
        if (string.IsNullOrEmpty(value))
          return;
        this.Range.execCommand("FontSize", false, (object) value);
      }
    }

    public void InsertImage()
    {
      // The second argument is showUI and is true, so the browser's own image dialog
      // collects the source.
      this.Range.execCommand("InsertImage", true, (object) null);
    }

    public void InsertHtml(string html)
    {
      // pasteHTML puts the markup in place of the range's current content; with a collapsed range
      // it inserts at the caret.
      this.Range.pasteHTML(html);
    }

    public void InsertParagraph()
    {
      this.Range.execCommand("insertparagraph", false, (object) null);
    }

    public bool Bold
    {
      get
      {
        return this.Range.queryCommandState("Bold");
      }
      set
      {
        // The bool is passed as the command argument. The getter reads the state back with
        // queryCommandState rather than returning the assigned value.
        this.Range.execCommand("Bold", false, (object) value);
      }
    }

    public bool Italic
    {
      get
      {
        return this.Range.queryCommandState("Italic");
      }
      set
      {
        this.Range.execCommand("Italic", false, (object) value);
      }
    }

    public bool Underline
    {
      get
      {
        return this.Range.queryCommandState("Underline");
      }
      set
      {
        this.Range.execCommand("Underline", false, (object) value);
      }
    }

    public void InsertOrderedList()
    {
      this.Range.execCommand("InsertOrderedList", false, (object) null);
    }

    public void InsertUnorderedList()
    {
      this.Range.execCommand("InsertUnorderedList", false, (object) null);
    }

    public void Copy()
    {
      this.Range.execCommand("Copy", false, (object) null);
    }

    public void Cut()
    {
      this.Range.execCommand("Cut", false, (object) null);
    }

    public void Paste()
    {
      this.Range.execCommand("Paste", false, (object) null);
    }

    public void Delete()
    {
      this.Range.execCommand("Delete", false, (object) null);
    }

    public void Indent()
    {
      this.Range.execCommand("Indent", false, (object) null);
    }

    public void Outdent()
    {
      this.Range.execCommand("Outdent", false, (object) null);
    }

    public void InsertLink()
    {
      // As with InsertImage, showUI is true, so the browser's own link dialog asks for the target.
      this.Range.execCommand("CreateLink", true, (object) null);
    }

    public bool JustifyLeft
    {
      get
      {
        return this.Range.queryCommandState("JustifyLeft");
      }
      set
      {
        // Assigning false does nothing, so an alignment cannot be switched off through this
        // setter. The same rule holds for the other three justify properties.
        if (!value)
          return;
        this.Range.execCommand("JustifyLeft", false, (object) value);
      }
    }

    public bool JustifyRight
    {
      get
      {
        return this.Range.queryCommandState("JustifyRight");
      }
      set
      {
        if (!value)
          return;
        this.Range.execCommand("JustifyRight", false, (object) value);
      }
    }

    public bool JustifyCenter
    {
      get
      {
        return this.Range.queryCommandState("JustifyCenter");
      }
      set
      {
        if (!value)
          return;
        this.Range.execCommand("JustifyCenter", false, (object) value);
      }
    }

    public bool JustifyFull
    {
      get
      {
        return this.Range.queryCommandState("JustifyFull");
      }
      set
      {
        if (!value)
          return;
        this.Range.execCommand("JustifyFull", false, (object) value);
      }
    }

    public void InsertRule()
    {
      this.Range.execCommand("InsertHorizontalRule", false, (object) null);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string FontName
    {
      get
      {
        return this.Range.queryCommandValue("FontName").ToString();
      }
      set
      {
        if (string.IsNullOrEmpty(value))
          return;
        this.Range.execCommand("FontName", false, (object) value);
      }
    }

    public string ForeColor
    {
      get
      {
        return this.Range.queryCommandValue("ForeColor").ToString();
      }
      set
      {
        // As with FontSize and FontName, null or empty input is skipped, and any other string goes
        // to the command unvalidated.
        if (string.IsNullOrEmpty(value))
          return;
        this.Range.execCommand("ForeColor", false, (object) value);
      }
    }
  }
}
