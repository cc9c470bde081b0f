/*
 * Kinds of ribbon gallery, with Unknown as the zero default.
 */
namespace SelveNor.OfficeRibbon
{
    enum JaldeTroGalleryType
    {
        Unknown = 0,
        SecuritySelector = 1,
        ManualOverrideAttachAll = 2
    }
}
