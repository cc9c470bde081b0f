namespace SelveNor.WinUI.Skins
{
    /// <summary>
    /// Indicating canditates that can receive focus.
    /// </summary>
    public interface ISkinEditor
    {
        /// <summary>
        /// Sets focus to the item.
        /// </summary>
        void Focus();
    }
}
