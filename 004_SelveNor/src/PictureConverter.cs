using System.Drawing;
using stdole;

namespace SelveNor
{
    /// <summary>
    /// Turns an image into the picture object a ribbon callback returns; the picture holds its own copy, so the
    /// caller may dispose the image.
    /// </summary>
    internal static class PictureConverter
    {
        public static IPictureDisp ImageToPictureDisp(Image image)
        {
            return image == null ? null : new StdPicture(new Bitmap(image));
        }
    }
}
