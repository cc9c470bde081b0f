// Stand-in for Add-in Express's ADXOutlookAppEvents and ADXKeyboardShortcut. ADXOutlookAppEvents listens to the
// Outlook stand-in (application, session, windows, sync objects) once the module is connected to it and raises the
// ADX events while Enabled; a keyboard shortcut raises Action when the host presses it (ADXAddinModule.PressShortcut).
using System;
using System.ComponentModel;
using Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO
{
    public class ADXOutlookAppEvents : Component
    {
        public ADXOutlookAppEvents(IContainer container)
        {
            container?.Add(this);
        }

        public event ADXOlItemSend_EventHandler ItemSend;
        public event EventHandler Quit;
        public event EventHandler AutoDiscoverComplete;
        public event ADXOlInspector_EventHandler NewInspector;
        public event ADXOlInspector_EventHandler InspectorActivate;
        public event ADXOlInspector_EventHandler InspectorClose;
        public event ADXOlExplorer_EventHandler ExplorerActivate;
        public event ADXOlSyncObjectEnd_EventHandler SyncEnd;
        public event ADXOlExplorerInlineResponseEx_EventHandler ExplorerInlineResponseEx;
        public event ADXOlExplorerInlineResponseCloseEx_EventHandler ExplorerInlineResponseCloseEx;

        public bool Enabled { get; set; } = true;

        internal void Connect(Application application)
        {
            var appEvents = (ApplicationEvents_11_Event)application;
            appEvents.ItemSend += (object item, ref bool cancel) =>
            {
                var e = new ADXOlItemSendEventArgs(item) { Cancel = cancel };
                Raise(() => ItemSend?.Invoke(this, e));
                cancel = e.Cancel;
            };
            appEvents.Quit += () => Raise(() => Quit?.Invoke(this, EventArgs.Empty));
            application.Session.AutoDiscoverComplete += () => Raise(() => AutoDiscoverComplete?.Invoke(this, EventArgs.Empty));
            foreach (SyncObject syncObject in application.Session.SyncObjects)
            {
                syncObject.SyncEnd += () => Raise(() => SyncEnd?.Invoke(this, syncObject));
            }
            foreach (Explorer explorer in application.Explorers)
            {
                Hook(explorer);
            }
            application.Explorers.NewExplorer += Hook;
            foreach (Microsoft.Office.Interop.Outlook.Inspector inspector in application.Inspectors)
            {
                Hook(inspector);
            }
            application.Inspectors.NewInspector += inspector =>
            {
                Hook(inspector);
                // The folder name is always passed empty in this stub, here and in the inspector
                // events below, while Add-in Express fills in a folder name for the inspector.
                Raise(() => NewInspector?.Invoke(this, inspector, ""));
            };
        }

        private void Hook(Explorer explorer)
        {
            var events = (ExplorerEvents_10_Event)explorer;
            events.Activate += () => Raise(() => ExplorerActivate?.Invoke(this, explorer));
            events.InlineResponse += item => Raise(() => ExplorerInlineResponseEx?.Invoke(this, item, explorer));
            events.InlineResponseClose += () => Raise(() => ExplorerInlineResponseCloseEx?.Invoke(this, explorer));
        }

        private void Hook(Microsoft.Office.Interop.Outlook.Inspector inspector)
        {
            var events = (InspectorEvents_10_Event)inspector;
            events.Activate += () => Raise(() => InspectorActivate?.Invoke(this, inspector, ""));
            events.Close += () => Raise(() => InspectorClose?.Invoke(this, inspector, ""));
        }

        private void Raise(Action raise)
        {
            if (Enabled)
            {
                ADXAddinModule.Guard(raise);
            }
        }
    }

    public class ADXKeyboardShortcut : Component
    {
        public ADXKeyboardShortcut(IContainer container)
        {
            container?.Add(this);
        }

        public event ADXAction_EventHandler Action;

        /// <summary>The keys, e.g. "Ctrl+V" or "Shift+INSERT".</summary>
        public string ShortcutText { get; set; }
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// This stub raises Action whenever the host calls it, without looking at Enabled or
        /// ShortcutText, while Add-in Express raises it only for the shortcut's keys and only while
        /// the shortcut is enabled.
        /// </summary>
        internal void RaiseAction() => ADXAddinModule.Guard(() => Action?.Invoke(this));
    }
}
