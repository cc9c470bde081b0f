// Stand-in for Infragistics.Win.Misc.UltraButton (Infragistics, commercial): a push button over a WinForms Button.
// Appearance.Image (an Image, or an index or key into ImageList) is shown at ImageSize; FlatBorderless and
// UseFlatMode make the button flat.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win.Misc
{
    public class UltraButton : UltraControlBase
    {
        private readonly Button button;
        private Appearance appearance;
        private ImageList imageList;
        private Size imageSize = new Size(16, 16);
        private UIElementButtonStyle buttonStyle;
        private DefaultableBoolean useFlatMode;
        private Image scaledImage;

        public UltraButton()
            : this(new Button())
        {
        }

        private UltraButton(Button button)
            : base(button)
        {
            this.button = button;
            button.UseVisualStyleBackColor = true;
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
        }

        protected override System.Drawing.Size DefaultSize
        {
            get { return new System.Drawing.Size(75, 23); }
        }

        public override string Text
        {
            get { return button.Text; }
            set { base.Text = value; button.Text = value; }
        }

        public Appearance Appearance
        {
            get
            {
                if (appearance == null)
                    Appearance = new Appearance();
                return appearance;
            }
            set
            {
                if (appearance != null)
                    appearance.SubObjectPropChanged -= Appearance_Changed;
                appearance = value;
                if (appearance != null)
                    appearance.SubObjectPropChanged += Appearance_Changed;
                UpdateImage();
            }
        }

        public ImageList ImageList
        {
            get { return imageList; }
            set { imageList = value; UpdateImage(); }
        }

        public Size ImageSize
        {
            get { return imageSize; }
            set { imageSize = value; UpdateImage(); }
        }

        public UIElementButtonStyle ButtonStyle
        {
            get { return buttonStyle; }
            set { buttonStyle = value; UpdateStyle(); }
        }

        public DefaultableBoolean UseFlatMode
        {
            get { return useFlatMode; }
            set { useFlatMode = value; UpdateStyle(); }
        }

        private void Appearance_Changed(object sender, EventArgs e)
        {
            UpdateImage();
        }

        private void UpdateImage()
        {
            var image = appearance == null ? null : appearance.ResolveImage(imageList);
            var old = scaledImage;
            scaledImage = null;
            if (image != null && !imageSize.IsEmpty && image.Size != imageSize)
                image = scaledImage = new Bitmap(image, imageSize);
            button.Image = image;
            // Only ImageHAlign is applied here, and only as centred or left. ImageVAlign and
            // ImageBackgroundStyle are ignored, whereas Infragistics places the image by all of
            // them.
            button.ImageAlign = appearance != null && appearance.ImageHAlign == HAlign.Center ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft;
            old?.Dispose();
        }

        private void UpdateStyle()
        {
            // Only FlatBorderless and UseFlatMode change the look here. Every other button style
            // draws as a standard WinForms button, unlike Infragistics, which draws each style in
            // its own way.
            var borderless = buttonStyle == UIElementButtonStyle.FlatBorderless;
            button.FlatStyle = borderless || useFlatMode == DefaultableBoolean.True ? FlatStyle.Flat : FlatStyle.Standard;
            button.FlatAppearance.BorderSize = borderless ? 0 : 1;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Appearance = null;
            base.Dispose(disposing);
        }
    }
}
