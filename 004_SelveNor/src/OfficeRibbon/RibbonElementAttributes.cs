/*
 * Flag set of ribbon element attributes. Each member is a distinct bit, so values combine with |,
 * and Common is zero.
 */
using System;

namespace SelveNor.OfficeRibbon
{
    [Flags]
    enum RibbonElementAttributes
    {
        Common = 0x0,
        Action = 0x1,
        Label = 0x2,
        Description = 0x4,
        Image = 0x8,
        Visible = 0x10,
        Tips = 0x20,
        Size = 0x40,
        HasItems = 0x80,
        ItemDimensions = 0x100,
        PressedAndAction = 0x200,
        ShowLabel = 0x400
    }
}
