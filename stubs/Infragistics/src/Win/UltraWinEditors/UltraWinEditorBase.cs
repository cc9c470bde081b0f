// Stand-in for Infragistics.Win.UltraWinEditors.UltraWinEditorBase (Infragistics, commercial): what the editor
// stand-ins share, the display style and the ValueChanged event.
using System;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinEditors
{
    public abstract class UltraWinEditorBase : UltraControlBase
    {
        protected UltraWinEditorBase(Control inner)
            : base(inner)
        {
        }

        public EmbeddableElementDisplayStyle DisplayStyle { get; set; }

        /// <summary>Raised when the value changes, by the user or in code.</summary>
        public event EventHandler ValueChanged;

        protected void OnValueChanged(EventArgs e)
        {
            ValueChanged?.Invoke(this, e);
        }
    }
}
