// Stand-in for the Infragistics.Win enumerations (Infragistics, commercial): only the members the callers name,
// plus the unset value each property starts with.
using System;

namespace Infragistics.Win
{
    public enum DefaultableBoolean
    {
        Default,
        False,
        True
    }

    public enum EmbeddableElementDisplayStyle
    {
        Default,
        Standard,
        StandardAlternate,
        Office2000,
        OfficeXP,
        Office2003,
        Office2007,
        Office2010,
        VisualStudio2005,
        VisualStudio2010
    }

    public enum UIElementButtonStyle
    {
        Default,
        FlatBorderless,
        Office2003Button,
        Office2007Button,
        Office2010Button,
        OfficeXPToolbarButton,
        VS2010Button,
        VisualStudio2005Button
    }

    [Flags]
    public enum DrawPhase
    {
        None = 0,
        AfterDrawElement = 1,
        BeforeDrawFocus = 2
    }

    public enum HAlign
    {
        Default,
        Center
    }

    public enum VAlign
    {
        Default,
        Middle
    }

    public enum ImageBackgroundStyle
    {
        Default,
        Centered
    }

    public enum DropDownStyle
    {
        DropDown,
        DropDownList
    }

    public enum ButtonDisplayStyle
    {
        Always,
        OnMouseEnter
    }
}
