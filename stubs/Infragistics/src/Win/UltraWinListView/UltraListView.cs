// Stand-in for Infragistics.Win.UltraWinListView.UltraListView (Infragistics, commercial): a list of items over a
// WinForms ListView. Hidden items stay in Items but leave the ListView; a single-column List view is a Details
// view with one column and no header; a draw filter is called while the ListView is owner-drawn; the tooltip of
// the item under the mouse is asked for through ToolTipDisplaying.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinListView
{
    public class UltraListView : UltraControlBase
    {
        private const string DefaultImageKey = "default";
        private readonly ListView list;
        private readonly ImageList images = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
        private readonly ToolTip toolTip = new ToolTip();
        private UltraListViewItem toolTipItem;
        private IUIElementDrawFilter drawFilter;
        private UltraListViewStyle view;

        public UltraListView()
            : this(new ListView())
        {
        }

        private UltraListView(ListView list)
            : base(list)
        {
            this.list = list;
            Items = new UltraListViewItemsCollection(this);
            SelectedItems = new UltraListViewSelectedItemsCollection(list);
            ItemSettings = new UltraListViewItemSettings(this);
            ViewSettingsList = new UltraListViewListSettings(this);
            list.HideSelection = false;
            list.FullRowSelect = true;
            list.SmallImageList = images;
            list.LargeImageList = images;
            list.SelectedIndexChanged += (s, e) => ItemSelectionChanged?.Invoke(this, e);
            list.MouseMove += List_MouseMove;
            list.DrawItem += List_DrawItem;
            list.Resize += (s, e) => FitColumn();
            ApplyView();
        }

        protected override System.Drawing.Size DefaultSize
        {
            get { return new System.Drawing.Size(121, 97); }
        }

        public event ItemSelectionChangedEventHandler ItemSelectionChanged;

        public event ToolTipDisplayingEventHandler ToolTipDisplaying;

        public UltraListViewItemsCollection Items { get; }

        public UltraListViewSelectedItemsCollection SelectedItems { get; }

        public UltraListViewItemSettings ItemSettings { get; }

        public UltraListViewListSettings ViewSettingsList { get; }

        public UltraListViewStyle View
        {
            get { return view; }
            set { view = value; ApplyView(); }
        }

        public bool ShowGroups
        {
            get { return list.ShowGroups; }
            set { list.ShowGroups = value; }
        }

        /// <summary>The item with the focus; null for none.</summary>
        public UltraListViewItem ActiveItem
        {
            get { return list.FocusedItem == null ? null : (UltraListViewItem)list.FocusedItem.Tag; }
            set
            {
                if (value != null && value.ListViewItem.ListView == list)
                    value.ListViewItem.Focused = true;
                else if (value == null && list.FocusedItem != null)
                    list.FocusedItem.Focused = false;
            }
        }

        public IUIElementDrawFilter DrawFilter
        {
            get { return drawFilter; }
            set
            {
                drawFilter = value;
                list.OwnerDraw = value != null;
                list.Invalidate();
            }
        }

        public UltraListViewItem ItemFromPoint(Point point)
        {
            var item = list.GetItemAt(point.X, point.Y);
            return item == null ? null : (UltraListViewItem)item.Tag;
        }

        /// <summary>
        /// Only SelectAll does anything here; every other action is ignored, whereas Infragistics
        /// carries out each UltraListViewAction.
        /// </summary>
        public void PerformAction(UltraListViewAction action)
        {
            if (action == UltraListViewAction.SelectAll)
                foreach (ListViewItem item in list.Items)
                    item.Selected = true;
        }

        public void BeginUpdate()
        {
            list.BeginUpdate();
        }

        public void EndUpdate(bool invalidate)
        {
            list.EndUpdate();
            if (invalidate)
                list.Invalidate();
        }

        internal void ApplyView()
        {
            if (view == UltraListViewStyle.List && !ViewSettingsList.MultiColumn)
            {
                list.View = System.Windows.Forms.View.Details;
                list.HeaderStyle = ColumnHeaderStyle.None;
                if (list.Columns.Count == 0)
                    list.Columns.Add(string.Empty);
                FitColumn();
            }
            else
            {
                // Every style other than a single-column List gets the plain ListView List view
                // here, unlike Infragistics, which lays out each UltraListViewStyle in its own
                // way.
                list.View = System.Windows.Forms.View.List;
            }
        }

        private void FitColumn()
        {
            if (list.View == System.Windows.Forms.View.Details && list.Columns.Count > 0)
                list.Columns[0].Width = Math.Max(1, list.ClientSize.Width);
        }

        internal void ItemAdded(UltraListViewItem item)
        {
            item.Control = this;
            UpdateItemImage(item);
            ShowOrHide(item);
        }

        internal void ItemRemoved(UltraListViewItem item)
        {
            if (item.ListViewItem.ListView == list)
                list.Items.Remove(item.ListViewItem);
            images.Images.RemoveByKey(item.ImageKey);
            item.Control = null;
            if (toolTipItem == item)
                toolTipItem = null;
        }

        /// <summary>Puts a visible item into the ListView at its place among the visible items, or takes a hidden one out.</summary>
        internal void ShowOrHide(UltraListViewItem item)
        {
            var shown = item.ListViewItem.ListView == list;
            if (!item.Visible && shown)
            {
                list.Items.Remove(item.ListViewItem);
            }
            else if (item.Visible && !shown)
            {
                var index = 0;
                foreach (var other in Items)
                {
                    if (other == item)
                        break;
                    if (other.Visible)
                        index++;
                }
                list.Items.Insert(index, item.ListViewItem);
            }
        }

        /// <summary>Gives the item its own image, or the default image when it has none.</summary>
        internal void UpdateItemImage(UltraListViewItem item)
        {
            images.Images.RemoveByKey(item.ImageKey);
            var appearance = item.AppearanceIfAny;
            var image = appearance == null ? null : appearance.ResolveImage(ViewSettingsList.ImageList);
            if (image != null)
            {
                images.Images.Add(item.ImageKey, image);
                item.ListViewItem.ImageKey = item.ImageKey;
            }
            else
            {
                item.ListViewItem.ImageKey = ItemSettings.DefaultImage != null ? DefaultImageKey : string.Empty;
            }
        }

        internal void RefreshImages()
        {
            images.Images.Clear();
            images.ImageSize = ViewSettingsList.ImageSize;
            if (ItemSettings.DefaultImage != null)
                images.Images.Add(DefaultImageKey, ItemSettings.DefaultImage);
            foreach (var item in Items)
                UpdateItemImage(item);
        }

        private void List_MouseMove(object sender, MouseEventArgs e)
        {
            var item = ItemFromPoint(e.Location);
            if (item == toolTipItem)
                return;
            toolTipItem = item;
            string text = null;
            if (item != null)
            {
                var args = new ToolTipDisplayingEventArgs(item, item.Text);
                ToolTipDisplaying?.Invoke(this, args);
                if (!args.Cancel)
                    text = args.ToolTipText;
            }
            toolTip.SetToolTip(list, text);
        }

        /// <summary>
        /// Only item drawing reaches the draw filter here, and only in the AfterDrawElement and
        /// BeforeDrawFocus phases. Infragistics offers the filter every element of the control in
        /// every phase it asks for.
        /// </summary>
        private void List_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            if (drawFilter == null)
            {
                e.DrawDefault = true;
                return;
            }
            var drawParams = new UIElementDrawParams(new UIElement(e.Item.Tag, e.Bounds), e.Graphics);
            var phases = drawFilter.GetPhasesToFilter(ref drawParams);
            DrawItem(e);
            if ((phases & DrawPhase.AfterDrawElement) != 0)
                drawFilter.DrawElement(DrawPhase.AfterDrawElement, ref drawParams);
            if ((e.State & ListViewItemStates.Focused) != 0 &&
                !((phases & DrawPhase.BeforeDrawFocus) != 0 && drawFilter.DrawElement(DrawPhase.BeforeDrawFocus, ref drawParams)))
                e.DrawFocusRectangle();
        }

        /// <summary>Draws an item as the ListView would: selection background, image, then text.</summary>
        private void DrawItem(DrawListViewItemEventArgs e)
        {
            var bounds = e.Bounds;
            var selected = e.Item.Selected;
            using (var back = new SolidBrush(selected ? SystemColors.Highlight : list.BackColor))
                e.Graphics.FillRectangle(back, bounds);
            var x = bounds.Left + 2;
            var imageIndex = images.Images.IndexOfKey(e.Item.ImageKey);
            if (imageIndex >= 0)
            {
                images.Draw(e.Graphics, x, bounds.Top + (bounds.Height - images.ImageSize.Height) / 2, imageIndex);
                x += images.ImageSize.Width + 2;
            }
            TextRenderer.DrawText(e.Graphics, e.Item.Text, list.Font, new Rectangle(x, bounds.Top, Math.Max(0, bounds.Right - x), bounds.Height),
                selected ? SystemColors.HighlightText : list.ForeColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                toolTip.Dispose();
                images.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
