using System.Drawing;

namespace SelveNor
{
    /// <summary>
    /// Builds an image object from the bytes of an image file.
    /// </summary>
    public static class ImageUtilities
    {
        public static object GetImageAsObject(byte[] data, ImageType imageType)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            switch (imageType)
            {
                case ImageType.Icon:
                    using (var stream = new MemoryStream(data))
                    {
                        return new Icon(stream);
                    }
                case ImageType.BitmapImage:
                    using (var stream = new MemoryStream(data))
                    {
                        // the Bitmap copy does not depend on the stream, which is closed here
                        using (var image = Image.FromStream(stream))
                        {
                            return new Bitmap(image);
                        }
                    }
                default:
                    throw new ArgumentOutOfRangeException(nameof(imageType), imageType, null);
            }
        }
    }
}
