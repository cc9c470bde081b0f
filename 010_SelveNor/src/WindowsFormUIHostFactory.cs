/*
 * Keeps a registry that maps class names to a form factory and a control factory, plus a cache of
 * hosts keyed by parent window handle and class name. PickHost returns the cached host for a pair,
 * drops it when its form was disposed, and builds a new host from the registry when asked.
 * GetAllHosts lists cached hosts, and Dispose disposes and forgets all of them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SelveNor;
using SelveNor.Wcf;

namespace SelveNor
{

    /// <summary>
    /// Contains common utility methods for initializing Windows Forms UI in simple forms.
    /// </summary>
    public sealed class WindowsFormUIHostFactory : IUIHostFactory
    {
        /// <summary>
        /// Key is the parent handle, 0 when no parent is given, plus the class name, so one class
        /// can have a separate host per parent window.
        /// </summary>
        private readonly Dictionary<Tuple<long, string>, IWindowsFormUIHost> openForms = new Dictionary<Tuple<long, string>, IWindowsFormUIHost>();

        public void Dispose()
        {
            foreach (var form in openForms.Values)
            {
                form.Dispose();
            }

            openForms.Clear();
        }

        private readonly Dictionary<string, Tuple<Func<Form>, Func<Control>>> registeredClasses = new Dictionary<string, Tuple<Func<Form>, Func<Control>>>();

        private static Form CreateForm()
        {
            return new Form()
            {
                FormBorderStyle = FormBorderStyle.SizableToolWindow,
                Text = Utils.Messages.ApplicationName,
                ShowInTaskbar = false
            };
        }

        public void RegisterControl(string className, Func<Control> createControl)
        {
            RegisterForm(className, createControl, null);
        }

        public void RegisterForm(string className, Func<Control> createControl, Func<Form> createForm)
        {
            // Registering a name again replaces its entry, but hosts already cached keep the old
            // factories. A null form factory falls back to CreateForm.
            this.registeredClasses[className] = Tuple.Create<Func<Form>, Func<Control>>(createForm ?? CreateForm, createControl);
        }

        public IEnumerable<IUIHost> GetAllHosts(NativeWindowInfo parentWindow)
        {
            // A null parent or handle 0 yields every cached host; otherwise only hosts picked for
            // that handle are returned.
            long handle = parentWindow?.Handle ?? 0;

            foreach (var handleClass in this.openForms)
            {
                if (handle == 0 || handleClass.Key.Item1 == handle)
                    yield return handleClass.Value;
            }
        }

        public IUIHost PickHost(NativeWindowInfo parentWindow, string className, bool autoCreateNew)
        {
            Tuple<long, string> key = Tuple.Create(parentWindow?.Handle ?? 0, className);
            IWindowsFormUIHost stViewer = null;

            if (this.openForms.ContainsKey(key))
            {
                stViewer = this.openForms[key];

                // A host whose form was disposed is dropped so that a new one is built below; with
                // autoCreateNew false, null is returned instead.
                if (stViewer.Form != null && stViewer.Form.IsDisposed)
                {
                    stViewer.Dispose();
                    stViewer = null;
                }
            }

            // if not auto-creating a form, return null
            if (stViewer == null && autoCreateNew)
            {
                if (!this.registeredClasses.ContainsKey(className))
                    throw new InvalidOperationException("Class name not registered: " + className);
                var setup = this.registeredClasses[className];
                stViewer = new WindowsFormUIHost<Control>(setup.Item1, setup.Item2);
                openForms[key] = stViewer;
            }

            return stViewer;
        }
    }
}
