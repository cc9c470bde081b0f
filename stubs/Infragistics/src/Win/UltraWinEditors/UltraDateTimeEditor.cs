// Stand-in for Infragistics.Win.UltraWinEditors.UltraDateTimeEditor (Infragistics, commercial): a date editor over
// a WinForms DateTimePicker. When Nullable, a null Value shows the picker's check box cleared.
using System;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinEditors
{
    public class UltraDateTimeEditor : UltraWinEditorBase
    {
        private readonly DateTimePicker picker;

        public UltraDateTimeEditor()
            : this(new DateTimePicker { Format = DateTimePickerFormat.Short })
        {
        }

        private UltraDateTimeEditor(DateTimePicker picker)
            : base(picker)
        {
            this.picker = picker;
            Nullable = true;
            picker.ValueChanged += (s, e) => OnValueChanged(e);
        }

        protected override System.Drawing.Size DefaultSize
        {
            get { return new System.Drawing.Size(121, 21); }
        }

        public bool Nullable { get; set; }

        public DateTime DateTime
        {
            get { return picker.Value; }
            set { picker.Value = value; }
        }

        /// <summary>The date, or null while a nullable editor holds none.</summary>
        public object Value
        {
            get { return picker.ShowCheckBox && !picker.Checked ? null : (object)picker.Value; }
            set
            {
                if (value == null || value is DBNull)
                {
                    if (Nullable)
                    {
                        picker.ShowCheckBox = true;
                        picker.Checked = false;
                    }
                    return;
                }
                if (picker.ShowCheckBox)
                    picker.Checked = true;
                picker.Value = Convert.ToDateTime(value);
            }
        }

        public bool IsDateValid
        {
            get { return Value != null; }
        }

        public DateTime MinDate
        {
            get { return picker.MinDate; }
            set { picker.MinDate = value; }
        }

        public DateTime MaxDate
        {
            get { return picker.MaxDate; }
            set { picker.MaxDate = value; }
        }
    }
}
