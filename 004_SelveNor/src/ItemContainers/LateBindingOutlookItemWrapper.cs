using System;
using Microsoft.Office.Interop.Outlook;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SelveNor.ItemContainers;

internal class LateBindingOutlookItemWrapper : ComItemWrapper<Object>, IOutlookItemWrapper, IOutlookHtmlBodyWrapper
{
    private bool detectHtmlAttempted = false;
    private static readonly TimeSpan MAX_COM_RETRY_INTERVAL = TimeSpan.FromSeconds(0.5);
    private readonly bool _autoSaveCOMProperties;

    const int MAX_COM_RETRIES = 3;

    public string Subject
    {
        get => (string)((dynamic)ComItem).Subject;
        set
        {
            ((dynamic)this.ComItem).Subject = value;

            Utils.TraceVerbose($"Subject set to '{value}'");
        }
    }

    public string TextBody
    {
        get => (string)((dynamic)ComItem).Body;
        set => ((dynamic)ComItem).Body = value;
    }

    public string HtmlBody
    {
        get => (string)((dynamic)ComItem).HTMLBody;
        set
        {
            Utils.ExecuteAndTraceVerbose(() => ((dynamic)this.ComItem).HTMLBody = value, $"HTML body set");

            Utils.TraceVerbose(value);
        }
    }

    public bool SupportsHtmlFormat { get => DetectIsInHtmlFormat().HasValue; }

    private bool? detectHtmlValue = null;

    /// <summary>
    /// Reads BodyFormat once and caches it, including a null result when the item has no readable
    /// BodyFormat (binder or COM error). Only ConvertToHtml clears the cache, so later format
    /// changes made elsewhere are not seen.
    /// </summary>
    private bool? DetectIsInHtmlFormat()
    {
        if (!detectHtmlAttempted)
        {
            try
            {
                detectHtmlValue = (int)((dynamic)ComItem).BodyFormat == ((int)OlBodyFormat.olFormatHTML);
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                detectHtmlValue = null;
            }
            catch (System.Runtime.InteropServices.COMException)
            {

                detectHtmlValue = null;
            }

            detectHtmlAttempted = true;
        }

        return detectHtmlValue;
    }

    public bool IsInHtmlFormat { get => DetectIsInHtmlFormat() ?? false; }

    /// <summary>
    /// COM wrapper for Outlook Mail, Appointment, or Task items.
    /// </summary>
    /// <param name="comItem">An Outlook item</param>
    /// <param name="autoRelease">If true, the wrapped COM object will be automatically released when this wrapper is disposed.</param>
    /// <param name="autoSaveCOMProperties">If true, COM properties will be saved when updated through the interface.</param>        
    public LateBindingOutlookItemWrapper(Object comItem, bool autoRelease, bool autoSaveCOMProperties) : base(comItem, autoRelease)
    {
        _autoSaveCOMProperties = autoSaveCOMProperties;
    }

    // Because we don't know what is correct we are following: https://stackoverflow.com/a/51697616
    // suggestion of not releasing it when we don't keep the pointer.
    // Because we're not constantly (saving) we need to release sometimes and be sure it gets saved.
    public LateBindingOutlookItemWrapper(Object comItem) : base(comItem) { }

    public IOutlookAttachmentsWrapper GetAttachments()
    {
        return new OutlookAttachmentsWrapper(GetComObjectAttachments());
    }

    public IOutlookItemPreferencesSerializer CreatePreferencesSerializer()
    {
        return CreateSerializerInner();
    }

    private OutlookItemPreferencesSerializerWithPropertyAccessor CreateSerializerInner()
    {
        // Save is handed over as a callback only when auto-save was requested; otherwise the
        // serializer gets null.
        return OutlookItemPreferencesSerializerWithPropertyAccessor.Create(ComItem, _autoSaveCOMProperties ? new System.Action(Save) : null);
    }

