// Stand-in for Infragistics.Win.UltraWinEditors.UltraNumericEditor (Infragistics, commercial): a whole-number
// editor over a WinForms NumericUpDown. Value, MinValue and MaxValue are boxed ints; a Nullable editor whose text
// is cleared holds null. The mask and format settings are kept as set.
using System;
using System.Globalization;
using System.Windows.Forms;
using Infragistics.Win.UltraWinMaskedEdit;

namespace Infragistics.Win.UltraWinEditors
{
    public class UltraNumericEditor : UltraWinEditorBase
    {
        private readonly SpinEditor spin;
        private Appearance appearance;

        public UltraNumericEditor()
            : this(new SpinEditor())
        {
        }

        private UltraNumericEditor(SpinEditor spin)
            : base(spin)
        {
            this.spin = spin;
            spin.Minimum = int.MinValue;
            spin.Maximum = int.MaxValue;
            spin.ValueChanged += (s, e) => OnValueChanged(e);
        }

        protected override System.Drawing.Size DefaultSize
        {
            get { return new System.Drawing.Size(120, 21); }
        }

        public object Value
        {
            get { return spin.IsNull ? null : (object)(int)spin.Value; }
            set
            {
                if (value == null || value is DBNull)
                {
                    if (Nullable)
                        spin.SetNull(true);
                    return;
                }
                var number = ToNumber(value);
                if (spin.IsNull && spin.Value == number)
                {
                    spin.SetNull(false);
                }
                else
                {
                    spin.IsNull = false;
                    spin.Value = number;
                }
            }
        }

        public object MinValue
        {
            get { return (int)spin.Minimum; }
            set { spin.Minimum = ToNumber(value); }
        }

        public object MaxValue
        {
            get { return (int)spin.Maximum; }
            set { spin.Maximum = ToNumber(value); }
        }

        public bool Nullable
        {
            get { return spin.Nullable; }
            set { spin.Nullable = value; }
        }

        /// <summary>
        /// The appearance is only stored here and never applied to the spin box, whereas
        /// Infragistics draws the editor with it.
        /// </summary>
        public Appearance Appearance
        {
            get { return appearance ?? (appearance = new Appearance()); }
            set { appearance = value; }
        }

        /// <summary>
        /// None of the format, mask, prompt or spin-button settings below changes display or input
        /// here, as they do in Infragistics.
        /// </summary>
        public string FormatString { get; set; }

        public string MaskInput { get; set; }

        public MaskMode MaskClipMode { get; set; }

        public MaskMode MaskDisplayMode { get; set; }

        public char PromptChar { get; set; }

        public ButtonDisplayStyle SpinButtonDisplayStyle { get; set; }

        private static decimal ToNumber(object value)
        {
            return decimal.Truncate(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A NumericUpDown that can also hold no number, shown as empty text: a nullable editor that the user
        /// empties holds null, and typing a number or spinning gives it one again.
        /// </summary>
        private sealed class SpinEditor : NumericUpDown
        {
            internal bool Nullable;
            internal bool IsNull;

            internal void SetNull(bool value)
            {
                if (IsNull == value)
                    return;
                IsNull = value;
                UpdateEditText();
                OnValueChanged(EventArgs.Empty);
            }

            /// <summary>Takes the user's text as null or as the end of null, before the base control parses it.</summary>
            private void TakeUserText()
            {
                if (!UserEdit)
                    return;
                var empty = Text.Trim().Length == 0;
                if (empty && Nullable)
                {
                    UserEdit = false;
                    if (!IsNull)
                    {
                        IsNull = true;
                        OnValueChanged(EventArgs.Empty);
                    }
                }
                else if (!empty && IsNull)
                {
                    IsNull = false;
                    OnValueChanged(EventArgs.Empty);
                }
            }

            protected override void UpdateEditText()
            {
                TakeUserText();
                if (IsNull)
                {
                    Text = string.Empty;
                    UserEdit = false;
                    return;
                }
                base.UpdateEditText();
            }

            protected override void ValidateEditText()
            {
                TakeUserText();
                if (!IsNull)
                    base.ValidateEditText();
            }

            public override void UpButton()
            {
                TakeUserText();
                SetNull(false);
                base.UpButton();
            }

            public override void DownButton()
            {
                TakeUserText();
                SetNull(false);
                base.DownButton();
            }
        }
    }
}
