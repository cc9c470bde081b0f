// Stand-in for Infragistics.Win.UltraWinEditors.UltraComboEditor (Infragistics, commercial): a drop-down list
// over a WinForms ComboBox; a change of the selected item raises ValueChanged.
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinEditors
{
    public class UltraComboEditor : UltraWinEditorBase
    {
        private readonly ComboBox combo;
        private DropDownStyle dropDownStyle;
        private int dropDownListWidth;

        public UltraComboEditor()
            : this(new ComboBox())
        {
        }

        private UltraComboEditor(ComboBox combo)
            : base(combo)
        {
            this.combo = combo;
            combo.SelectedIndexChanged += (s, e) => OnValueChanged(e);
        }

        protected override System.Drawing.Size DefaultSize
        {
            get { return new System.Drawing.Size(121, 21); }
        }

        public ComboBox.ObjectCollection Items
        {
            get { return combo.Items; }
        }

        public int SelectedIndex
        {
            get { return combo.SelectedIndex; }
            set { combo.SelectedIndex = value; }
        }

        public DropDownStyle DropDownStyle
        {
            get { return dropDownStyle; }
            set
            {
                dropDownStyle = value;
                combo.DropDownStyle = value == DropDownStyle.DropDownList ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
            }
        }

        /// <summary>Width of the dropped-down list; 0 or less keeps the width of the editor.</summary>
        public int DropDownListWidth
        {
            get { return dropDownListWidth; }
            set
            {
                dropDownListWidth = value;
                combo.DropDownWidth = value > 0 ? value : combo.Width;
            }
        }
    }
}