    private Guid EnsureSessionId()
    {
        // The serializer exists only to fetch or create the session id and is disposed right
        // after.
        using var _serializer = CreateSerializerInner();
        return _serializer.EnsureSessionId();
    }

    private Attachments GetComObjectAttachments()
    {
        return (Attachments)((dynamic)ComItem).Attachments;
    }

    public ISecureAttachmentWorker CreateSecureAttachmentWorker()
    {
        // The method is passed as a delegate, so the session id is looked up only when the worker
        // invokes it.
        return new SecureAttachmentWorkerAttachments(GetComObjectAttachments(), EnsureSessionId);
    }

    public bool IsSupported => IsItemSupported(ComItem);

    public static bool IsItemSupported(Object comItem)
    {
        // On any error the class falls back to olApplication, which the switch treats as
        // unsupported.
        var itemClass = Utils.ExecuteAndLogError(() => DetectItemClass(comItem), OlObjectClass.olApplication);
        switch (itemClass)
        {
            case OlObjectClass.olMail:
            case OlObjectClass.olPost:
            case OlObjectClass.olAppointment:
            case OlObjectClass.olTask:
            case OlObjectClass.olMeetingRequest:
                return true;
            default:
                return false;
        }
    }

    private static OlObjectClass DetectItemClass(Object comItem)
    {
        return (OlObjectClass)((dynamic)comItem).Class;
    }

    /// <summary>
    /// Outlook assigns an EntryID once an item is stored, so null or empty means it was never
    /// saved.
    /// </summary>
    public bool IsNew => String.IsNullOrEmpty(((dynamic)ComItem).EntryID);
    public bool IsSaved => ((dynamic)ComItem).Saved;

    /// <summary>
    /// Only COMException is retried, with MAX_COM_RETRIES and a 0.5 s interval; any other exception
    /// propagates at once. Each attempt is logged separately.
    /// </summary>
    private static void ExecuteWithRetriesOnComError(System.Action action, FormattableString name)
    {
        Utils.ExecuteWithRetriesOnException<COMException>(() =>
        {
            using (Utils.VerboseActionLogger(name))
                action.Invoke();
        }, MAX_COM_RETRIES, MAX_COM_RETRY_INTERVAL);
    }

    public void Save()
    {
        ExecuteWithRetriesOnComError(() => ((dynamic)ComItem).Save(), FormattableStringFactory.Create("{0}", nameof(Save)));
    }

    /// <summary>
    /// Outlook's save-as type value for HTML, passed to SaveAs as a plain int because the item is
    /// late bound.
    /// </summary>
    const int olSaveAsHtml = 5;

    public void SaveAsHtml(string path)
    {
        ExecuteWithRetriesOnComError(() => ((dynamic)ComItem).SaveAs(path, olSaveAsHtml), FormattableStringFactory.Create("{0}", nameof(SaveAsHtml)));
    }

    public void Send()
    {
        ExecuteWithRetriesOnComError(() => ((dynamic)ComItem).Send(), FormattableStringFactory.Create("{0}", nameof(Send)));
    }

    public bool ConvertToHtml()
    {
        var result = false;

        try
        {
            ExecuteWithRetriesOnComError(() => ((dynamic)this.ComItem).BodyFormat = OlBodyFormat.olFormatHTML, FormattableStringFactory.Create("{0}", nameof(ConvertToHtml)));
            // Pumps pending Windows messages after the format change, before the format is read
            // back.
            System.Windows.Forms.Application.DoEvents();
            
            // Detect Again
            detectHtmlAttempted = false;
            // Clearing the flag forces a fresh BodyFormat read; a failed read yields false here.
            result = this.IsInHtmlFormat;
        }
        catch (COMException)
        {
            // It's not a huge deal if we fail to convert. The title and body should still
            // be visible in the message item being encrypted. Users may not notice that
            // is plain text, and when plain text, the attachments will still be readable
            // to clients.
        }

        return result;
    }
}
