using System;
using System.Windows.Forms;
using SelveNor.Localization;

namespace SelveNor.WinUI
{
    /// <summary>
    /// Localizations for one control while its resources are (re)applied: ControlLocalization reads
    /// the control's own resources, AssemblyLocalization the resource class of its assembly. The
    /// control's layout is suspended until Dispose.
    /// </summary>
    public sealed class ControlLocalizationHelper : IDisposable
    {
        private readonly Control _control;

        public ControlLocalizationHelper(Control control, ILocalization controlLocalization, ILocalization assemblyLocalization)
        {
            _control = control;
            ControlLocalization = controlLocalization;
            AssemblyLocalization = assemblyLocalization;
            _control.SuspendLayout();
        }

        public ILocalization ControlLocalization { get; }

        public ILocalization AssemblyLocalization { get; }

        public void Dispose()
        {
            _control.ResumeLayout(true);
        }
    }
}
