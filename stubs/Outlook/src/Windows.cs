// Stand-in for Outlook's windows: Explorer (main window, with its inline response) and Inspector (an item's own
// window), their collections and events. The host opens, activates and closes them through their methods; the
// events raise as Outlook raises them. WindowHandle is the native window the host shows for it, if any.
using System;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Outlook's explorer and inspector windows, stood in for here, raise their events only when
    /// the host calls Activate, ShowInlineResponse, CloseInlineResponse, Add or Close. Activate
    /// records the window with application.SetActiveWindow before the handlers run, so a handler
    /// that reads the active window sees the new one.
    /// </summary>
    public interface _Explorer
    {
        CommandBars CommandBars { get; }
        void Activate();
    }

    public delegate void ExplorerEvents_10_ActivateEventHandler();
    public delegate void ExplorerEvents_10_InlineResponseEventHandler(object Item);
    public delegate void ExplorerEvents_10_InlineResponseCloseEventHandler();

    public interface ExplorerEvents_10_Event
    {
        event ExplorerEvents_10_ActivateEventHandler Activate;
        event ExplorerEvents_10_InlineResponseEventHandler InlineResponse;
        event ExplorerEvents_10_InlineResponseCloseEventHandler InlineResponseClose;
    }

    public class Explorer : _Explorer, ExplorerEvents_10_Event
    {
        private readonly Application application;
        private ExplorerEvents_10_ActivateEventHandler activate;
        private ExplorerEvents_10_InlineResponseEventHandler inlineResponse;
        private ExplorerEvents_10_InlineResponseCloseEventHandler inlineResponseClose;

        internal Explorer(Application application)
        {
            this.application = application;
        }

        event ExplorerEvents_10_ActivateEventHandler ExplorerEvents_10_Event.Activate { add => activate += value; remove => activate -= value; }
        event ExplorerEvents_10_InlineResponseEventHandler ExplorerEvents_10_Event.InlineResponse { add => inlineResponse += value; remove => inlineResponse -= value; }
        event ExplorerEvents_10_InlineResponseCloseEventHandler ExplorerEvents_10_Event.InlineResponseClose { add => inlineResponseClose += value; remove => inlineResponseClose -= value; }

        public Application Application => application;
        public CommandBars CommandBars { get; } = new CommandBars();
        public IntPtr WindowHandle { get; set; }

        /// <summary>The reply being written in the reading pane, or null.</summary>
        public object ActiveInlineResponse { get; private set; }

        public object ActiveInlineResponseWordEditor => ActiveInlineResponse is MailItem item ? new WordEditor(item) : null;

        public void Activate()
        {
            application.SetActiveWindow(this);
            activate?.Invoke();
        }

        /// <summary>Starts an inline reply in this window's reading pane (host side of Reply in the explorer).</summary>
        public void ShowInlineResponse(MailItem item)
        {
            ActiveInlineResponse = item;
            inlineResponse?.Invoke(item);
        }

        public void CloseInlineResponse()
        {
            if (ActiveInlineResponse != null)
            {
                ActiveInlineResponse = null;
                inlineResponseClose?.Invoke();
            }
        }
    }

    public delegate void ExplorersEvents_NewExplorerEventHandler(Explorer Explorer);

    public class Explorers : OutlookCollection<Explorer>
    {
        private readonly Application application;

        internal Explorers(Application application)
        {
            this.application = application;
        }

        public event ExplorersEvents_NewExplorerEventHandler NewExplorer;

        /// <summary>
        /// Takes no folder or display mode, unlike Outlook's Explorers.Add(Folder, DisplayMode);
        /// the new explorer only joins the list and raises NewExplorer.
        /// </summary>
        public Explorer Add()
        {
            var explorer = new Explorer(application);
            List.Add(explorer);
            NewExplorer?.Invoke(explorer);
            return explorer;
        }
    }

    public interface _Inspector
    {
        object CurrentItem { get; }
        object WordEditor { get; }
        CommandBars CommandBars { get; }
        void Activate();
    }

    public delegate void InspectorEvents_10_ActivateEventHandler();
    public delegate void InspectorEvents_10_CloseEventHandler();

    public interface InspectorEvents_10_Event
    {
        event InspectorEvents_10_ActivateEventHandler Activate;
        event InspectorEvents_10_CloseEventHandler Close;
    }

    public class Inspector : _Inspector, InspectorEvents_10_Event
    {
        private readonly Application application;
        private InspectorEvents_10_ActivateEventHandler activate;
        private InspectorEvents_10_CloseEventHandler close;

        internal Inspector(Application application, object item)
        {
            this.application = application;
            CurrentItem = item;
        }

        event InspectorEvents_10_ActivateEventHandler InspectorEvents_10_Event.Activate { add => activate += value; remove => activate -= value; }
        event InspectorEvents_10_CloseEventHandler InspectorEvents_10_Event.Close { add => close += value; remove => close -= value; }

        public Application Application => application;
        public object CurrentItem { get; }
        public object WordEditor => CurrentItem is MailItem item ? new WordEditor(item) : null;
        public CommandBars CommandBars { get; } = new CommandBars();
        public IntPtr WindowHandle { get; set; }

        /// <summary>
        /// Modal is ignored: the inspector is only activated and the call returns at once, unlike
        /// Outlook, where Display(true) shows it modally.
        /// </summary>
        public void Display(object Modal = null) => Activate();

        public void Activate()
        {
            application.SetActiveWindow(this);
            activate?.Invoke();
        }

        /// <summary>
        /// With olPromptForSave this stub asks nothing and closes without saving, as with
        /// olDiscard; Outlook asks the user whether to save.
        /// </summary>
        public void Close(OlInspectorClose SaveMode)
        {
            if (SaveMode == OlInspectorClose.olSave && CurrentItem is MailItem item)
            {
                item.Save();
            }
            application.Inspectors.List.Remove(this);
            application.WindowClosed(this);
            close?.Invoke();
        }
    }

    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);

    public class Inspectors : OutlookCollection<Inspector>
    {
        private readonly Application application;

        internal Inspectors(Application application)
        {
            this.application = application;
        }

        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        /// <summary>Creates the window of an item without showing it; Display shows it.</summary>
        public Inspector Add(object Item)
        {
            var inspector = new Inspector(application, Item);
            List.Add(inspector);
            NewInspector?.Invoke(inspector);
            return inspector;
        }
    }
}
