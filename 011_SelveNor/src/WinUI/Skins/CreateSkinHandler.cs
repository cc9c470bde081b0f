namespace SelveNor.WinUI.Skins
{
    /// <summary>Create a new instance of the skin component.</summary>
    /// <typeparam name="T">Return value.</typeparam>
    /// <typeparam name="TC">Source Control.</typeparam>
    /// <typeparam name="TX">Container.</typeparam>
    /// <param name="source">The original control to skin.</param>
    /// <param name="container">The container on which this control resides.</param>
    /// <returns>A new instance of the skin control (wrapped).</returns>
    public delegate T CreateSkinHandler<T, TC, TX>(TC source, TX container);
}
