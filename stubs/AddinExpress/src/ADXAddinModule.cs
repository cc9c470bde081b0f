// Stand-in for Add-in Express's ADXAddinModule, the add-in's entry object that Office loads. The host stand-in
// plays Office: ConnectToHost(application) hands it the (stand-in) Outlook, then RaiseAddinInitialize,
// LoadRibbon(ribbonId) for each ribbon Office shows, RaiseAddinStartupComplete, and at the end
// RaiseAddinBeginShutdown / RaiseAddinFinalize. FindRibbonControl, ExecuteRibbonCommand and PressShortcut reach the
// components. An exception from an add-in handler goes to OnError; unless handled there it reaches the host.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO
{
    public class ADXAddinModule : Component
    {
        private static readonly HashSet<Type> registered = new HashSet<Type>();
        private IRibbonUI ribbonUI;

        public ADXAddinModule()
        {
            CurrentInstance = this;
        }

        public static ADXAddinModule CurrentInstance { get; private set; }

        public event ADXEvents_EventHandler AddinInitialize;
        public event ADXEvents_EventHandler AddinStartupComplete;
        public event ADXEvents_EventHandler AddinBeginShutdown;
        public event ADXEvents_EventHandler AddinFinalize;
        public event ADXError_EventHandler OnError;
        public event ADXRibbonBeforeCreate_EventHandler OnRibbonBeforeCreate;
        public event ADXRibbonBeforeLoad_EventHandler OnRibbonBeforeLoad;
        public event ADXRibbonLoaded_EventHandler OnRibbonLoaded;

        public object HostApplication { get; private set; }
        public int HostMajorVersion { get; private set; }
        public ADXOfficeHostApp HostType { get; private set; }
        public ADXOfficeHostApp SupportedApps { get; set; }
        public bool HandleShortcuts { get; set; }
        public bool UnmanagedHooks { get; set; }
        public bool DisplayAlerts { get; set; }
        public string AddinName { get; set; }
        public string Description { get; set; }
        public OutlookShutdownBehavior OutlookShutdownBehavior { get; set; }

        /// <summary>The ribbon markup each ribbon id was finally loaded with.</summary>
        public Dictionary<string, string> LoadedRibbons { get; } = new Dictionary<string, string>();

        /// <summary>Registers the add-in type with Office (here: remembered for IsRegistered).</summary>
        public static void ADXRegister(Type t) => registered.Add(t);

        public static void ADXUnregister(Type t) => registered.Remove(t);

        public static bool IsRegistered(Type t) => registered.Contains(t);

        public virtual IContainer GetContainer() => null;

        /// <summary>
        /// An empty body in this stub; the Add-in Express method removes the add-in's command bar
        /// controls from the host application.
        /// </summary>
        public virtual void UninstallControls()
        {
        }

        /// <summary>The native window the host shows for an Inspector or Explorer, or zero.</summary>
        public IntPtr GetOutlookWindowHandle(object window)
        {
            return (window as Microsoft.Office.Interop.Outlook.Inspector)?.WindowHandle ?? (window as Explorer)?.WindowHandle ?? IntPtr.Zero;
        }

        private IEnumerable<IComponent> Components => GetContainer()?.Components.Cast<IComponent>() ?? new IComponent[0];

        /// <summary>Host side: Office loads the add-in into this application.</summary>
        public void ConnectToHost(object hostApplication)
        {
            HostApplication = hostApplication;
            if (hostApplication is Application outlook)
            {
                HostType = ADXOfficeHostApp.ohaOutlook;
                HostMajorVersion = int.Parse(outlook.Version.Split('.')[0]);
                foreach (var appEvents in Components.OfType<ADXOutlookAppEvents>())
                {
                    appEvents.Connect(outlook);
                }
            }
        }

        public void RaiseAddinInitialize() => Guard(() => AddinInitialize?.Invoke(this, EventArgs.Empty));

        public void RaiseAddinStartupComplete() => Guard(() => AddinStartupComplete?.Invoke(this, EventArgs.Empty));

        public void RaiseAddinBeginShutdown() => Guard(() => AddinBeginShutdown?.Invoke(this, EventArgs.Empty));

        public void RaiseAddinFinalize() => Guard(() => AddinFinalize?.Invoke(this, EventArgs.Empty));

        /// <summary>
        /// Host side: Office asks for the ribbon of ribbonId (e.g. "Microsoft.Outlook.Mail.Compose"). Raises
        /// OnRibbonBeforeCreate, builds the markup of the tabs and commands on that ribbon, lets OnRibbonBeforeLoad
        /// change it, raises OnRibbonLoaded and returns the markup.
        /// </summary>
        public string LoadRibbon(string ribbonId)
        {
            Guard(() => OnRibbonBeforeCreate?.Invoke(this, ribbonId));
            var e = new ADXRibbonBeforeLoadEventArgs(ribbonId, RibbonXml.Build(ribbonId, Components));
            Guard(() => OnRibbonBeforeLoad?.Invoke(this, e));
            LoadedRibbons[ribbonId] = e.Xml;
            ribbonUI = ribbonUI ?? new RibbonUI(this);
            Guard(() => OnRibbonLoaded?.Invoke(this, ribbonUI));
            return e.Xml;
        }

        public ADXRibbonCustomControl FindRibbonControl(string id)
        {
            return Components.OfType<ADXRibbonCustomControl>().FirstOrDefault(c => c.Id == id);
        }

        /// <summary>Host side: the user runs built-in command idMso; true when the add-in cancelled the built-in.</summary>
        public bool ExecuteRibbonCommand(string idMso, object context)
        {
            var cancelled = false;
            foreach (var command in Components.OfType<ADXRibbonCommand>().Where(c => c.IdMso == idMso && c.Enabled).ToList())
            {
                cancelled |= command.Execute(context);
            }
            return cancelled;
        }

        /// <summary>Host side: the user presses keys (e.g. "Ctrl+V"); true when an add-in shortcut took them.</summary>
        public bool PressShortcut(string shortcutText)
        {
            var shortcut = Components.OfType<ADXKeyboardShortcut>().FirstOrDefault(
                s => s.Enabled && string.Equals(s.ShortcutText?.Replace(" ", ""), shortcutText.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
            if (!HandleShortcuts || shortcut == null)
            {
                return false;
            }
            shortcut.RaiseAction();
            return true;
        }

        internal static void Guard(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception ex) when (CurrentInstance?.Handled(ex) == true)
            {
            }
        }

        private bool Handled(Exception ex)
        {
            var e = new ADXErrorEventArgs(ex);
            OnError?.Invoke(e);
            return e.Handled;
        }

        private sealed class RibbonUI : IRibbonUI
        {
            private readonly ADXAddinModule module;

            public RibbonUI(ADXAddinModule module)
            {
                this.module = module;
            }

            public void Invalidate()
            {
                foreach (var tab in module.Components.OfType<ADXRibbonTab>())
                {
                    tab.Invalidate();
                }
            }

            public void InvalidateControl(string ControlID) => module.FindRibbonControl(ControlID)?.Invalidate();
        }
    }

    /// <summary>The customUI markup of one ribbon, built from the components as Add-in Express does.</summary>
    internal static class RibbonXml
    {
        private static readonly XNamespace Ns = "http://schemas.microsoft.com/office/2009/07/customui";

        private static readonly Dictionary<string, ADXRibbons> Ribbons = new Dictionary<string, ADXRibbons>
        {
            { "Microsoft.Outlook.Mail.Compose", ADXRibbons.msrOutlookMailCompose },
            { "Microsoft.Outlook.MeetingRequest.Send", ADXRibbons.msrOutlookMeetingRequestSend },
            { "Microsoft.Outlook.Appointment", ADXRibbons.msrOutlookAppointment },
            { "Microsoft.Outlook.Explorer", ADXRibbons.msrOutlookExplorer },
            { "Microsoft.Outlook.Response.Compose", ADXRibbons.msrOutlookResponseCompose },
        };

        public static string Build(string ribbonId, IEnumerable<IComponent> components)
        {
            Ribbons.TryGetValue(ribbonId, out var ribbon);
            var list = components.ToList();
            var commands = list.OfType<ADXRibbonCommand>().Where(c => (c.Ribbons & ribbon) != 0)
                               .Select(c => new XElement(Ns + "command", new XAttribute("idMso", c.IdMso)));
            var tabs = list.OfType<ADXRibbonTab>().Where(t => (t.Ribbons & ribbon) != 0).ToList();
            var contextual = tabs.Where(t => !string.IsNullOrEmpty(t.Context)).GroupBy(t => t.Context.Substring(t.Context.IndexOf('.') + 1))
                                 .Select(g => new XElement(Ns + "tabSet", new XAttribute("idMso", g.Key), g.Select(t => Element(t, ribbon))));
            var root = new XElement(Ns + "customUI",
                new XElement(Ns + "commands", commands),
                new XElement(Ns + "ribbon",
                    new XElement(Ns + "tabs", tabs.Where(t => string.IsNullOrEmpty(t.Context)).Select(t => Element(t, ribbon))),
                    new XElement(Ns + "contextualTabs", contextual)));
            root.Descendants().Where(x => !x.HasElements && !x.HasAttributes).Remove();
            return root.ToString(SaveOptions.DisableFormatting);
        }

        private static XElement Element(ADXRibbonCustomControl control, ADXRibbons ribbon)
        {
            var name = char.ToLowerInvariant(control.GetType().Name[9]) + control.GetType().Name.Substring(10);
            var x = new XElement(Ns + name);
            Attribute(x, string.IsNullOrEmpty(control.IdMso) ? "id" : "idMso", string.IsNullOrEmpty(control.IdMso) ? control.Id : control.IdMso);
            Attribute(x, "label", control.Caption);
            Attribute(x, "screentip", control.ScreenTip);
            Attribute(x, "supertip", control.SuperTip);
            Attribute(x, "imageMso", control.ImageMso);
            Attribute(x, "insertAfterMso", (control as ADXRibbonTab)?.InsertAfterIdMso ?? (control as ADXRibbonGroup)?.InsertAfterIdMso);
            Attribute(x, "insertBeforeMso", (control as ADXRibbonGroup)?.InsertBeforeIdMso);
            Attribute(x, "visible", control.Visible ? null : "false");
            Attribute(x, "enabled", control.Enabled ? null : "false");
            Attribute(x, "size", control.Size == ADXRibbonXControlSize.Large && !(control is ADXRibbonGroup || control is ADXRibbonTab) ? "large" : null);
            foreach (var item in (IEnumerable<ADXRibbonCustomControl>)control.Items ?? new ADXRibbonCustomControl[0])
            {
                x.Add(Element(item, ribbon));
            }
            // A group lists only the controls on this ribbon; its dialog launcher goes last, holding a button.
            var children = ((IEnumerable<ADXRibbonCustomControl>)control.Controls ?? new ADXRibbonCustomControl[0])
                           .Where(c => !(c is ADXRibbonGroup) || (c.Ribbons & ribbon) != 0)
                           .OrderBy(c => c is ADXRibbonDialogBoxLauncher);
            foreach (var child in children)
            {
                var element = Element(child, ribbon);
                if (child is ADXRibbonDialogBoxLauncher)
                {
                    element = new XElement(Ns + "dialogBoxLauncher", new XElement(Ns + "button", element.Attributes()));
                }
                x.Add(element);
            }
            return x;
        }

        private static void Attribute(XElement x, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                x.SetAttributeValue(name, value);
            }
        }
    }
}
