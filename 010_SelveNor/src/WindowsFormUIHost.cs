/*
 * Hosts one control of type T inside a form, both built by factory delegates given to the
 * constructor. The control is built on first use and reused until disposed. The form is built on
 * the first ShowUI and again after the previous one is disposed. ShowUI sizes, positions and shows
 * a new form, modally or not, or brings an existing form forward, and returns its window handle.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using SelveNor;
using SelveNor.Wcf;

namespace SelveNor
{
    /// <summary>
    /// This host wraps any UI element in a resizable form.
    /// </summary>
    internal sealed class WindowsFormUIHost<T> : IWindowsFormUIHost
        where T : System.Windows.Forms.Control
    {
        /// <summary>
        /// The control is created lazily and reused until it is disposed; the form is recreated whenever the
        /// previous one has been disposed.
        /// </summary>
        private readonly Func<T> _controlConstructor;
        private readonly Func<Form> _createForm;
        private T visualElement;

        public WindowsFormUIHost(Func<Form> createForm, Func<T> controlConstructor)
        {
            _createForm = createForm;
            _controlConstructor = controlConstructor;
        }

        /// <summary>
        /// Returns the cached control, or builds a new one when none exists yet or the cached one
        /// was disposed, for example together with its form.
        /// </summary>
        private T EnsureVisualElement()
        {
            return visualElement != null && !visualElement.IsDisposed ? visualElement : (visualElement = _controlConstructor());
        }

        public object OptionHost
        {
            get { return EnsureVisualElement(); }
        }

        public Form Form
        {
            get;
            private set;
        }

        /// <summary>
        /// The control is a child of the form after ShowUI, so disposing the form may already
        /// dispose it; the IsDisposed check covers that.
        /// </summary>
        public void Dispose()
        {
            if (Form != null && !Form.IsDisposed)
            {
                Form.Dispose();
            }

            if (visualElement != null && !visualElement.IsDisposed)
            {
                visualElement.Dispose();
            }
        }

        /// <summary>
        /// A form shown modelessly is disposed by Close, so the next ShowUI builds a new one.
        /// </summary>
        public void HideUI()
        {
            if (Form != null && !Form.IsDisposed)
            {
                Form.Close();
            }
        }

        public NativeWindowInfo ShowUI(UIHostParameters parameters)
        {
            if (Form != null && Form.IsDisposed)
                Form = null;

            if (Form == null)
            {
                Form = _createForm();
                var control = EnsureVisualElement();

                // make it a bit bigger than the control
                Form.Size = new Size(control.Size.Width + 20, control.Size.Height + 20);
                control.Dock = DockStyle.Fill;
                Form.Controls.Add(control);

                if (parameters == null)
                {
                    parameters = new UIHostParameters(){IsModal = true};
                }

                var parent = UiHelperWinFormBase.UnwrapWcfWindowInfo(parameters.ParentWindow);

                if (parameters.ScreenCoordinates.IsEmpty)
                {
                    // position at the center of parent:
                    if (NativeMethods.GetWindowRect(new System.Runtime.InteropServices.HandleRef(parent, parent.Handle), out var rct))
                    {
                        Form.StartPosition = FormStartPosition.Manual;
                        // Centers the form on the parent's rectangle: with Left 100, Width 800 and
                        // a form 400 wide, X = 100 + (800 - 400) / 2 = 300, and Y is found the
                        // same way.
                        Form.Location = new Point(rct.Left + (rct.Width - Form.Width) / 2, rct.Top + (rct.Height - Form.Height) / 2);
                    }
                    else
                    {
                        // Let WinForms figure out where to put the form
                        Form.StartPosition = FormStartPosition.CenterParent;
                    }
                }
                else
                {
                    // a specific location was specified: use the specified coordinates
                    Form.StartPosition = FormStartPosition.Manual;
                    Form.Location = new Point(parameters.ScreenCoordinates.X, parameters.ScreenCoordinates.Y);
                }

                if (parameters.IsModal)
                {
                    // ShowDialog blocks until the form closes, so in modal use the handle below is
                    // read only after that.
                    Form.ShowDialog(parent);
                }
                else
                {
                    Form.Show(parent);
                }
            }
            else
            {
                // An existing form is reshown if hidden and brought to the front; the parameters
                // are ignored in this case.
                if (!Form.Visible)
                    Form.Show();
                // bring to foreground
                Form.BringToFront();
            }

            return new NativeWindowInfo() { Handle = Form.Handle.ToInt64() };
        }
    }
}
