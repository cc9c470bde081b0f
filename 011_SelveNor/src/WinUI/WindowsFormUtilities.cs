using System;
using System.Drawing;
using System.Windows.Forms;
using SelveNor.Localization;

namespace SelveNor.WinUI
{
    /// <summary>
    /// DPI and localization helpers shared by the forms and skins.
    /// </summary>
    public static class WindowsFormUtilities
    {
        /// <summary>
        /// Scales a control laid out at 96 DPI to the screen's DPI. Containers that scale
        /// themselves (AutoScaleMode other than None) are left to Windows Forms.
        /// </summary>
        public static void FixDpi(Control control)
        {
            var container = control as ContainerControl;
            if (container != null && container.AutoScaleMode != AutoScaleMode.None)
                return;

            using (Graphics graphics = control.CreateGraphics())
            {
                if (graphics.DpiX != 96.0F || graphics.DpiY != 96.0F)
                    control.Scale(new SizeF(graphics.DpiX / 96.0F, graphics.DpiY / 96.0F));
            }
        }

        /// <summary>
        /// The control's texts come from its own resources; resourceType names the resource class
        /// of the control's assembly.
        /// </summary>
        public static ControlLocalizationHelper Localize(Control control, Type resourceType)
        {
            var factory = LocalizationFactory.Instance;
            return new ControlLocalizationHelper(control, factory.GetLocalization(control.GetType()), factory.GetLocalization(resourceType));
        }
    }
}
