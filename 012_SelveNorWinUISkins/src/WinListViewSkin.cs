/*
 * Wraps a ListView in list view with owner drawing and ties each row to a caller-supplied object
 * stored in its Tag. Callers then select, update, remove and read rows through that object rather
 * than by index. Rows match the object by reference. Drawing goes through the ItemCustomDraw
 * event, and the list view draws a row itself when the row has no tag or no handler marks the draw
 * as handled. Selection changes are forwarded as the element's action.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SelveNor.WinUI.Skins
{
    internal class WinListViewSkin : WinControlSkinElement, ISkinMultipleSelector
    {
        ListView _lv;

        public WinListViewSkin(ListView lv, Control c)
            : base(c)
        {
            this._lv = lv;

            this._lv.DrawItem += new DrawListViewItemEventHandler(_lv_DrawItem);
            this._lv.SelectedIndexChanged += new EventHandler(_lv_SelectedIndexChanged);

            this._lv.AutoArrange = false;
            // OwnerDraw makes the list view raise DrawItem, which is how ItemCustomDraw handlers
            // get to paint rows.
            this._lv.OwnerDraw = true;

            this._lv.ShowItemToolTips = true;
            this._lv.UseCompatibleStateImageBehavior = false;
            this._lv.View = View.List;
        }

        public void SelectAll()
        {
            foreach (ListViewItem item in _lv.Items)
                item.Selected = true;
        }

        void _lv_SelectedIndexChanged(object sender, EventArgs e)
        {
            FireAction();
        }

        /// <summary>
        /// Maps a row's text to its object during AddItem, between adding the row and setting its
        /// Tag. Two rows with the same text share one entry.
        /// </summary>
        private object lockPendingTags = new object();
        Dictionary<string, object> pendingTags = new Dictionary<string, object>();

        void _lv_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            object tag = e.Item.Tag;
            // A row drawn before AddItem has set its Tag gets its object by looking up its text in
            // the pending map.
            if (tag == null)
            {
                lock (lockPendingTags)
                {
                    string text = e.Item.Text;
                    if (pendingTags.ContainsKey(text))
                        tag = pendingTags[text];
                }
            }
            if (tag == null)
            {
                e.DrawDefault = true;
                return;
            }
            // Handlers are called after the background is set. If FireDelegate returns true and a
            // handler sets Handled, only the text is drawn on top of the handler's output;
            // otherwise the list view draws the whole row.
            ItemDrawEventArgs ee = new ItemDrawEventArgs(e.Graphics, e.Bounds, ItemDrawPhases.AfterSetBackColor, tag);
            if (FireDelegate(keyItemCustomDraw, delegate { return ee; }) && ee.Handled)
                e.DrawText();
            else
                e.DrawDefault = true;
        }

        /// <summary>
        /// Turning this off also stops DrawItem, so ItemCustomDraw handlers are no longer called.
        /// </summary>
        public bool EnableCustomDraw
        {
            get { return this._lv.OwnerDraw; }
            set { this._lv.OwnerDraw = value; }
        }

        /// <summary>
        /// A static key shared by every instance that identifies this event's handlers in the base
        /// handler store.
        /// </summary>
        static object keyItemCustomDraw = new object();
        public event EventHandler<ItemDrawEventArgs> ItemCustomDraw
        {
            add { AddHandler(keyItemCustomDraw, value); }
            remove { RemoveHandler(keyItemCustomDraw, value); }
        }

        public void ClearItems()
        {
            _lv.Items.Clear();
        }

        /// <summary>
        /// Yields, one at a time, each row whose Tag is the same reference as the given object, so
        /// an equal but distinct object matches nothing.
        /// </summary>
        IEnumerable<ListViewItem> FindItems(object item)
        {
            foreach (ListViewItem lvi in _lv.Items)
                if (lvi.Tag == item)
                    yield return lvi;
        }

        public void SetSelected(object item, bool selected)
        {
            foreach (ListViewItem lvi in FindItems(item))
                lvi.Selected = selected;
        }

        /// <summary>
        /// Returns the selection state of the first matching row, or null when no row holds the
        /// object.
        /// </summary>
        public bool? IsSelected(object item)
        {
            foreach (ListViewItem lvi in FindItems(item))
                return lvi.Selected;
            return null;
        }

        public void RemoveItem(object item)
        {
            // The matches are copied into a list first, because removing rows while enumerating
            // Items would break that enumeration.
            foreach (ListViewItem lvi in new List<ListViewItem>(FindItems(item)))
                _lv.Items.Remove(lvi);
        }

        /// <summary>
        /// A null text or tooltip means leave it unchanged; when both are null nothing is looked up
        /// and the result is false. For example, with a null text, a tooltip "x", no matching row
        /// and autoAdd set, the method returns true even though AddItem adds nothing for a null
        /// text.
        /// </summary>
        public bool UpdateItem(object item, string setText, string setTooltip, bool autoAdd, Func<Image> createImage)
        {
            bool changed = false;
            if (setText != null || setTooltip != null)
            {
                bool found = false;
                foreach (ListViewItem lvi in FindItems(item))
                {
                    found = true;
                    if (setText != null && setText != lvi.Text)
                    {
                        lvi.Text = setText;
                        changed = true;
                    }
                    if (setTooltip != null && setTooltip != lvi.ToolTipText)
                    {
                        lvi.ToolTipText = setTooltip;
                        changed = true;
                    }
                }
                if (!found && autoAdd)
                {
                    AddItem(setText, setTooltip, item, createImage);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Null or empty text adds no row. The pending entry is removed once the Tag is set.
        /// </summary>
        public void AddItem(string text, string toolTip, object item, Func<Image> createImage)
        {
            if (!string.IsNullOrEmpty(text))
            {
                _lv.SuspendLayout();
                lock (lockPendingTags)
                    pendingTags[text] = item;
                var lvi = _lv.Items.Add(text);
                if (!string.IsNullOrEmpty(toolTip))
                    lvi.ToolTipText = toolTip;
                lvi.Tag = item;
                lock (lockPendingTags)
                    pendingTags.Remove(text);
                _lv.ResumeLayout();
            }
        }

        /// <summary>
        /// Turns each row of either row collection into its Tag, in collection order; untagged rows
        /// give null entries.
        /// </summary>
        private static object[] GetItems(System.Collections.IList list)
        {
            var items = new object[list.Count];
            for (int i = 0; i < list.Count; i++)
                items[i] = ((ListViewItem)list[i]).Tag;
            return items;
        }

        public object[] GetItems()
        {
            return GetItems(_lv.Items);
        }

        public object[] GetSelectedItems()
        {
            return GetItems(_lv.SelectedItems);
        }

        protected override void Dispose(bool isDisposing)
        {
            // Removing a new delegate instance works because delegates compare equal by target and
            // method.
            _lv.DrawItem -= new DrawListViewItemEventHandler(_lv_DrawItem);
            _lv.SelectedIndexChanged -= new EventHandler(_lv_SelectedIndexChanged);
            base.Dispose(isDisposing);
        }
    }
}
