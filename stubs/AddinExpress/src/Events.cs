// Stand-in for Add-in Express: event delegates, event arguments and the ribbon callback interfaces 004 uses.
using System;
using System.ComponentModel;

namespace AddinExpress.MSO
{
    /// <summary>The control a ribbon callback is about, and the window (Inspector or Explorer) it was used in.</summary>
    public interface IRibbonControl
    {
        /// <summary>
        /// Office's IRibbonControl also has a Tag property; this stub gives a callback only Id and
        /// Context, so no tag can reach a handler.
        /// </summary>
        string Id { get; }
        object Context { get; }
    }

    /// <summary>
    /// Office's IRibbonUI also has calls such as InvalidateControlMso and ActivateTab; this stub
    /// offers only Invalidate and InvalidateControl.
    /// </summary>
    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public class ADXRibbonControlContext : IRibbonControl
    {
        public ADXRibbonControlContext(string id, object context)
        {
            Id = id;
            Context = context;
        }

        public string Id { get; }
        public object Context { get; }
    }

    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
    public delegate void ADXError_EventHandler(ADXErrorEventArgs e);
    public delegate void ADXRibbonBeforeCreate_EventHandler(object sender, string ribbonId);
    public delegate void ADXRibbonBeforeLoad_EventHandler(object sender, ADXRibbonBeforeLoadEventArgs e);
    public delegate void ADXRibbonLoaded_EventHandler(object sender, IRibbonUI ribbon);
    public delegate void ADXOlItemSend_EventHandler(object sender, ADXOlItemSendEventArgs e);
    public delegate void ADXOlInspector_EventHandler(object sender, object inspector, string folderName);
    public delegate void ADXOlExplorer_EventHandler(object sender, object explorer);
    public delegate void ADXOlSyncObjectEnd_EventHandler(object sender, object syncObject);
    public delegate void ADXOlExplorerInlineResponseEx_EventHandler(object sender, object itemObject, object sourceObject);
    public delegate void ADXOlExplorerInlineResponseCloseEx_EventHandler(object sender, object sourceObject);
    public delegate void ADXAction_EventHandler(object sender);
    public delegate void ADXRibbonCommand_EventHandler(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e);
    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);
    public delegate void ADXRibbonOnActionSelected_EventHandler(object sender, IRibbonControl control, string selectedId, int selectedIndex);
    public delegate void ADXRibbonPropertyChanging_EventHandler(object sender, ADXRibbonPropertyChangingEventArgs e);
    public delegate void ADXRibbonItemPropertyChanging_EventHandler(object sender, ADXRibbonItemPropertyChangingEventArgs e);

    public class ADXCancelEventArgs : CancelEventArgs { }

    public class ADXErrorEventArgs : EventArgs
    {
        public ADXErrorEventArgs(Exception error)
        {
            ADXError = error;
        }

        public Exception ADXError { get; }
        public bool Handled { get; set; }
    }

    public class ADXRibbonBeforeLoadEventArgs : EventArgs
    {
        public ADXRibbonBeforeLoadEventArgs(string ribbonId, string xml)
        {
            RibbonId = ribbonId;
            Xml = xml;
        }

        public string RibbonId { get; }
        public string Xml { get; set; }
    }

    public class ADXOlItemSendEventArgs : EventArgs
    {
        public ADXOlItemSendEventArgs(object item)
        {
            Item = item;
        }

        public object Item { get; }
        public bool Cancel { get; set; }
    }

    /// <summary>Office asks for a property; Value starts as the control's own and a handler may answer another.</summary>
    public class ADXRibbonPropertyChangingEventArgs : EventArgs
    {
        public ADXRibbonPropertyChangingEventArgs(ADXRibbonControlPropertyType propertyType, object value, object context)
        {
            PropertyType = propertyType;
            Value = value;
            Context = context;
        }

        public ADXRibbonControlPropertyType PropertyType { get; }
        public object Value { get; set; }
        public object Context { get; }
    }

    public class ADXRibbonItemPropertyChangingEventArgs : ADXRibbonPropertyChangingEventArgs
    {
        public ADXRibbonItemPropertyChangingEventArgs(ADXRibbonControlPropertyType propertyType, int index, object value, object context)
            : base(propertyType, value, context)
        {
            Index = index;
        }

        public int Index { get; }
    }
}
