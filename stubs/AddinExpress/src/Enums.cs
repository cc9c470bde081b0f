// Stand-in for Add-in Express: the enums and enum members 004 uses.
using System;

namespace AddinExpress.MSO
{
    public enum ADXOfficeHostApp
    {
        ohaOutlook = 4,
    }

    public enum OutlookShutdownBehavior
    {
        WaitForShutdown,
        DoShutdown,
    }

    /// <summary>The Office ribbons a control appears on (flags; a group may list many by a combined value).</summary>
    [Flags]
    public enum ADXRibbons : long
    {
        msrOutlookMailCompose = 0x2,
        msrOutlookMeetingRequestSend = 0x8,
        msrOutlookAppointment = 0x10,
        msrOutlookExplorer = 0x1000000000,
        msrOutlookResponseCompose = 0x2000000000,
    }

    public enum ADXRibbonXControlSize
    {
        Regular,
        Large,
    }

    public enum ADXRibbonXItemSize
    {
        Normal,
        Large,
    }

    public enum ADXRibbonXBoxStyle
    {
        Horizontal,
        Vertical,
    }

    /// <summary>
    /// The property a ribbon callback asks for. The "pt" names are the older spelling of the same values; an item's
    /// label is asked as Caption (ItemCaption, ptItemListIndex).
    /// </summary>
    public enum ADXRibbonControlPropertyType
    {
        Visible,
        Caption,
        Enabled,
        ItemCount,
        SelectedItemIndex,
        Image,
        ItemImage,
        ScreenTip,
        SuperTip,
        Pressed,
        ItemCaption = Caption,
        ptVisible = Visible,
        ptVisualText = Caption,
        ptEnabled = Enabled,
        ptItemsCount = ItemCount,
        ptSelectedItemIndex = SelectedItemIndex,
        ptItemListIndex = Caption,
    }
}
