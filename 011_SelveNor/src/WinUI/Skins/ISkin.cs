namespace SelveNor.WinUI.Skins
{
    /// <summary>Represents a skinnable UI component.</summary>
    public interface ISkin
    {
        /// <summary>
        /// Reapplies resources (language) to the skinnable component.
        /// Intended to be called when the global branding filter has changed.  
        /// </summary>
        void ReapplyUiResources();
    }
}
