// Stand-in for Infragistics.Win.Appearance (Infragistics, commercial): the image and its alignment that a control
// or a list item shows. Image is an Image, or an index or key into the owner's ImageList.
using System.Drawing;
using System.Windows.Forms;
using Infragistics.Shared;

namespace Infragistics.Win
{
    public class Appearance : SubObjectBase
    {
        private object image;
        private HAlign imageHAlign;
        private VAlign imageVAlign;
        private ImageBackgroundStyle imageBackgroundStyle;

        public object Image
        {
            get { return image; }
            set { image = value; NotifyPropChange(); }
        }

        public HAlign ImageHAlign
        {
            get { return imageHAlign; }
            set { imageHAlign = value; NotifyPropChange(); }
        }

        public VAlign ImageVAlign
        {
            get { return imageVAlign; }
            set { imageVAlign = value; NotifyPropChange(); }
        }

        public ImageBackgroundStyle ImageBackgroundStyle
        {
            get { return imageBackgroundStyle; }
            set { imageBackgroundStyle = value; NotifyPropChange(); }
        }

        /// <summary>The image to draw: Image itself, or the entry of the list that an int index or a string key names.</summary>
        internal Image ResolveImage(ImageList list)
        {
            var direct = image as Image;
            if (direct != null || list == null)
                return direct;
            if (image is int && (int)image >= 0 && (int)image < list.Images.Count)
                return list.Images[(int)image];
            var key = image as string;
            return key != null && list.Images.ContainsKey(key) ? list.Images[key] : null;
        }
    }
}
