namespace SelveNor.ItemContainers
{
    /// <summary>
    /// GetWordEditor and GetCurrentItem return raw COM objects typed as object.
    /// </summary>
    interface IOutlookItemContext
    {
        object GetWordEditor();

        object GetCurrentItem();

        /// <summary>
        /// Gets the current window or inspector.
        /// </summary>
        /// <returns>An Explorer or Inspector COM object</returns>
        IOutlookWindowContext WindowContext { get; }
    }
}
