using System;
using System.Drawing;

namespace SelveNor.WinUI.Skins
{
    /// <summary>
    /// Defines a skin for a list of items, each carrying a caller object, of which several can be
    /// selected; a change of selection fires the action.
    /// </summary>
    public interface ISkinMultipleSelector : ISkinElement, ISkinAction
    {
        /// <summary>Selects every item.</summary>
        void SelectAll();

        /// <summary>Gets the objects of the selected items.</summary>
        object[] GetSelectedItems();

        /// <summary>Gets the objects of all items.</summary>
        object[] GetItems();

        /// <summary>Adds an item for the object.</summary>
        void AddItem(string text, string toolTip, object item, Func<Image> createImage);

        /// <summary>Updates the text and tooltip of the object's items, adding one if asked.</summary>
        /// <returns>True if anything changed.</returns>
        bool UpdateItem(object item, string setText, string setTooltip, bool autoAdd, Func<Image> createImage);

        /// <summary>Removes the object's items.</summary>
        void RemoveItem(object item);

        /// <summary>Selects or deselects the object's items.</summary>
        void SetSelected(object item, bool selected);

        /// <summary>Gets whether the object's item is selected; null if it has none.</summary>
        bool? IsSelected(object item);

        /// <summary>Removes all items.</summary>
        void ClearItems();

        /// <summary>Gets or sets whether ItemCustomDraw is raised while drawing.</summary>
        bool EnableCustomDraw { get; set; }

        /// <summary>Raised while an item is drawn, with the item's object.</summary>
        event EventHandler<ItemDrawEventArgs> ItemCustomDraw;
    }
}
