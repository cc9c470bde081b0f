using System;
using System.Linq;
using System.Windows;

namespace SelveNor.ActiveItemProcessing
{
    /// <summary>
    /// Shared by the day and download combos. When CanBeEdited is false, implementations return one
    /// item whose value comes from the settings default. An index passed in must be below
    /// GetItemsCount for the same context, otherwise the indexed lookup throws.
    /// </summary>
    interface IRibbonComboController
    {
        /// <summary>
        /// Maximum number of items in recommended values. Default is 10.
        /// </summary>
        int MaxItemsCount { get; set; }

        /// <summary>
        /// True if the combo box allows modification by the user
        /// </summary>
        bool CanBeEdited { get; }

        /// <summary>
        /// Get the count of items in recommended values for the argument type of context
        /// </summary>
        /// <param name="context">Method/Operation context</param>
        /// <param name="itemContext">Type of item to ensure items for.</param>
        /// <returns>Must return at least 1. (One item)</returns>
        int GetItemsCount(object context, OutlookItemContext itemContext);

        /// <summary>
        /// Get the index of selected item from user preferences.
        /// </summary>
        /// <param name="context">Method/Operation context</param>
        /// <param name="itemContext">Type of item to ensure selected index of.</param>
        int GetSelectedIndex(object context, OutlookItemContext itemContext);

        /// <summary>
        /// Get a recommended numeric valuer by index.
        /// </summary>
        /// <param name="context">Method/Operation context</param>
        /// <param name="itemContext">Type of item to ensure numeric value of.</param>
        /// <param name="index">Index item to ensure for.</param>
        /// <returns>The (integer) value of the item at index.</returns>
        int GetItemValueAtIndex(object context, OutlookItemContext itemContext, int index);

        /// <summary>
        /// Set user preferences by setting an index of selected item, presumably an item from the recommended list.
        /// </summary>
        void SetSelectedIndex(object context, OutlookItemContext itemContext, int selectedIndex);
    }
}
