/*
 * Image kinds; FileLocalizationByFolder asks for BitmapImage or Icon.
 */
namespace SelveNor
{
    public enum ImageType
    {
        Unknown,
        Icon,
        BitmapImage
    }
}
