namespace SelveNor.WinUI.Skins
{
    /// <summary>Defines a skin that contains a list of custom formatted items.</summary>
    public interface ISkinListSelector : ISkinElement, ISkinAction
    {
        /// <summary>Adds items to the list.</summary>
        /// <param name="items">A number of items.</param>
        void SetItems(string[] items);

        /// <summary>Gets or sets the index of the selected item.</summary>
        /// <value>The index of the selected item.</value>
        int SelectedIndex { get; set; }

        /// <summary>Gets the max index.</summary>
        /// <value>The max index.</value>
        int MaxIndex { get; }
    }
}
