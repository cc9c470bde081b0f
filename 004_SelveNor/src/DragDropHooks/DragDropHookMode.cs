namespace SelveNor.DragDropHooks
{
    /// <summary>
    /// None is the zero default value.
    /// </summary>
    public enum DragDropHookMode
    {
        None = 0,
        Legacy,
        Outlook2019,
        // Name DragDropHookCache uses for None
        Disabled = None
    }
}
