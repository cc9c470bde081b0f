/*
 * Wraps an Infragistics UltraListView and an UltraProgressBar behind skin interfaces. The list
 * view skin identifies its items by their Tag object and keeps each item's tooltip in its own
 * dictionary. It raises the base action whenever the selection changes, and it routes two drawing
 * phases through a draw filter to the ItemCustomDraw subscribers stored under a static key. The
 * progress skin fixes the bar to a 0 to 100 range and clamps each reported percentage into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Infragistics.Win.UltraWinListView;
using System.Windows.Forms;
using System.Drawing;
using Infragistics.Win.UltraWinProgressBar;
using Infragistics.Win;
using System.Globalization;
using Infragistics.Win.UltraWinEditors;

namespace SelveNor.WinUI.Skins
{
    /// <summary>
    /// This skinner is used for the items shown in a Ultra List View
    /// </summary>
    class UltraListViewSkin : WinControlSkinElement, ISkinMultipleSelector
    {
        /// <summary>
        /// Identity key under which ItemCustomDraw handlers are added, removed and fired; being
        /// static, every instance uses the same key object.
        /// </summary>
        private static object keyItemCustomDraw = new object();


        #region Private Members
        /// <summary>Internal variable for the Ultra List Control</summary>
        private UltraListView _lv;

        /// <summary>Internal list of tooltips for each item</summary>
        Dictionary<UltraListViewItem, string> tooltips = new Dictionary<UltraListViewItem, string>();

        /// <summary>Contains items pending to be added</summary>
        Dictionary<string, object> pendingTags = new Dictionary<string, object>();

        /// <summary>Lock used for synchronization</summary>
        object lockPendingTags = new object();
        #endregion


        /// <summary>
        /// Creates a Ultra List View item element
        /// </summary>
        /// <param name="lv"></param>
        /// <param name="c"></param>
        public UltraListViewSkin(UltraListView lv, Control c)
            : base(c)
        {
            // The handlers attached here are detached in Dispose, so both places must name the
            // same methods.
            _lv = lv;
            _lv.ItemSelectionChanged += new ItemSelectionChangedEventHandler(_lv_SelectedIndexChanged);
            _lv.ToolTipDisplaying += new ToolTipDisplayingEventHandler(_lv_ToolTipDisplaying);
            // Custom drawing starts switched on, so a draw filter is installed from construction.
            EnableCustomDraw = true;
        }

        public void SelectAll()
        {
            _lv.PerformAction(UltraListViewAction.SelectAll);
        }

        void _lv_ToolTipDisplaying(object sender, ToolTipDisplayingEventArgs e)
        {
            // Items without a stored tooltip cancel the tooltip instead of showing an empty one.
            if (tooltips.ContainsKey(e.Item))
                e.ToolTipText = tooltips[e.Item];
            else
                e.Cancel = true;
        }

        /// <summary>
        /// Fires the action when the selection changes
        /// </summary>
        void _lv_SelectedIndexChanged(object sender, EventArgs e)
        {
            FireAction();
        }

        /// <summary>
        /// Performs custom drawing for the control
        /// </summary>
        protected bool FireDelegate(ItemDrawEventArgs args)
        {
            // The args object is captured by the lambda, so the draw filter can read args.Handled
            // after the handlers run; the boolean result decides whether that flag is used.
            return FireDelegate(keyItemCustomDraw, a => args);
        }

        public bool EnableCustomDraw
        {
            get
            {
                // Reports true for any draw filter on the control, not only one created by this
                // class.
                return _lv.DrawFilter != null;
            }

            set
            {
                // Each assignment of true installs a fresh DrawFilterHandler; false removes
                // whatever filter is present.
                _lv.DrawFilter = value ? new DrawFilterHandler(this) : null;
            }
        }

        public event EventHandler<ItemDrawEventArgs> ItemCustomDraw
        {
            add { AddHandler(UltraListViewSkin.keyItemCustomDraw, value); }
            remove { RemoveHandler(UltraListViewSkin.keyItemCustomDraw, value); }
        }

        #region Distribution List, replacement for combobox

        public void ClearItems()
        {
            _lv.Items.Clear();
        }

        class DrawFilterHandler : IUIElementDrawFilter
        {
            UltraListViewSkin _parent;

            public DrawFilterHandler(UltraListViewSkin parent)
            {
                _parent = parent;
            }

            public bool DrawElement(DrawPhase drawPhase, ref UIElementDrawParams drawParams)
            {
                // Only the two phases requested in GetPhasesToFilter map to event phases; any
                // other phase becomes None and is ignored.
                ItemDrawPhases phase =
                    drawPhase == DrawPhase.AfterDrawElement ? ItemDrawPhases.AfterDraw :
                    drawPhase == DrawPhase.BeforeDrawFocus ? ItemDrawPhases.BeforeFocus : ItemDrawPhases.None;

                if (phase != ItemDrawPhases.None)
                {
                    // Elements that are not list view items, and items whose Tag is null, raise no
                    // event.
                    UltraListViewItem item = drawParams.Element.SelectableItem as UltraListViewItem;
                    object tag = item == null ? null : item.Tag;
                    if (tag != null)
                    {
                        ItemDrawEventArgs args = new ItemDrawEventArgs(drawParams.Graphics, drawParams.Element.Rect, phase, tag);
                        if (_parent.FireDelegate(args))
                        {
                            // Returning true tells the control that this phase was drawn here, so
                            // its default drawing for that phase is skipped.
                            return args.Handled;
                        }
                    }
                }

                return false;
            }

            public DrawPhase GetPhasesToFilter(ref UIElementDrawParams drawParams)
            {
                // Limits filtering to after-element drawing and before-focus drawing.
                return DrawPhase.AfterDrawElement | DrawPhase.BeforeDrawFocus;
            }
        }


        /// <summary>
        /// Finds the items having the given tag, optionally matching their visibility
        /// </summary>
        private IEnumerable<UltraListViewItem> FindItems(object item, bool? matchVisible)
        {

            // Tags are compared by reference, so an equal but distinct object does not match; a
            // null matchVisible matches items whatever their visibility, while true matches only
            // visible ones.
            foreach (UltraListViewItem i in _lv.Items)
                if (i.Tag == item && (!matchVisible.HasValue || matchVisible.Value == i.Visible))
                    yield return i;
        }

        public void SetSelected(object item, bool selected)
        {
            // Only visible items carrying the tag are selected or deselected; hidden items are
            // left as they are.
            foreach (UltraListViewItem _i in FindItems(item, true))
                if (selected)
                    _lv.SelectedItems.Add(_i);
                else
                    _lv.SelectedItems.Remove(_i);
        }


        public bool? IsSelected(object item)
        {
            // Returns the selection state of the first visible match, or null when no visible item
            // carries the tag.
            foreach (UltraListViewItem _i in FindItems(item, true))
                return _i.IsSelected;
            return null;
        }

        public void RemoveItem(object item)
        {
            // Passing null exempts no item, so every visible item with the tag is removed.
            RemoveItemInner(item, null);
        }

        private void RemoveItemInner(object item, UltraListViewItem newItem)
        {
            // The matches are copied to an array first because items are removed from the
            // collection while looping; the item passed as newItem is kept, and each removed item
            // is disposed when its block ends.
            foreach (UltraListViewItem _i in FindItems(item, true).ToArray())
                if (_i != newItem)
                    using (_i)
                    {
                        var lv = _i.Control;
                        lv.BeginUpdate();
                        tooltips.Remove(_i);

                        // The item is removed only if it is still in its control's collection.
                        if (lv.Items.Contains(_i))
                            lv.Items.Remove(_i);

                        lv.EndUpdate(true);
                    }
        }

        public void EnsureVisible(object item)
        {
            // Only the first visible item with the tag is scrolled into view.
            UltraListViewItem i = FindItems(item, true).FirstOrDefault();
            if (i != null)
                i.BringIntoView();

        }

        /// <summary>
        /// Updates the items having the tag, or adds one when none is present and autoAdd is set
        /// </summary>
        /// <returns></returns>
        public bool UpdateItem(object item, string setText, string setTooltip, bool autoAdd, Func<Image> createImage)
        {
            var changed = false;
            // When both text and tooltip are null nothing happens and false is returned, even with
            // autoAdd set.
            if (setText != null || setTooltip != null)
            {
                var done = false;
                foreach (UltraListViewItem i in FindItems(item, true).ToArray())
                {
                    done = true;

                    if (setText != null && setText != i.Text)
                    {
                        // Setting Value may change the item, so the existing tooltip is read first
                        // and written back afterwards.
                        var oldToolTip = tooltips.ContainsKey(i) ? tooltips[i] : null;
                        i.Value = setText;
                        tooltips[i] = oldToolTip;
                        changed = true;
                    }

                    if (setTooltip != null)
                        if (!tooltips.ContainsKey(i) || tooltips[i] != setTooltip)
                        {
                            tooltips[i] = setTooltip;
                            changed = true;
                        }
                }

                // An item is added only when no visible item carries the tag; for example,
                // updating a hidden item with autoAdd set adds a second, visible item.
                if (!done && autoAdd)
                {
                    AddItem(setText, setTooltip, item, createImage);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Adds an item to the control
        /// </summary>
        /// <param name="text"></param>
        /// <param name="toolTip"></param>
        /// <param name="item"></param>
        /// <param name="createImage"></param>
        public void AddItem(string text, string toolTip, object item, Func<Image> createImage)
        {
            // Null or empty text adds nothing.
            if (!string.IsNullOrEmpty(text))
            {
                _lv.SuspendLayout();
                UltraListViewItem listItem;

                // The text to tag entry exists only while the item is created and added; keyed by
                // text, a second item with the same text overwrites it.
                lock (lockPendingTags)
                    pendingTags[text] = item;

                listItem = CreateItem(text, item, createImage);
                // Without a tooltip, the item text is used as its tooltip.
                tooltips[listItem] = string.IsNullOrEmpty(toolTip) ? text : toolTip;
                _lv.Items.Add(listItem);

                lock (lockPendingTags)
                    pendingTags.Remove(text);

                _lv.ResumeLayout();
            }
        }

        /// <summary>
        /// createImage is called once per new item; a null factory leaves the item without an
        /// image.
        /// </summary>
        static UltraListViewItem CreateItem(string text, object tag, Func<Image> createImage)
        {
            var item = new UltraListViewItem(text);
            if (createImage != null)
                item.Appearance.Image = createImage();
            item.Tag = tag;
            return item;
        }


        /// <summary>
        /// Tags are collected in list order, skipping hidden items and items whose Tag is null.
        /// </summary>
        static object[] GetItems(System.Collections.IList list)
        {
            var items = new List<object>();
            for (int j = 0; j < list.Count; j++)
            {
                var item = (UltraListViewItem)list[j];
                if (item.Visible)
                {
                    var tag = item.Tag;
                    if (tag != null)
                        items.Add(tag);
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// Gets the tags of all visible items
        /// </summary>
        /// <returns></returns>
        public object[] GetItems()
        {
            return GetItems(_lv.Items);
        }

        /// <summary>
        /// Gets all selected tags
        /// </summary>
        /// <returns></returns>
        public object[] GetSelectedItems()
        {
            // When nothing is selected, the active item, if there is one, is used instead, so a
            // focused item still counts as selected.
            var tempList = _lv.SelectedItems.ToList();
            
            if (tempList.Count == 0)
            {
                var item = _lv.ActiveItem;
                if (item != null)
                    tempList.Add(item);
            }

            return GetItems(tempList);
        }

        /// <summary>
        /// Releases all resources
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            // New delegates built from the same target and method compare equal, so these lines
            // detach the handlers attached in the constructor.
            _lv.ItemSelectionChanged -= new ItemSelectionChangedEventHandler(_lv_SelectedIndexChanged);
            _lv.ToolTipDisplaying -= new ToolTipDisplayingEventHandler(_lv_ToolTipDisplaying);
            // Clears any draw filter on the control, including one not set by this class.
            _lv.DrawFilter = null;
            base.Dispose(isDisposing);
        }

        #endregion
    }

    /// <summary>
    /// Declares whether a progress source item can be deleted or opened.
    /// </summary>
    public interface IProgressControlSourceItem
    {
        bool CanBeDeleted { get; }

        bool CanBeOpened { get; }
    }

    /// <summary>
    /// Skinner for used for Progress Indicator
    /// </summary>
    class UltraProgressBarSkin : WinControlSkinElement,
        ISkinProgressIndicator
    {
        UltraProgressBar b;

        /// <summary>
        /// Creates a new UltraProgress Skin from an UltraProgressBar
        /// </summary>
        /// <param name="p"></param>
        /// <param name="c"></param>
        public UltraProgressBarSkin(UltraProgressBar p, Control c)
            : base(c)
        {
            b = p;
            // The bar is fixed to a 0 to 100 range, so SetProgress values are read as percentages.
            b.Minimum = 0;
            b.Maximum = 100;
            b.TextVisible = true;
        }

        public void SetProgress(double percentCompleted, string text)
        {
            // The percentage is truncated and then clamped; for example 120.7 becomes 120 and then
            // 100, and -5 becomes 0.
            b.Value = Math.Max(b.Minimum, Math.Min(b.Maximum, (int)percentCompleted));
            // The label uses the truncated but unclamped value, so 120.7 is shown as "120%" while
            // the bar stays at 100.
            b.Text = string.Format(CultureInfo.CurrentCulture, "{0:0}%", (int)percentCompleted);
        }
    }

}
