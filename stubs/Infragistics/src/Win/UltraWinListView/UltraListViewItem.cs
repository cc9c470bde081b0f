// Stand-in for Infragistics.Win.UltraWinListView.UltraListViewItem (Infragistics, commercial): an item of an
// UltraListView, shown by a WinForms ListViewItem while it is in the list and visible.
using System;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinListView
{
    public class UltraListViewItem : IDisposable
    {
        private static int lastId;
        private object value;
        private bool visible = true;
        private Appearance appearance;

        internal readonly ListViewItem ListViewItem = new ListViewItem();
        internal readonly string ImageKey = "item" + ++lastId;

        public UltraListViewItem(object value)
        {
            ListViewItem.Tag = this;
            Value = value;
        }

        public object Tag { get; set; }

        public object Value
        {
            get { return value; }
            set { this.value = value; ListViewItem.Text = Text; }
        }

        public string Text
        {
            get { return value == null ? string.Empty : value.ToString(); }
        }

        public bool Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                Control?.ShowOrHide(this);
            }
        }

        public bool IsSelected
        {
            get { return ListViewItem.ListView != null && ListViewItem.Selected; }
        }

        /// <summary>The list view the item is in; null when in none.</summary>
        public UltraListView Control { get; internal set; }

        public Appearance Appearance
        {
            get
            {
                if (appearance == null)
                {
                    appearance = new Appearance();
                    appearance.SubObjectPropChanged += Appearance_Changed;
                }
                return appearance;
            }
        }

        internal Appearance AppearanceIfAny
        {
            get { return appearance; }
        }

        private void Appearance_Changed(object sender, EventArgs e)
        {
            Control?.UpdateItemImage(this);
        }

        public void BringIntoView()
        {
            if (ListViewItem.ListView != null)
                ListViewItem.EnsureVisible();
        }

        public void Dispose()
        {
            if (appearance != null)
                appearance.SubObjectPropChanged -= Appearance_Changed;
        }
    }
}
