/*
 * Binds an Add-in Express ribbon drop-down to an IRibbonComboController. It answers the ribbon's
 * property queries (item count, enabled state, selected index, item captions, visibility and
 * visual text) and forwards a user's selection to the controller before invalidating the ribbon.
 * Event handlers are attached in the constructor and detached in Dispose, so Dispose must be
 * called before the combo outlives this object. Each handler runs its work inside
 * Utils.ExecuteAndLogError.
 */
using System;
using AddinExpress.MSO;
using SelveNor.OfficeRibbon;
using SelveNor.Windows;

namespace SelveNor.ActiveItemProcessing
{
    internal sealed class AdxRibbonComboController : IDisposable
    {
        private readonly IRibbonComboController _controller;
        private readonly ADXRibbonDropDown _comboBox;
        private readonly Func<int, string> _getCaption;
        private readonly Action _invalidateAction;
        private readonly OutlookItemContext _itemContext;
        private readonly Func<string> _comboCaptionAccessor;
        private readonly Func<object, ADXRibbonPropertyChangingEventArgs, bool> _isHiddenAccessor;

        public AdxRibbonComboController(ADXRibbonDropDown comboBox, IRibbonComboController controller,
            OutlookItemContext itemContext,
            Func<int, string> getCaption,
            Func<object, ADXRibbonPropertyChangingEventArgs, bool> isHiddenAccessor,
            Action invalidateAction,
            Func<string> comboCaptionAccessor)
        {
            _controller = controller;
            _comboBox = comboBox;
            _getCaption = getCaption;
            _invalidateAction = invalidateAction;
            _itemContext = itemContext;
            _comboCaptionAccessor = comboCaptionAccessor;
            _isHiddenAccessor = isHiddenAccessor;
            comboBox.ItemPropertyChanging += combo_ItemPropertyChanging;
            comboBox.PropertyChanging += combo_PropertyChanging;
            comboBox.OnAction += combo_OnAction;
            // The controller's maximum item count comes from the number of items defined on the
            // ribbon drop-down.
            controller.MaxItemsCount = comboBox.Items.Count;
        }

        public void Dispose()
        {
            _comboBox.ItemPropertyChanging -= combo_ItemPropertyChanging;
            _comboBox.PropertyChanging -= combo_PropertyChanging;
            _comboBox.OnAction -= combo_OnAction;
        }
        

        private void combo_ItemPropertyChanging(object sender, ADXRibbonItemPropertyChangingEventArgs e)
        {
            if (_controller != null)
            {
                Utils.ExecuteAndLogError(() => HandleComboItemPropertyChanging(e));
            }
        }

        /// <summary>
        /// For each displayed position, the controller maps the index to a stored value, and
        /// _getCaption turns that value into the item's text.
        /// </summary>
        private void HandleComboItemPropertyChanging(ADXRibbonItemPropertyChangingEventArgs e)
        {
            if (e.PropertyType == ADXRibbonControlPropertyType.ptItemListIndex)
            {
                int index = _controller.GetItemValueAtIndex(e.Context, _itemContext, e.Index);
                e.Value = _getCaption(index);
            }
        }

        private void combo_PropertyChanging(object sender, ADXRibbonPropertyChangingEventArgs e)
        {
            Utils.ExecuteAndLogError(() => HanldleComboPropertyChanging(sender, e));
        }

        private void HanldleComboPropertyChanging(object sender, ADXRibbonPropertyChangingEventArgs e)
        {
            if (_controller != null)
            {
                if (e.PropertyType == ADXRibbonControlPropertyType.ptItemsCount)
                {
                    e.Value = _controller.GetItemsCount(e.Context, _itemContext);
                }
                else if (e.PropertyType == ADXRibbonControlPropertyType.ptEnabled)
                {
                    e.Value = _controller.CanBeEdited;
                }
                else if (e.PropertyType == ADXRibbonControlPropertyType.ptSelectedItemIndex)
                {
                    e.Value = _controller.GetSelectedIndex(e.Context, _itemContext);
                }
                else if (e.PropertyType == ADXRibbonControlPropertyType.ptVisible)
                {
                    // Visibility is only forced to false; when the element is not hidden, the
                    // ribbon's value is left unchanged.
                    if (_isHiddenAccessor(sender, e))
                        e.Value = false;
                }
            }

            // The visual text is supplied even when no controller is set.
            if (e.PropertyType == ADXRibbonControlPropertyType.ptVisualText)
            {
                e.Value = _comboCaptionAccessor();
            }
        }
        
        private void combo_OnAction(object sender, IRibbonControl Control, string selectedId, int selectedIndex)
        {
            if (_controller != null)
            {
                Utils.ExecuteAndLogError(() => HandleComboOnAction(Control, selectedIndex));
            }
        }

        /// <summary>
        /// After the selection is stored, the ribbon is invalidated so it queries the updated
        /// values again.
        /// </summary>
        private void HandleComboOnAction(IRibbonControl Control, int selectedIndex)
        {
            _controller.SetSelectedIndex(Control.Context, _itemContext, selectedIndex);
            _invalidateAction();
        }
    }
}
