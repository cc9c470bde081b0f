/*
 * Kinds of sub window a window lookup can target, with Unknown as zero.
 */
namespace SelveNor
{
    enum SubWindowType
    {
        Unknown = 0,
        Root = 1,
        HtmlEditor = 2,
        AttachmentBox = 3,
        OuterFrame = 4
    }
}
