// Stand-in for Infragistics.Win.UltraWinProgressBar.UltraProgressBar (Infragistics, commercial): a WinForms
// ProgressBar with its Text shown beside the bar while TextVisible is set.
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinProgressBar
{
    public class UltraProgressBar : UltraControlBase
    {
        private readonly ProgressBar bar;
        private readonly Label label = new Label { Dock = DockStyle.Right, AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Visible = false };

        public UltraProgressBar()
            : this(new ProgressBar())
        {
        }

        private UltraProgressBar(ProgressBar bar)
            : base(bar)
        {
            this.bar = bar;
            Controls.Add(label);
        }

        protected override System.Drawing.Size DefaultSize
        {
            get { return new System.Drawing.Size(100, 23); }
        }

        public int Minimum
        {
            get { return bar.Minimum; }
            set { bar.Minimum = value; }
        }

        public int Maximum
        {
            get { return bar.Maximum; }
            set { bar.Maximum = value; }
        }

        public int Value
        {
            get { return bar.Value; }
            set { bar.Value = value; }
        }

        private bool textVisible;

        public bool TextVisible
        {
            get { return textVisible; }
            set { textVisible = value; label.Visible = value; }
        }

        public override string Text
        {
            get { return base.Text; }
            set { base.Text = value; label.Text = value; }
        }
    }
}
