// Stand-in for Infragistics.Win.UltraControlBase (Infragistics, commercial): the base of the Ultra* stand-ins.
// Each is a Control that hosts, docked to fill it, the plain WinForms control it stands for, and passes focus,
// mouse, key, drag and context-menu use of that control on as its own.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win
{
    public abstract class UltraControlBase : Control, ISupportInitialize
    {
        private readonly Control inner;

        protected UltraControlBase(Control inner)
        {
            this.inner = inner;
            inner.Dock = DockStyle.Fill;
            inner.Click += (s, e) => OnClick(e);
            inner.DoubleClick += (s, e) => OnDoubleClick(e);
            inner.MouseDown += (s, e) => OnMouseDown(e);
            inner.MouseUp += (s, e) => OnMouseUp(e);
            inner.KeyDown += (s, e) => OnKeyDown(e);
            inner.KeyUp += (s, e) => OnKeyUp(e);
            inner.DragEnter += (s, e) => OnDragEnter(e);
            inner.DragOver += (s, e) => OnDragOver(e);
            inner.DragDrop += (s, e) => OnDragDrop(e);
            inner.DragLeave += (s, e) => OnDragLeave(e);
            Controls.Add(inner);
        }

        /// <summary>Whether the control draws with the operating system's theme.</summary>
        public DefaultableBoolean UseOsThemes { get; set; }

        public override bool AllowDrop
        {
            get { return base.AllowDrop; }
            set { base.AllowDrop = value; inner.AllowDrop = value; }
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            return inner.GetPreferredSize(proposedSize);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            inner.Focus();
        }

        protected override void OnContextMenuStripChanged(EventArgs e)
        {
            base.OnContextMenuStripChanged(e);
            inner.ContextMenuStrip = ContextMenuStrip;
        }

        public void BeginInit()
        {
            (inner as ISupportInitialize)?.BeginInit();
        }

        public void EndInit()
        {
            (inner as ISupportInitialize)?.EndInit();
        }
    }
}
