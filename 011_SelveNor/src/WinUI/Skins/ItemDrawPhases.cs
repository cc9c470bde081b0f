namespace SelveNor.WinUI.Skins
{
    /// <summary>
    /// Phases combine as bits, for example 3 means Border and Background.
    /// </summary>
    [System.Flags]
    public enum ItemDrawPhases
    {
        /// <summary>No action should by taken.</summary>
        None = 0,

        /// <summary>Item has just been redrawn.</summary>
        Border = 1,

        /// <summary>Background has just been drawn.</summary>
        Background = 2,

        // The phases as the skins (012) name them: after the item was drawn, after its back colour
        // was set, and before its focus rectangle is drawn.
        AfterDraw = Border,
        AfterSetBackColor = Background,
        BeforeFocus = 4
    }
}
